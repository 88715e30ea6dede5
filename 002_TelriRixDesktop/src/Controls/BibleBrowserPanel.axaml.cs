using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Themes.Fluent;
using Microsoft.Extensions.DependencyInjection;
using TelriRix.Desktop.ViewModels;

namespace TelriRix.Desktop.Controls;

public partial class BibleBrowserPanel : UserControl
{
    /// <summary>
    /// Code-behind only loads the markup; behavior comes from bindings to the DataContext view
    /// model.
    /// </summary>
    public BibleBrowserPanel()
    {
        InitializeComponent();
    }
}
