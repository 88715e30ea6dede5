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
    public BibleBrowserPanel()
    {
        InitializeComponent();
    }

    private LiveCastViewModel? VM => DataContext as LiveCastViewModel;

    private void OnQuoteDraftDoubleTapped(object? sender, TappedEventArgs e)
    {
        if (!IsCurrentQuoteDraftMode() || sender is not Border border || border.DataContext is not LiveCastItem.QuotePart quote)
            return;

        EditQuotePart(quote);
        e.Handled = true;
    }

    private bool IsCurrentQuoteDraftMode()
    {
        if (VM is null)
            return false;

        var nav = VM.BibleNav;
        // Title editing always means quote mode; reference editing otherwise rules it out. A saved
        // title, the "Quote" label, or draft content with no active verses also qualifies.
        var shouldBeQuote = nav.IsEditingQuoteTitle ||
                            (!nav.IsEditingReference &&
                             (nav.IsQuoteTitleSaved ||
                              string.Equals(nav.EditingLabel, "Quote", StringComparison.OrdinalIgnoreCase) ||
                              (!nav.ActiveVerseReferences.Any() &&
                               (!string.IsNullOrWhiteSpace(nav.QuoteTitleDraft) ||
                                nav.QuoteDraftSegments.Count > 0 ||
                                !string.IsNullOrWhiteSpace(nav.QuoteDraftPlain)))));

        // Even then, skipped while the sticky cast title owns live output, unless the quote title
        // is saved.
        return shouldBeQuote && (nav.IsQuoteTitleSaved || !_presentationBridge!.StickyCastTitleOwnsLive);
    }

    private void EditQuotePart(LiveCastItem.QuotePart quote)
    {
        if (VM is null)
            return;

        // Same gate as above; otherwise the cast quote is edited by its id.
        if (VM.BibleNav.IsQuoteTitleSaved || !_presentationBridge!.StickyCastTitleOwnsLive)
        {
            VM.SetBibleTabCommand.Execute("Quote");
            VM.EditQuoteSectionCommand.Execute(null);
            return;
        }

        VM.EditCastQuoteCommand.Execute(quote.Id);
    }
}
