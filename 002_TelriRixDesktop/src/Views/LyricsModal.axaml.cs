/*
 * Code-behind for the lyrics modal; its constructor loads the XAML layout.
 */
using Avalonia.Controls;

namespace TelriRix.Desktop.Views;

public partial class LyricsModal : UserControl
{
    public LyricsModal()
    {
        InitializeComponent();
    }
}
