using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using TelriRix.Desktop.ViewModels;

namespace TelriRix.Desktop.Views;

public partial class LyricsPanel : UserControl
{
    public LyricsPanel()
    {
        InitializeComponent();
        // Tunnelled, so the focused line button and the scroll viewer don't take Enter and the
        // arrows first.
        AddHandler(KeyDownEvent, OnSongKeyDown, RoutingStrategies.Tunnel);
    }

    /// <summary>
    /// The open song's keys while the focus is in this panel and not in a text box: Up and Down
    /// move the selected line (or section), Enter stages it, 1-9 and C, B, I, H, T, O jump to a
    /// section.
    /// </summary>
    private void OnSongKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Source is TextBox || e.KeyModifiers != KeyModifiers.None
            || DataContext is not LiveCastViewModel { HasActiveLyricsSong: true, IsLyricsEditing: false } vm)
            return;

        if (e.Key is Key.Up or Key.Down or Key.Enter or (>= Key.D1 and <= Key.D9) or Key.C or Key.B or Key.I or Key.H or Key.T or Key.O)
        {
            vm.HandleLyricsKey(e.Key);
            e.Handled = true;
        }
    }
}
