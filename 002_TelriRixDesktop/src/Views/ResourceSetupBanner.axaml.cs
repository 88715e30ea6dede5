/*
 * Code-behind for the resource setup banner; its constructor loads the XAML layout.
 */
using Avalonia.Controls;

namespace TelriRix.Desktop.Views;

public partial class ResourceSetupBanner : UserControl
{
    public ResourceSetupBanner()
    {
        InitializeComponent();
    }
}
