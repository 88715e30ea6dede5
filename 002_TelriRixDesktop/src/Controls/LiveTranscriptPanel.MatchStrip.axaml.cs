/*
 * Builds, in code, the visual for one transcript match: a border whose top row shows the
 * reference, a percentage score, a one-line verse preview and action buttons, and whose bottom row
 * shows the full verse text. Every binding except the commands resolves against the strip's own
 * DataContext, which must expose Reference, Score, Verse and IsExpanded. The action buttons
 * instead take their commands from the nearest UserControl ancestor and pass the item's Verse. The
 * chevrons and the full-text row all follow IsExpanded.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using Material.Icons;
using Material.Icons.Avalonia;
using TelriRix.Desktop.ViewModels;

namespace TelriRix.Desktop.Controls;

public partial class LiveTranscriptPanel : UserControl
{
    /// <summary>Builds one transcript match strip: a header row with reference, score, preview and actions, plus the expandable full verse text.</summary>
    private Border BuildTranscriptMatchStrip()
    {
        var strip = new Border();
        strip.Classes.Add("transcriptMatchStrip");
        // The pointer and double-tap handlers are attached to each strip, so each strip raises
        // them with itself as sender.
        strip.PointerPressed += OnTranscriptMatchStripPressed;
        strip.DoubleTapped += OnTranscriptMatchStripDoubleTapped;

        // Both rows are Auto, so a collapsed strip, whose second row is hidden, is only as tall as
        // its header.
        var layout = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto"),
        };
        strip.Child = layout;

        // The star-sized third column gives the preview whatever width the other columns leave,
        // and the preview trims to it with an ellipsis.
        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*,Auto"),
            ColumnSpacing = 8,
        };
        Grid.SetRow(header, 0);
        layout.Children.Add(header);

        var reference = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(reference, 0);
        reference.Bind(TextBlock.TextProperty, new Binding("Reference"));
        reference.Classes.Add("transcriptMatchRef");
        header.Children.Add(reference);

        var score = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(score, 1);
        // P0 formats the score as a whole percentage in the current culture, so 0.873 shows as 87%
        // under en-US.
        score.Bind(TextBlock.TextProperty, new Binding("Score") { StringFormat = "{0:P0}" });
        // The converter is looked up once, when the strip is built; if the resource is missing or
        // is not an IValueConverter, the cast yields null and the binding runs without a
        // converter.
        score.Bind(TextBlock.ForegroundProperty, new Binding("Score")
        {
            Converter = this.FindResource("ConfidenceToBrushConverter") as IValueConverter,
            ConverterParameter = "foreground",
        });
        score.Classes.Add("transcriptMatchScore");
        header.Children.Add(score);

        var preview = new TextBlock
        {
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxLines = 1,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(preview, 2);
        preview.Bind(TextBlock.TextProperty, new Binding("Verse.Text"));
        preview.Classes.Add("transcriptMatchPreview");
        header.Children.Add(preview);

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 2,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(actions, 3);
        header.Children.Add(actions);

        var expandIcon = new MaterialIcon { Kind = MaterialIconKind.ChevronDown, Width = 13, Height = 13 };
        // The leading ! negates the bound value, so only one of the two chevrons stacked in the
        // button's grid is visible at a time.
        expandIcon.Bind(Visual.IsVisibleProperty, new Binding("!IsExpanded"));
        var collapseIcon = new MaterialIcon { Kind = MaterialIconKind.ChevronUp, Width = 13, Height = 13 };
        collapseIcon.Bind(Visual.IsVisibleProperty, new Binding("IsExpanded"));

        var expandButton = new Button
        {
            Content = new Grid { Children = { expandIcon, collapseIcon } },
        };
        expandButton.Classes.Add("transcriptMatchBtn");
        expandButton.Click += OnTranscriptMatchExpandClick;
        ToolTip.SetTip(expandButton, "Inspect full verse");
        actions.Children.Add(expandButton);

        actions.Children.Add(CreateActionButton("NavigateToReferenceCommand", "Open in chapter", MaterialIconKind.BookOpenPageVariant));
        actions.Children.Add(CreateActionButton("AddSearchResultToQueueCommand", "Add to staged", MaterialIconKind.PlaylistPlus));

        var presentButton = CreateActionButton("PresentVerseCommand", "Present on stage", MaterialIconKind.Play);
        presentButton.Classes.Add("transcriptMatchBtnPresent");
        actions.Children.Add(presentButton);

        var fullText = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
        };
        fullText.Bind(TextBlock.TextProperty, new Binding("Verse.Text"));
        fullText.Classes.Add("transcriptMatchFullText");

        var expanded = new Border
        {
            Child = fullText,
        };
        Grid.SetRow(expanded, 1);
        expanded.Classes.Add("transcriptMatchExpanded");
        // Unlike the single-line preview, the full text wraps, and it is shown only while
        // IsExpanded is true.
        expanded.Bind(Visual.IsVisibleProperty, new Binding("IsExpanded"));
        layout.Children.Add(expanded);

        return strip;

        // This is a static local function, so it captures nothing from the builder and configures
        // each button only from its arguments.
        static Button CreateActionButton(string commandName, string tip, MaterialIconKind kind)
        {
            var button = new Button
            {
                Content = new MaterialIcon { Kind = kind, Width = 13, Height = 13 },
            };
            button.Classes.Add("transcriptMatchBtn");
            // The command resolves against the nearest UserControl ancestor's DataContext, and
            // only once the strip sits under such an ancestor in the visual tree.
            button.Bind(Button.CommandProperty, new Binding("DataContext." + commandName)
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) },
            });
            button.Bind(Button.CommandParameterProperty, new Binding("Verse"));
            ToolTip.SetTip(button, tip);
            return button;
        }
    }
}
