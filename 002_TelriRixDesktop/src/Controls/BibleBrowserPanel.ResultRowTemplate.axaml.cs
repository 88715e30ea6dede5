/*
 * Builds in code the row shown for each Bible browser result and exposes it as a shared data
 * template. Each row binds its text to the result item's DisplayName and Detail. Its two buttons
 * reach commands on the enclosing panel's DataContext and pass the result item itself as the
 * command parameter. Brushes come from resource lookups, so the rows follow changes to those
 * resources.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Material.Icons;
using Material.Icons.Avalonia;

namespace TelriRix.Desktop.Controls;

// Control for the Bible browser screen. Its DataContext is the shared
// LiveCastViewModel directly, so no view-model abstraction is needed.
public partial class BibleBrowserPanel : UserControl
{
    // Row template for a browser result: a clickable title with an optional
    // truncated detail, plus an "add to setlist" action.
    public static IDataTemplate ResultRowTemplate { get; } =
        new FuncDataTemplate<object>((_, _) => BuildResultRow());

    /// <summary>
    /// The row's own DataContext is the result item, so the command path is resolved against the
    /// nearest ancestor UserControl's DataContext instead.
    /// </summary>
    private static Binding PanelCommand(string commandName) =>
        new($"DataContext.{commandName}")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(UserControl)
            }
        };

    private static Control BuildResultRow()
    {
        // The star column lets the open button take all leftover width; the Auto column sizes to
        // the add button.
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 6,
            Margin = new Thickness(0, 2, 0, 2),
            HorizontalAlignment = HorizontalAlignment.Stretch
        };

        var openButton = new Button
        {
            HorizontalContentAlignment = HorizontalAlignment.Stretch
        };
        Grid.SetColumn(openButton, 0);
        openButton.Classes.Add("ghost");
        openButton.Bind(Button.CommandProperty, PanelCommand("OpenBibleItemCommand"));
        // An empty Binding yields the row's current data item, so the command gets the clicked
        // result.
        openButton.Bind(Button.CommandParameterProperty, new Binding());

        var content = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
            ColumnSpacing = 6,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };

        var title = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis,
            TextWrapping = TextWrapping.NoWrap
        };
        Grid.SetColumn(title, 0);
        title.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
        // A resource observable keeps the brush updated if the resource is replaced later, unlike
        // a one-time lookup.
        title.Bind(TextBlock.ForegroundProperty, title.GetResourceObservable("TextPrimaryBrush"));
        content.Children.Add(title);

        var separator = new TextBlock { Text = "—" };
        Grid.SetColumn(separator, 1);
        separator.Bind(TextBlock.ForegroundProperty, separator.GetResourceObservable("TextSubtleBrush"));
        // The dash is shown only when Detail is non-null and non-empty, so a bare title has no
        // trailing separator.
        separator.Bind(Visual.IsVisibleProperty, new Binding("Detail")
        {
            Converter = StringConverters.IsNotNullOrEmpty
        });
        content.Children.Add(separator);

        // MaxWidth plus ellipsis trimming keeps a long detail from crowding out the title.
        var detail = new TextBlock
        {
            MaxWidth = 180,
            TextTrimming = TextTrimming.CharacterEllipsis,
            TextWrapping = TextWrapping.NoWrap
        };
        Grid.SetColumn(detail, 2);
        // If the converter resource is missing, truncateConverter stays null and the binding shows
        // Detail unconverted.
        Avalonia.Application.Current!.TryFindResource("TruncateTextConverter", out var truncateConverter);
        detail.Bind(TextBlock.TextProperty, new Binding("Detail")
        {
            Converter = truncateConverter as IValueConverter,
            ConverterParameter = "18"
        });
        detail.Bind(TextBlock.ForegroundProperty, detail.GetResourceObservable("TextMutedBrush"));
        detail.Bind(Visual.IsVisibleProperty, new Binding("Detail")
        {
            Converter = StringConverters.IsNotNullOrEmpty
        });
        content.Children.Add(detail);

        openButton.Content = content;
        row.Children.Add(openButton);

        var addButton = new Button
        {
            Content = new MaterialIcon
            {
                Kind = MaterialIconKind.PlaylistPlus,
                Width = 14,
                Height = 14
            }
        };
        Grid.SetColumn(addButton, 1);
        addButton.Classes.Add("ghost");
        addButton.Classes.Add("lyricsAccentAction");
        addButton.Bind(Button.CommandProperty, PanelCommand("AddBibleItemToSetlistCommand"));
        // Like the open button, this passes the row's own result item to the command.
        addButton.Bind(Button.CommandParameterProperty, new Binding());
        ToolTip.SetTip(addButton, "Add to setlist");
        row.Children.Add(addButton);

        return row;
    }
}
