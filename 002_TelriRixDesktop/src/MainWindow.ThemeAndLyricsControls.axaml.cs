/*
 * Builds parts of the main window's interface in code rather than markup: a name-only row and a
 * thumbnail-plus-name row for theme presets, and a lyrics editor panel whose bindings resolve
 * against the DataContext the host gives it. It also defines a modal dialog for leaving a session
 * with unsaved changes. Each dialog button stores a choice in a field and closes the window, and
 * the dialog's ShowDialog returns that choice once the window has closed.
 */
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using TelriRix.Desktop.Controls;
using TelriRix.Desktop.Theme;
using TelriRix.Desktop.ViewModels;

namespace TelriRix.Desktop
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Binds to Name on the item's DataContext. Without wrapping, ellipsis trimming keeps a
        /// long preset name on one line.
        /// </summary>
        private static Control BuildThemePresetNameItem()
        {
            return new TextBlock
            {
                [!TextBlock.TextProperty] = new Avalonia.Data.Binding("Name"),
                [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("TextPrimaryBrush"),
                FontSize = 12,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
        }

        /// <summary>
        /// This is an instance method rather than static because it looks up the preview converter
        /// through this window's FindResource. The grid width of 288 is 112 + 166 plus the 10 of
        /// column spacing.
        /// </summary>
        private Control BuildThemePresetPreviewItem()
        {
            var previewGrid = new Grid
            {
                Width = 288,
                ColumnDefinitions = new ColumnDefinitions("112,166"),
                ColumnSpacing = 10
            };

            // The stage is laid out at 480x270, a 16:9 size. The Viewbox scales it uniformly into
            // the 112x63 frame, which is also about 16:9, by a factor of about 0.233, so the
            // thumbnail is filled with no bars. The path-less binding passes the whole preset item
            // to the converter with the parameter "lyrics". Hit testing is off so that clicks
            // reach the list item instead of the canvas.
            var previewCanvas = new StageCanvas
            {
                Width = 480,
                Height = 270,
                IsHitTestVisible = false,
                [!StageCanvas.StateProperty] = new Avalonia.Data.Binding
                {
                    Converter = this.FindResource("ThemePresetPreviewStateConverter") as IValueConverter,
                    ConverterParameter = "lyrics"
                }
            };

            // ClipToBounds keeps the scaled stage inside the rounded, bordered frame.
            var previewBorder = new Border
            {
                Width = 112,
                Height = 63,
                CornerRadius = new CornerRadius(4),
                [!Border.BorderBrushProperty] = new DynamicResourceExtension("BorderDefaultBrush"),
                BorderThickness = new Thickness(1),
                ClipToBounds = true,
                Child = new Viewbox
                {
                    Stretch = Stretch.Uniform,
                    Child = previewCanvas
                }
            };
            // The thumbnail goes in the 112-wide column 0, and the name goes in the 166-wide
            // column 1 below.
            Grid.SetColumn(previewBorder, 0);
            previewGrid.Children.Add(previewBorder);

            // The name wraps to at most two lines, then is cut off with an ellipsis.
            var presetName = new TextBlock
            {
                [!TextBlock.TextProperty] = new Avalonia.Data.Binding("Name"),
                FontWeight = FontWeight.SemiBold,
                TextWrapping = TextWrapping.Wrap,
                MaxLines = 2,
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(presetName, 1);
            previewGrid.Children.Add(presetName);

            return previewGrid;
        }

        /// <summary>
        /// Both bindings in this panel resolve against the panel's inherited DataContext.
        /// </summary>
        private Control BuildLyricsEditorPanel()
        {
            var lyricsEditorPanel = new StackPanel
            {
                Margin = new Thickness(0, 0, 0, 10),
                Spacing = 5
            };

            var lyricsLabel = new TextBox
            {
                [!TextBox.ForegroundProperty] = new DynamicResourceExtension("PrimaryGoldBrush"),
                FontWeight = FontWeight.SemiBold,
                Watermark = "Section label"
            };
            // The TwoWay binding writes edits to the section label back into CurrentLyricsLabel.
            lyricsLabel.Bind(TextBox.TextProperty, new Avalonia.Data.Binding("CurrentLyricsLabel") { Mode = Avalonia.Data.BindingMode.TwoWay });
            lyricsEditorPanel.Children.Add(lyricsLabel);

            var previewList = new ItemsControl();
            previewList.Bind(ItemsControl.ItemsSourceProperty, new Avalonia.Data.Binding("LyricsPreviewLines"));
            // Each preview line gets its own editable TextBox. It is bound TwoWay to that
            // LyricsPreviewLineDraft's Text, so typing changes the draft object held in
            // LyricsPreviewLines. The template ignores its arguments because the ItemsControl
            // supplies the DataContext.
            previewList.ItemTemplate = new FuncDataTemplate<LyricsPreviewLineDraft>((_, _) => new TextBox
            {
                [!TextBox.TextProperty] = new Avalonia.Data.Binding("Text") { Mode = Avalonia.Data.BindingMode.TwoWay },
                [!TextBox.ForegroundProperty] = new DynamicResourceExtension("TextTertiaryBrush"),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 3)
            });
            lyricsEditorPanel.Children.Add(previewList);

            return lyricsEditorPanel;
        }
    }

    /// <summary>
    /// Confirm dialog asking the user to save, discard, or cancel when leaving
    /// an open session that has unsaved changes.
    /// </summary>
    internal sealed class SessionUnsavedChangesDialog : Window
    {
        /// <summary>
        /// This starts as "cancel", so closing the window without pressing a button reports cancel.
        /// </summary>
        private string _result = "cancel";

        public SessionUnsavedChangesDialog(string sessionSummary)
        {
            Title = "Unsaved Session";
            Width = 560;
            MinWidth = 520;
            SizeToContent = SizeToContent.Height;
            CanResize = false;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Background = UiPalette.AppChromeBg;

            var message = new TextBlock
            {
                Text = "You have unsaved session changes. Do you want to save before leaving?",
                Foreground = UiPalette.TextPrimary,
                FontSize = 14,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 2, 0, 0)
            };

            var summary = new TextBlock
            {
                Text = sessionSummary,
                Foreground = UiPalette.TextMuted,
                FontSize = 12,
                Margin = new Thickness(0, 8, 0, 0)
            };

            var saveButton = new Button
            {
                Content = "Save",
                FontSize = 13,
                FontWeight = FontWeight.SemiBold,
                Padding = new Thickness(16, 8),
                CornerRadius = new CornerRadius(6),
                Background = UiPalette.AccentGold,
                Foreground = UiPalette.AppBg
            };
            // Each handler sets _result before Close. That way the value is in place when the
            // awaited ShowDialog below resumes.
            saveButton.Click += (_, _) => { _result = "save"; Close(); };

            var discardButton = new Button
            {
                Content = "Don't Save",
                FontSize = 13,
                Padding = new Thickness(16, 8),
                CornerRadius = new CornerRadius(6),
                Background = UiPalette.DangerBg,
                Foreground = UiPalette.DangerText
            };
            discardButton.Click += (_, _) => { _result = "discard"; Close(); };

            var cancelButton = new Button
            {
                Content = "Cancel",
                FontSize = 13,
                Padding = new Thickness(16, 8),
                CornerRadius = new CornerRadius(6),
                Background = UiPalette.SurfaceCard,
                Foreground = UiPalette.TextMuted
            };
            cancelButton.Click += (_, _) => { _result = "cancel"; Close(); };

            // The buttons appear left to right as Cancel, Don't Save, Save.
            var buttonRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Left,
                Spacing = 8,
                Children = { cancelButton, discardButton, saveButton }
            };

            Content = new StackPanel
            {
                Margin = new Thickness(24, 18, 24, 20),
                Spacing = 16,
                Children = { message, summary, buttonRow }
            };
        }

        /// <summary>
        /// This uses `new`, so it hides Window.ShowDialog rather than overriding it. A call through
        /// a Window-typed reference runs the base method and returns no string. Called on this
        /// type, it waits for the dialog to close and returns "save", "discard" or "cancel".
        /// </summary>
        public new async Task<string> ShowDialog(Window owner)
        {
            await base.ShowDialog(owner);
            return _result;
        }
    }
}
