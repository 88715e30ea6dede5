/*
 * Code-behind for the update banner; its constructor loads the XAML layout.
 */
using Avalonia.Controls;

namespace TelriRix.Desktop.Views;

public partial class UpdateBanner : UserControl
{
    public UpdateBanner()
    {
        InitializeComponent();
    }
}
