/*
 * Code-behind for the settings view; its constructor loads the XAML layout.
 */
using Avalonia.Controls;

namespace TelriRix.Desktop.Views;

public partial class SettingsView : UserControl
{
    public SettingsView()
    {
        InitializeComponent();
    }
}
