/*
 * Code-behind for the remote-control view that loads its XAML and forwards both copy-button clicks
 * to the window hosting it. When that window is not a MainWindow, the click does nothing.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace TelriRix.Desktop.Views;

public partial class RemoteControlView : UserControl
{
    public RemoteControlView()
    {
        InitializeComponent();
    }

    // The copy handlers are the main window's.
    private void OnCopyRemoteValueClicked(object? sender, RoutedEventArgs e)
        => (TopLevel.GetTopLevel(this) as MainWindow)?.OnCopyRemoteValueClicked(sender, e);

    private void CopyRemoteLink_Click(object? sender, RoutedEventArgs e)
        => (TopLevel.GetTopLevel(this) as MainWindow)?.CopyRemoteLink_Click(sender, e);
}
