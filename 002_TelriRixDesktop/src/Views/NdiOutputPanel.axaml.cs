/*
 * Code-behind for the NDI output panel; its constructor loads the XAML layout.
 */
using Avalonia.Controls;

namespace TelriRix.Desktop.Views;

public partial class NdiOutputPanel : UserControl
{
    public NdiOutputPanel()
    {
        InitializeComponent();
    }
}
