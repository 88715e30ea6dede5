/*
 * Code-behind for the account view; its constructor loads the XAML layout.
 */
using Avalonia.Controls;

namespace TelriRix.Desktop.Views;

public partial class AccountView : UserControl
{
    public AccountView()
    {
        InitializeComponent();
    }
}
