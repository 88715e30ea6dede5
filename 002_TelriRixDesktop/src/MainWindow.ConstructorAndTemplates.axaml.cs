/*
 * Wires the main window after its markup loads: attaches item templates to the device and session
 * history lists, configures the what's-new modal, binds a view model if one was supplied, and
 * hooks key handling. Item templates are built in code as static factories. Each call creates a
 * fresh control tree whose text binds to the item and whose brushes follow named resources. Device
 * rows reach commands on the window's view model through an ancestor binding and pass the row's
 * item as the parameter.
 */
using System.Net.Http.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Microsoft.Extensions.Options;
using TelriRix.Application.Services;
using TelriRix.Desktop.Services;
using TelriRix.Desktop.ViewModels;

namespace TelriRix.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// In design mode null is passed on instead of Program.Services, so the designer does not touch
    /// the running app's services.
    /// </summary>
    public MainWindow() : this(Design.IsDesignMode ? null : Program.Services)
    {
        // Must run first, because it creates the named controls AccountView, SessionHistoryView
        // and WhatsNewModal that the next lines use.
        InitializeComponent();
        AccountView.DeviceList.ItemTemplate = PairedDeviceTemplate;
        SessionHistoryView.SessionList.ItemTemplate = new FuncDataTemplate<SessionHistoryItemViewModel>((_, _) => BuildSessionHistoryItem());
        WhatsNewModal.Configure(_publicWebOptions);
        // Without a supplied view model the DataContext stays unset until Init is called.
        if (_boundViewModel is not null)
            Init(_boundViewModel);
        KeyDown += OnKeyDown;
        // A focused verse in the chapter list takes Enter for its own selection, so the window reads
        // Enter from it on the way down, for the double-Enter that sends the selected verse.
        AddHandler(KeyDownEvent, (_, e) =>
        {
            // Tunnel routing sees the key before the list item handles it; only Enter from a verse
            // item is forwarded, and other keys pass untouched.
            if (e.Key == Key.Enter && e.Source is ListBoxItem { DataContext: BibleVerseItemVm })
                OnKeyDown(e);
        }, RoutingStrategies.Tunnel);
    }

    /// <summary>
    /// Every binding in the window, including the device row commands, resolves against this
    /// DataContext.
    /// </summary>
    public void Init(LiveCastViewModel viewModel)
    {
        DataContext = viewModel;
    }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Space && sender is TextBox)
        {
            e.Handled = true;
        }
    }

    /// <summary>
    /// A resource observable pushes the brush again when the resource changes, such as on a theme
    /// switch, where a one-time lookup would keep the old brush.
    /// </summary>
    private static void BindResource(Control control, AvaloniaProperty property, string key) =>
        control.Bind(property, control.GetResourceObservable(key));

    /// <summary>
    /// Viewer card: a bold name above a connection time shown as hours, minutes and seconds.
    /// </summary>
    private static readonly FuncDataTemplate<object> ConnectedViewerTemplate = new((_, _) =>
    {
        var name = new TextBlock { FontWeight = FontWeight.SemiBold, FontSize = 12 };
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        BindResource(name, TextBlock.ForegroundProperty, "TextPrimaryBrush");

        var connected = new TextBlock { FontSize = 11 };
        connected.Bind(TextBlock.TextProperty, new Binding("ConnectedAt") { StringFormat = "Connected {0:HH:mm:ss}" });
        BindResource(connected, TextBlock.ForegroundProperty, "TextSubtleBrush");

        var border = new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(10),
            Margin = new Thickness(0, 0, 0, 8),
            Child = new StackPanel { Spacing = 2, Children = { name, connected } }
        };
        BindResource(border, Border.BackgroundProperty, "Hex12231ABrush");
        BindResource(border, Border.BorderBrushProperty, "Hex1E3A1EBrush");
        return border;
    });

    private static readonly FuncDataTemplate<object> PairedDeviceTemplate = new((_, _) =>
    {
        var name = new TextBlock { FontWeight = FontWeight.SemiBold, FontSize = 12 };
        name.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
        BindResource(name, TextBlock.ForegroundProperty, "TextPrimaryBrush");

        var lastSeen = new TextBlock { FontSize = 11 };
        // Format g gives the short date and time of the current culture.
        lastSeen.Bind(TextBlock.TextProperty, new Binding("LastSeenAtUtc") { StringFormat = "Last seen {0:g}" });
        BindResource(lastSeen, TextBlock.ForegroundProperty, "TextSubtleBrush");

        var info = new StackPanel { Spacing = 2, Children = { name, lastSeen } };
        Grid.SetColumn(info, 0);

        Button DeviceButton(string text, string command)
        {
            var button = new Button
            {
                Padding = new Thickness(10, 6, 10, 6),
                Content = new TextBlock { Text = text, FontSize = 12 }
            };
            button.Classes.Add("ghost");
            // The row's DataContext is the device, so the command is looked up on the DataContext
            // of the enclosing Window.
            button.Bind(Button.CommandProperty, new Binding("DataContext." + command)
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) }
            });
            // An empty binding passes the row's item itself, so the command knows which device to
            // act on.
            button.Bind(Button.CommandParameterProperty, new Binding());
            return button;
        }

        var revoke = DeviceButton("Revoke", "RevokeAuthDeviceCommand");
        // Gives this desktop the device's seat; the row of this desktop itself has none.
        var replace = DeviceButton("Replace with this device", "ReplaceAuthDeviceWithCurrentCommand");
        replace.Bind(Visual.IsVisibleProperty, new Binding("IsCurrentDevice") { Converter = BoolConverters.Not });
        var actions = new StackPanel { Spacing = 4, Children = { revoke, replace } };
        Grid.SetColumn(actions, 1);

        // The star column gives the text all spare width, and the buttons take only what they
        // need.
        var border = new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(10),
            Margin = new Thickness(0, 0, 0, 8),
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                ColumnSpacing = 10,
                Children = { info, actions }
            }
        };
        BindResource(border, Border.BackgroundProperty, "Hex0D0F14Brush");
        BindResource(border, Border.BorderBrushProperty, "BorderMutedBrush");
        return border;
    });

    private static readonly FuncDataTemplate<object> LabelTemplate = new((_, _) =>
    {
        var text = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        text.Bind(TextBlock.TextProperty, new Binding("Name"));
        return text;
    });
}
