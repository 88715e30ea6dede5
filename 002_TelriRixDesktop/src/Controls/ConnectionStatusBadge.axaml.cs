/*
 * Code-behind for a user control that only loads its markup.
 */
using Avalonia.Controls;

namespace TelriRix.Desktop.Controls;

public partial class ConnectionStatusBadge : UserControl
{
    public ConnectionStatusBadge()
    {
        InitializeComponent();
    }
}
