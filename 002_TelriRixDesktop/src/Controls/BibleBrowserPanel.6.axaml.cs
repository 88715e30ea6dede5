/*
 * Builds the visual tree for one lyrics section in code and handles the double-tap gestures that
 * copy generated images to the clipboard or step the live presentation. Plain bindings read the
 * section item's own properties, such as Label, PreviewText, Lines and IsCollapsed. PanelBinding
 * instead reaches up to the enclosing UserControl's DataContext for panel-wide mode flags and
 * commands. Compact-view, edit-mode and collapse flags are combined to decide whether the
 * one-block preview button or the full line list is shown. Every double-tap handler works from the
 * view model's SelectedLyricsSectionOption, not from the sender.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Input;
using Material.Icons;
using Material.Icons.Avalonia;

namespace TelriRix.Desktop.Controls;

public partial class BibleBrowserPanel : UserControl
{
    /// <summary>
    /// Each call creates a fresh control tree and returns its root Border, so the result can be
    /// used once per section item.
    /// </summary>
    private Control BuildLyricsSectionTemplate()
    {
        var border = new Border
        {
            Margin = new Thickness(0),
            Padding = new Thickness(12, 10, 12, 10),
            CornerRadius = new CornerRadius(0),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0, 0, 0, 1),
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        // The brush comes from a resource observable rather than a single lookup, so the border
        // follows the resource if it changes.
        border.Bind(Border.BorderBrushProperty, border.GetResourceObservable("Hex1F2530Brush"));

        var content = new StackPanel
        {
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        border.Child = content;

        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            ColumnSpacing = 8
        };
        content.Children.Add(header);

        var removeButton = new Button
        {
            Padding = new Thickness(4),
            Content = new MaterialIcon { Width = 12, Height = 12, Kind = MaterialIconKind.Close }
        };
        Grid.SetColumn(removeButton, 0);
        removeButton.Classes.Add("ghost");
        removeButton.Bind(Button.CommandProperty, PanelBinding("RemoveLyricsSectionCommand"));
        // An empty Binding passes the section item itself as the parameter, which tells the
        // panel-level command which section to remove.
        removeButton.Bind(Button.CommandParameterProperty, new Binding());
        header.Children.Add(removeButton);

        var labelBox = new TextBox();
        Grid.SetColumn(labelBox, 1);
        labelBox.Bind(TextBox.TextProperty, new Binding("Label") { Mode = BindingMode.TwoWay });
        // The label box and the label text share column 1, and their visibility bindings are
        // opposite, so edit mode swaps the text for the editable box.
        labelBox.Bind(Visual.IsVisibleProperty, PanelBinding("IsLyricsEditMode"));
        // The "!" prefix in the path negates the item's IsReadOnly flag.
        labelBox.Bind(InputElement.IsEnabledProperty, new Binding("!IsReadOnly"));
        header.Children.Add(labelBox);

        var labelText = new TextBlock
        {
            FontWeight = FontWeight.Bold,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(labelText, 1);
        labelText.Bind(TextBlock.TextProperty, new Binding("Label"));
        labelText.Bind(TextBlock.ForegroundProperty, labelText.GetResourceObservable("PrimaryGoldBrush"));
        labelText.Bind(Visual.IsVisibleProperty, PanelBinding("IsLyricsEditMode", negate: true));
        header.Children.Add(labelText);

        var sectionButton = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left
        };
        sectionButton.Classes.Add("lyricsLine");
        sectionButton.BindClass("active", new Binding("IsActive"), null!);
        sectionButton.BindClass("onStage", new Binding("IsOnStage"), null!);
        sectionButton.Bind(Button.CommandProperty, PanelBinding("SelectLyricsSectionCommand"));
        sectionButton.Bind(Button.CommandParameterProperty, new Binding());
        // Registered for both direct and bubbled routing, so the handler runs whether the double
        // tap is raised on the button or on its preview text.
        sectionButton.AddHandler(DoubleTappedEvent, OnLyricsSectionDoubleTapped, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        // All three must be true. For example, with compact view on, the section expanded and edit
        // mode off, the preview shows; turning edit mode on hides it.
        sectionButton.Bind(Visual.IsVisibleProperty, new MultiBinding
        {
            Converter = BoolConverters.And,
            Bindings =
            {
                PanelBinding("IsLyricsCompactView"),
                new Binding("!IsCollapsed"),
                PanelBinding("IsLyricsEditMode", negate: true)
            }
        });

        var previewText = new TextBlock { TextWrapping = TextWrapping.Wrap };
        previewText.Bind(TextBlock.TextProperty, new Binding("PreviewText"));
        sectionButton.Content = previewText;
        content.Children.Add(sectionButton);

        var lines = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<ViewModels.LyricsLineDisplayItem>((_, _) => BuildLyricsLineTemplate())
        };
        lines.Bind(ItemsControl.ItemsSourceProperty, new Binding("Lines"));
        // Shown when (not compact OR editing) AND not collapsed, so editing always shows the lines
        // even in compact view. A collapsed section hides both the lines and the preview button.
        lines.Bind(Visual.IsVisibleProperty, new MultiBinding
        {
            Converter = BoolConverters.And,
            Bindings =
            {
                new MultiBinding
                {
                    Converter = BoolConverters.Or,
                    Bindings =
                    {
                        PanelBinding("IsLyricsCompactView", negate: true),
                        PanelBinding("IsLyricsEditMode")
                    }
                },
                new Binding("!IsCollapsed")
            }
        });
        content.Children.Add(lines);

        var addLinePanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4
        };
        addLinePanel.Children.Add(new MaterialIcon { Kind = MaterialIconKind.Plus, Width = 12, Height = 12 });
        addLinePanel.Children.Add(new TextBlock { Text = "Add line" });

        var addLineButton = new Button { Content = addLinePanel };
        addLineButton.Classes.Add("ghost");
        addLineButton.Bind(Button.CommandProperty, PanelBinding("AddLyricsLineCommand"));
        addLineButton.Bind(Button.CommandParameterProperty, new Binding());
        addLineButton.Bind(Visual.IsVisibleProperty, PanelBinding("IsLyricsEditMode"));
        content.Children.Add(addLineButton);

        return border;
    }

    /// <summary>
    /// Walks up to the nearest UserControl ancestor and binds through its DataContext. For example,
    /// ("IsLyricsEditMode", true) yields the path "!DataContext.IsLyricsEditMode".
    /// </summary>
    private static Binding PanelBinding(string path, bool negate = false) =>
        new((negate ? "!" : string.Empty) + "DataContext." + path)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
        };

    /// <summary>
    /// Copies the image of the currently selected section, whatever the sender was. Each missing
    /// step (view model, selection, image) ends the handler silently.
    /// </summary>
    private async void Image_DoubleTapped(object? sender, TappedEventArgs e)
    {
        if (DataContext is not ViewModels.LiveCastViewModel vm)
        {
            return;
        }

        if (vm.SelectedLyricsSectionOption is not { } section)
        {
            return;
        }

        if (section.BoundGeneratedImage is not { } image)
        {
            return;
        }

        // The clone goes to the clipboard and is disposed in finally, so the view model's own
        // bitmap is never passed out or disposed here. The status message is set only if
        // SetBitmapAsync completes without throwing.
        var clipboardImage = image.Clone();

        try
        {
            await TopLevel.GetTopLevel(this)!.Clipboard!.SetBitmapAsync(clipboardImage);
        }
        finally
        {
            clipboardImage.Dispose();
        }

        vm.StatusMessage = "Section image copied to clipboard.";
    }

    private async void OnSectionTileDoubleTapped(object? sender, TappedEventArgs e)
    {
        if (DataContext is not ViewModels.LiveCastViewModel vm)
        {
            return;
        }

        if (vm.SelectedLyricsSectionOption is not { } section)
        {
            return;
        }

        if (section.BoundGeneratedImage is not { } image)
        {
            return;
        }

        var clipboardImage = image.Clone();

        try
        {
            await TopLevel.GetTopLevel(this)!.Clipboard!.SetBitmapAsync(clipboardImage);
        }
        finally
        {
            clipboardImage.Dispose();
        }

        vm.StatusMessage = "Slide image copied to clipboard.";
    }

    private void OnLineTileDoubleTapped(object? sender, TappedEventArgs e)
    {
        if (DataContext is not ViewModels.LiveCastViewModel vm)
        {
            return;
        }

        // Passes the current selection back to the selection method to refresh it; no
        // line-specific state is read from the sender.
        vm.SelectLyricsSectionOption(vm.SelectedLyricsSectionOption);
        vm.StatusMessage = "Selected lyrics line refreshed.";
    }

    private async void OnLyricsSectionDoubleTapped(object? sender, TappedEventArgs e)
    {
        if (DataContext is not ViewModels.LiveCastViewModel vm)
        {
            return;
        }

        if (vm.SelectedLyricsSectionOption is not { } section)
        {
            return;
        }

        // A double tap on a section that is already on stage steps backward; otherwise it steps
        // forward. The Can flags make a tap at either end of the presentation do nothing.
        if (vm.IsLyricOnStage(section))
        {
            if (!vm.CanGoPresentPrevious)
            {
                return;
            }
            await vm.PresentPreviousCommand.ExecuteAsync(null);
            return;
        }

        if (!vm.CanGoPresentNext)
        {
            return;
        }
        await vm.PresentNextCommand.ExecuteAsync(null);
    }
}
