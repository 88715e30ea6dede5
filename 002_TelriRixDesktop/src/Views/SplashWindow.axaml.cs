namespace TelriRix.Desktop.Views;

using Avalonia.Controls;

public partial class SplashWindow : Window
{
    public SplashWindow()
    {
        // Loads the XAML layout; the status text binds to the StartupStatusService supplied as
        // DataContext.
        this.InitializeComponent();
    }
}
