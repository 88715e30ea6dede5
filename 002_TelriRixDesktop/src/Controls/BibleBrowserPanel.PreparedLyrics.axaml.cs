/*
 * Handles a tap on a prepared-lyrics card by running the view model's load command with that
 * card's data.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using TelriRix.Desktop.ViewModels;

namespace TelriRix.Desktop.Controls;

public partial class BibleBrowserPanel : UserControl
{
    private void OnPreparedLyricsCardTapped(object? sender, TappedEventArgs e)
    {
        // Taps do nothing unless the DataContext is a LiveCastViewModel; a sender that isn't a
        // Control passes null.
        if (DataContext is LiveCastViewModel vm)
            vm.LoadPreparedLyricsCommand.Execute((sender as Control)?.DataContext);
    }
}
