/*
 * Mirrors the transcript list's selection in the UI: it marks selected segment cards, builds the
 * selected text and enables the action buttons from it. Two ways of tracking selection exist side
 * by side. Card highlighting follows the segment ids in _selectedTranscriptSegmentIds, while
 * GetSelectedText reads the ListBox's own SelectedItems. UpdateActionButtons relies on
 * GetSelectedText and on flags from a LiveCastViewModel DataContext. The two helpers walk the
 * Parent chain for ancestor and class checks.
 */
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.VisualTree;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using TelriRix.Desktop.ViewModels;
using TelriRix.Domain.Entities;

namespace TelriRix.Desktop.Controls;

public partial class LiveTranscriptPanel : UserControl
{
    static readonly SolidColorBrush IdlePulseBrush = new(Color.Parse("#9ca3af"));
    static readonly SolidColorBrush ActivePulseBrush = new(Color.Parse("#22c55e"));

    /// <summary>
    /// Only item containers currently in the visual tree are visited, so cards realized later keep
    /// their old class until this runs again.
    /// </summary>
    private void ApplyTranscriptSelectionVisuals()
    {
        var transcriptList = this.FindControl<ListBox>("TranscriptList");
        if (transcriptList is null)
        {
            return;
        }

        foreach (var listItem in transcriptList.GetVisualDescendants().OfType<ListBoxItem>())
        {
            // Items that are not transcript segments are skipped and keep whatever classes they
            // already had.
            if (listItem.DataContext is not TranscriptSegment segment)
            {
                continue;
            }

            var isSelected = _selectedTranscriptSegmentIds.Contains(segment.Id);
            foreach (var cardBorder in listItem.GetVisualDescendants()
                         .OfType<Border>()
                         .Where(border => border.Classes.Contains("transcriptCard")))
            {
                // Classes.Set adds or removes the class, so deselected cards lose "selectedById"
                // on the next pass.
                cardBorder.Classes.Set("selectedById", isSelected);
            }
        }
    }

    /// <summary>
    /// The walk follows Parent, not the visual tree, and counts source itself, so passing the same
    /// control twice returns true.
    /// </summary>
    private static bool IsDescendantOf(Control source, Control ancestor)
    {
        Control? current = source;
        while (current is not null)
        {
            if (ReferenceEquals(current, ancestor))
            {
                return true;
            }

            current = current.Parent as Control;
        }

        return false;
    }

    /// <summary>
    /// The source element's own classes are checked first, then each parent's, up to the root.
    /// </summary>
    private static bool IsInsideClass(StyledElement source, string className)
    {
        StyledElement? current = source;
        while (current is not null)
        {
            if (current.Classes.Contains(className))
            {
                return true;
            }

            current = current.Parent;
        }

        return false;
    }

    public string? GetSelectedText()
    {
        var transcriptList = this.FindControl<ListBox>("TranscriptList");
        if (transcriptList?.SelectedItems == null || transcriptList.SelectedItems.Count == 0)
        {
            return null;
        }

        // Non-segment items are dropped, so this can return an empty string even when
        // SelectedItems is not empty.
        return string.Join(" ", transcriptList.SelectedItems.OfType<TranscriptSegment>().Select(s => s.Text));
    }

    private void UpdateActionButtons()
    {
        // A selection whose segments are all blank counts as no selection and disables every
        // button.
        var hasSelection = !string.IsNullOrWhiteSpace(GetSelectedText());
        var vm = DataContext as LiveCastViewModel;

        // Search button — enabled with a selection; the tooltip points to setup when local resources are missing
        var searchBtn = this.FindControl<Button>("SearchBtn");
        if (searchBtn != null)
        {
            searchBtn.IsEnabled = hasSelection;
            // The setup hint shows only when CanUseSemanticSearch is exactly false; with no view
            // model the default tip is used.
            ToolTip.SetTip(searchBtn,
                vm?.CanUseSemanticSearch == false
                ? "Semantic search needs local resources. Click to start setup."
                : "Search selected transcript");
        }

        // Copy button — always available when there's a selection (text only)
        var copyBtn = this.FindControl<Button>("CopyBtn");
        if (copyBtn != null)
        {
            copyBtn.IsEnabled = hasSelection;
        }

        // Quote button
        var quoteBtn = this.FindControl<Button>("QuoteBtn");
        if (quoteBtn != null)
        {
            var isQuoteRefining = vm?.IsQuoteRefinementInProgress ?? false;
            // Quoting needs a view model, unlike search and copy, and is blocked while a
            // refinement is running.
            var isEnabled = hasSelection && vm != null && !isQuoteRefining;

            quoteBtn.IsEnabled = isEnabled;
            ToolTip.SetTip(quoteBtn,
                isQuoteRefining
                    ? "Quote refinement in progress..."
                    : vm?.CanUseQuoteRefinement == false
                    ? "Quote refinement is unavailable offline until local runtime is installed. Click to start setup."
                    : "Create a quote from selected transcript");
        }

        // Hide the action bar when nothing is selected — no point showing dead buttons
        var actionBar = this.FindControl<Border>("TranscriptActionBar");
        if (actionBar != null)
        {
            actionBar.IsVisible = hasSelection;
        }
    }
}
