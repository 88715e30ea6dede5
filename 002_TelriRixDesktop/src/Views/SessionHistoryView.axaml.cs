/*
 * Code-behind for the session history view; its constructor loads the XAML layout.
 */
using Avalonia.Controls;

namespace TelriRix.Desktop.Views;

public partial class SessionHistoryView : UserControl
{
    public SessionHistoryView()
    {
        InitializeComponent();
    }
}
