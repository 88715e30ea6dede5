/*
 * Binds the control to the shared toast service at runtime and sends each dismiss button click
 * back to that service with the clicked toast's id.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Microsoft.Extensions.DependencyInjection;
using TelriRix.Desktop.Services;

namespace TelriRix.Desktop.Controls;

public partial class DesktopToastHost : UserControl
{
    public DesktopToastHost()
    {
        InitializeComponent();

        // In design mode or without a service container, DataContext stays unset, so dismiss
        // clicks are then ignored.
        if (!Avalonia.Controls.Design.IsDesignMode && Program.Services is not null)
        {
            DataContext = Program.Services.GetService<DesktopToastService>();
        }
    }

    private void OnDismissClicked(object? sender, RoutedEventArgs e)
    {
        if (sender is Button { DataContext: DesktopToastViewModel toast }
            && DataContext is DesktopToastService service)
        {
            service.Dismiss(toast.Id);
        }
    }

}
