/*
 * Handles a double tap on a quote draft card by having the live cast view model start editing that
 * card, only while the Quotes tab is active.
 */
using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Material.Icons;
using TelriRix.Desktop.Services;
using TelriRix.Desktop.ViewModels;

namespace TelriRix.Desktop.Controls;

public partial class BibleBrowserPanel : UserControl
{
    private LiveCastViewModel? VM => DataContext as LiveCastViewModel;

    private void OnQuoteDraftDoubleTapped(object? sender, TappedEventArgs e)
    {
        // A null view model also fails the tab check, and the tap is ignored unless it came from a
        // Border bound to a quote draft item.
        if (!IsCurrentQuoteDraftMode() || sender is not Border border || border.DataContext is not QuoteDraftItemViewModel quote)
            return;

        EditQuotePart(quote);
        // Marking the event handled keeps ordinary ancestor handlers from also reacting to this
        // double tap.
        e.Handled = true;
    }

    /// <summary>A quote draft is edited on a double tap only while the Quotes tab is showing.</summary>
    private bool IsCurrentQuoteDraftMode() => VM?.IsQuotesTabActive == true;

    private void EditQuotePart(QuoteDraftItemViewModel quote)
    {
        if (VM is null)
            return;

        VM.StartQuoteDraftCardEditCommand.Execute(quote);
    }
}
