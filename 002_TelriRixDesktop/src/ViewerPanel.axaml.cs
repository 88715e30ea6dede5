/*
 * Code-behind for a user control whose constructor only loads its markup; nothing else runs here.
 */
using Avalonia.Controls;
using TelriRix.Desktop.Services;
using System.Text.Json;
using TelriRix.Application.Services;

namespace TelriRix.Desktop;

public partial class ViewerPanel : UserControl
{
    public ViewerPanel()
    {
        InitializeComponent();
    }
}
