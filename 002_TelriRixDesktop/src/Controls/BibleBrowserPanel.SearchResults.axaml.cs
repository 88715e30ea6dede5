/*
 * Builds, in code, the visual for one row of the panel's verse search results and wires up what
 * the row can do. Each row binds to a VerseMatch data context for its reference, its verse text
 * and a percentage score badge. The badge's brushes come from a converter resource looked up on
 * the panel. Three icon buttons and a double tap on the row call commands on the panel's own view
 * model, passing the row's verse as the parameter. The converter is fetched once, when a row is
 * built, so it must be reachable from this control by then.
 */
namespace TelriRix.Desktop.Controls;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Material.Icons;
using Material.Icons.Avalonia;
using TelriRix.Application.Interfaces;
using TelriRix.Desktop.ViewModels;

public partial class BibleBrowserPanel : UserControl
{
    /// <summary>
    /// The three icon kinds go to the three action buttons in order: open chapter, add to stage
    /// queue and stage now.
    /// </summary>
    private const MaterialIconKind OpenChapterIconKind = MaterialIconKind.BookOpenPageVariant;
    private const MaterialIconKind AddToQueueIconKind = MaterialIconKind.PlaylistPlus;
    private const MaterialIconKind StageNowIconKind = MaterialIconKind.Play;

    /// <summary>
    /// Builds one result row. Its bindings resolve against the row's DataContext, a VerseMatch:
    /// Verse.Reference and Verse.Text for the content, and Score for the badge.
    /// </summary>
    private Control BuildSearchResultItem()
    {
        var border = new Border
        {
            Padding = new Thickness(10, 8, 10, 8),
            Margin = new Thickness(0, 2, 0, 2),
        };
        // These brushes are dynamic resource bindings, so they follow later resource changes,
        // unlike the converter, which FindResource reads once per build.
        border.Bind(Border.BackgroundProperty, new DynamicResourceExtension("Hex0F1218Brush"));
        border.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("Hex1FFFFFFFBrush"));
        border.BorderThickness = new Thickness(0, 0, 0, 1);
        border.Cursor = new Cursor(StandardCursorType.Hand);
        // Every row subscribes the same panel handler, which tells rows apart by the sender's
        // DataContext rather than by any captured state.
        border.DoubleTapped += OnSearchResultDoubleTapped;

        // Row 0 holds the header (reference and actions) and row 1 holds the wrapped verse text.
        var grid = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto"),
            RowSpacing = 4,
        };
        border.Child = grid;

        // The star column gives the reference all leftover width, and the Auto column keeps the
        // actions sized to their content at the right edge.
        var headerGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 8,
        };
        Grid.SetRow(headerGrid, 0);
        grid.Children.Add(headerGrid);

        var referenceText = new TextBlock();
        Grid.SetColumn(referenceText, 0);
        headerGrid.Children.Add(referenceText);
        referenceText.Bind(TextBlock.TextProperty, new Binding("Verse.Reference"));
        referenceText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("PrimaryGoldBrush"));
        referenceText.FontWeight = FontWeight.Bold;
        referenceText.FontSize = 12;
        referenceText.VerticalAlignment = VerticalAlignment.Center;

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(actions, 1);
        headerGrid.Children.Add(actions);

        var confidenceBadge = new Border
        {
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(6, 1, 6, 1),
        };
        actions.Children.Add(confidenceBadge);
        // One converter serves three properties, and its parameter ("background", "border",
        // "foreground") selects which brush to produce for the same Score.
        confidenceBadge.Bind(Border.BackgroundProperty, new Binding("Score")
        {
            Converter = this.FindResource("ConfidenceToBrushConverter") as IValueConverter,
            ConverterParameter = "background",
        });
        confidenceBadge.Bind(Border.BorderBrushProperty, new Binding("Score")
        {
            Converter = this.FindResource("ConfidenceToBrushConverter") as IValueConverter,
            ConverterParameter = "border",
        });
        confidenceBadge.BorderThickness = new Thickness(1);
        confidenceBadge.VerticalAlignment = VerticalAlignment.Center;

        var confidenceText = new TextBlock();
        confidenceBadge.Child = confidenceText;
        // P0 renders a fraction as a whole percentage, so a Score of 0.873 shows as about 87%,
        // with the exact spacing and sign set by the current culture.
        confidenceText.Bind(TextBlock.TextProperty, new Binding("Score")
        {
            StringFormat = "{0:P0}",
        });
        confidenceText.Bind(TextBlock.ForegroundProperty, new Binding("Score")
        {
            Converter = this.FindResource("ConfidenceToBrushConverter") as IValueConverter,
            ConverterParameter = "foreground",
        });
        confidenceText.FontWeight = FontWeight.Bold;
        confidenceText.FontSize = 9;

        // Buttons appear left to right in this order, after the badge.
        actions.Children.Add(BuildResultActionButton("NavigateToReferenceCommand", "Open chapter", OpenChapterIconKind));
        actions.Children.Add(BuildResultActionButton("AddSearchResultToQueueCommand", "Add to stage queue", AddToQueueIconKind));
        actions.Children.Add(BuildResultActionButton("PresentVerseCommand", "Stage now", StageNowIconKind));

        var verseText = new TextBlock();
        Grid.SetRow(verseText, 1);
        grid.Children.Add(verseText);
        verseText.Bind(TextBlock.TextProperty, new Binding("Verse.Text"));
        verseText.TextWrapping = TextWrapping.Wrap;
        verseText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextMutedBrush"));
        verseText.FontSize = 12;

        return border;
    }

    /// <summary>
    /// A double tap on a search result presents its verse on stage.
    /// </summary>
    private void OnSearchResultDoubleTapped(object? sender, TappedEventArgs e)
    {
        // This acts only when the panel's DataContext is a LiveCastViewModel and the row carries a
        // VerseMatch. Otherwise nothing runs and the event stays unhandled. It sends the same
        // Verse value that the stage-now button passes.
        if (DataContext is LiveCastViewModel vm && sender is Control { DataContext: VerseMatch match })
        {
            vm.PresentVerseCommand.Execute(match.Verse);
            e.Handled = true;
        }
    }

    private static Button BuildResultActionButton(string commandName, string tip, MaterialIconKind iconKind)
    {
        var button = new Button
        {
            Padding = new Thickness(4, 2, 4, 2),
        };
        button.Classes.Add("ghost");
        // The command comes from the panel's view model, not the row's, while the parameter below
        // stays the row's verse.
        button.Bind(Button.CommandProperty, new Binding($"DataContext.{commandName}")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(UserControl),
            },
        });
        // This resolves against the row's VerseMatch, so each button acts on its own row's verse.
        button.Bind(Button.CommandParameterProperty, new Binding("Verse"));
        // The button's content is only an icon, so the tooltip is its only text label.
        ToolTip.SetTip(button, tip);
        button.Content = new MaterialIcon
        {
            Kind = iconKind,
            Width = 14,
            Height = 14,
        };
        return button;
    }
}
