using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace TelriRix.Desktop.Views.Usage;

public partial class UsageModal : UserControl
{
    /// <summary>
    /// Visuals and bindings come from UsageModal.axaml; DataContext must be a UsageModalViewModel.
    /// </summary>
    public UsageModal()
    {
        // Must run first, before any named control from the markup is touched.
        InitializeComponent();
    }
}
