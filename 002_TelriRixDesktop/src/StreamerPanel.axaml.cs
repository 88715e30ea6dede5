/*
 * Code-behind for a user control that only loads its markup.
 */
using Avalonia.Controls;

namespace TelriRix.Desktop;

public partial class StreamerPanel : UserControl
{
    public StreamerPanel()
    {
        InitializeComponent();
    }
}
