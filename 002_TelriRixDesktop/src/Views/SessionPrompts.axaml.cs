/*
 * Code-behind for the session prompts; its constructor loads the XAML layout.
 */
using Avalonia.Controls;

namespace TelriRix.Desktop.Views;

public partial class SessionPrompts : UserControl
{
    public SessionPrompts()
    {
        InitializeComponent();
    }
}
