/*
 * Builds, in code, the visual for one verse row in a panel that exposes a LiveCastViewModel as a
 * styled property. The row binds VerseNumber and Text on whatever data context it receives, and
 * takes its brushes from theme resources looked up dynamically.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using TelriRix.Application.Interfaces;
using TelriRix.Desktop.ViewModels;

namespace TelriRix.Desktop.Controls;

public partial class BibleBrowserPanel : UserControl
{
    /// <summary>
    /// As a styled property, the view model can be bound from markup; the CLR wrapper below only
    /// forwards to GetValue and SetValue.
    /// </summary>
    public static readonly StyledProperty<LiveCastViewModel?> ViewModelProperty =
        AvaloniaProperty.Register<BibleBrowserPanel, LiveCastViewModel?>(nameof(ViewModel));

    public LiveCastViewModel? ViewModel
    {
        get => GetValue(ViewModelProperty);
        set => SetValue(ViewModelProperty, value);
    }

    private static Control BuildVerseRow()
    {
        var number = new TextBlock
        {
            FontWeight = FontWeight.Bold,
            FontSize = 13,
            VerticalAlignment = VerticalAlignment.Top,
            IsHitTestVisible = false,
            Margin = new Thickness(0, 2, 0, 0),
        };
        Grid.SetColumn(number, 0);
        number.Bind(TextBlock.TextProperty, new Binding("VerseNumber"));
        // A dynamic resource keeps the brush following theme changes after the row is built.
        number.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("PrimaryGoldBrush"));

        var text = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            IsHitTestVisible = false,
            FontSize = 13,
            LineHeight = 20,
        };
        Grid.SetColumn(text, 1);
        text.Bind(TextBlock.TextProperty, new Binding("Text"));
        text.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextPrimaryBrush"));

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(36, GridUnitType.Pixel)),
                new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
            },
        };
        grid.Children.Add(number);
        grid.Children.Add(text);

        var border = new Border
        {
            Padding = new Thickness(10),
            Cursor = new Cursor(StandardCursorType.Hand),
            Child = grid,
        };
        // This class name gives styles a hook for the row's highlight look.
        border.Classes.Add("verseHighlightBar");
        return border;
    }
}
