/*
 * Code-behind for a live transcript panel: it turns pointer presses on transcript bubbles into a
 * single, Ctrl-toggled or Shift-range selection and forwards button clicks to commands on the
 * LiveCastViewModel. The selection is held as a set of segment Ids plus an anchor index and is
 * copied onto each segment's IsMultiSelected flag. While the panel is in the visual tree it
 * listens to the view model's TranscriptSegments collection and drops selected Ids whose segments
 * are gone. Detaching stops both timers and unsubscribes, so attach and detach must stay paired
 * with the visual tree events.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Avalonia.VisualTree;
using TelriRix.Domain.Entities;
using TelriRix.Desktop.ViewModels;

namespace TelriRix.Desktop.Controls;

public partial class LiveTranscriptPanel : UserControl
{
    /// <summary>
    /// One-second timer whose tick clears verse suppression on every segment and resets the view
    /// model's verse match.
    /// </summary>
    private readonly DispatcherTimer _suppressionTimer;
    /// <summary>
    /// Twelve-second timer that stops itself on its first tick, so each start leads to at most one
    /// reset of the search text.
    /// </summary>
    private readonly DispatcherTimer _clearActiveSearchTimer;
    /// <summary>
    /// Selection is keyed by segment Id rather than by index, so it survives inserts and removals
    /// that shift positions.
    /// </summary>
    private readonly HashSet<Guid> _selectedTranscriptSegmentIds = [];
    /// <summary>
    /// View model whose TranscriptSegments currently carries OnTranscriptSegmentsChanged; kept so
    /// the handler is removed from that same instance later.
    /// </summary>
    private LiveCastViewModel? _lastViewModel;
    /// <summary>
    /// Index of the last plain or Ctrl click; Shift-clicks select the range between it and the
    /// clicked item, and null means no anchor.
    /// </summary>
    private int? _selectionAnchorIndex;

    public LiveTranscriptPanel()
    {
        _suppressionTimer = new DispatcherTimer

        {
            Interval = TimeSpan.FromSeconds(1)
        };
        _suppressionTimer.Tick += (_, _) => ClearVerseSuppression();
        _clearActiveSearchTimer = new DispatcherTimer

        {
            Interval = TimeSpan.FromSeconds(12)
        };
        _clearActiveSearchTimer.Tick += (_, _) =>
        {
            _clearActiveSearchTimer.Stop();
            if (DataContext is LiveCastViewModel vm)
            {
                vm.CurrentSearchText = string.Empty;
            }
        };
        InitializeComponent();

        // Subscribing and unsubscribing follow the visual tree, so the panel's collection handler
        // is removed from the view model when the panel leaves the tree.
        AttachedToVisualTree += OnAttachedToVisualTree;
        DetachedFromVisualTree += OnDetachedFromVisualTree;
    }

    private void OnAttachedToVisualTree(object? sender, VisualTreeAttachmentEventArgs e)
    {
        // DataContext is read at attach time, and nothing is hooked when it is not a
        // LiveCastViewModel.
        if (DataContext is LiveCastViewModel vm)
        {
            AttachViewModel(vm);
        }
    }

    private void OnDetachedFromVisualTree(object? sender, VisualTreeAttachmentEventArgs e)
    {
        DetachViewModel();
    }

    private void OnTranscriptBubblePressed(object? sender, PointerPressedEventArgs e)
    {
        // Only a left-button press is marked handled and changes the selection; other buttons pass
        // through.
        e.Handled = e.GetCurrentPoint(this).Properties.IsLeftButtonPressed;
        if (e.Handled)
        {
            HandleTranscriptSegmentSelection(e, DataContext as LiveCastViewModel);
        }
    }

    private void OnTranscriptBubbleDoubleTapped(object? sender, RoutedEventArgs e)
    {
        // The sender is a bubble Border whose DataContext is the segment to replay.
        if (sender is Border { DataContext: TranscriptSegment segment } &&
            DataContext is LiveCastViewModel vm)
        {
            vm.ReplayTranscriptSegmentCommand.Execute(segment);
            e.Handled = true;
        }
    }

    private void HandleTranscriptSegmentSelection(PointerPressedEventArgs e, LiveCastViewModel? vm)
    {
        if (vm is null || vm.TranscriptSegments.Count == 0)
        {
            return;
        }

        TranscriptSegment segment;
        // The index is found by walking up from the event source to the list item container; a
        // press outside any item, or an index beyond the collection, clears the whole selection.
        var clickedIndex = TranscriptSegmentIndex(this.FindControl<ListBox>("TranscriptListBox"), e.Source);
        if (clickedIndex is null or < 0 || clickedIndex >= vm.TranscriptSegments.Count)
        {
            ClearTranscriptSelection();
            return;
        }

        segment = vm.TranscriptSegments[clickedIndex.Value];

        // Ctrl toggles one item: Remove returns false when the Id was absent, and the Id is then
        // added. The anchor moves to the clicked item either way.
        if (e.KeyModifiers.HasFlag(KeyModifiers.Control))
        {
            _selectionAnchorIndex = clickedIndex.Value;
            if (!_selectedTranscriptSegmentIds.Remove(segment.Id))
            {
                _selectedTranscriptSegmentIds.Add(segment.Id);
            }
        }
        else if (e.KeyModifiers.HasFlag(KeyModifiers.Shift) &&
                 TranscriptSegmentIndex(this.FindControl<ListBox>("TranscriptListBox"), e.Source) is int shiftIndex)
        {
            // With no anchor, the clicked item anchors itself and only it is added. Example:
            // anchor 2 and Shift-click on 5 give start 2 and end 5, so Take(4) adds indexes 2 to
            // 5. The range is unioned, so earlier selections remain.
            _selectionAnchorIndex ??= shiftIndex;
            var start = Math.Min(_selectionAnchorIndex.Value, shiftIndex);
            var end = Math.Max(_selectionAnchorIndex.Value, shiftIndex);
            _selectedTranscriptSegmentIds.UnionWith(vm.TranscriptSegments
                .Skip(start)
               .Take(end - start + 1)
               .Select(item => item.Id));
        }
        else
        {
            // A plain click replaces the selection with the clicked item and makes it the anchor.
            _selectionAnchorIndex = clickedIndex.Value;
            _selectedTranscriptSegmentIds.Clear();
            _selectedTranscriptSegmentIds.Add(segment.Id);
        }

        // Every segment's flag is rewritten from the Id set, so items deselected by any branch
        // lose their highlight.
        foreach (var transcriptSegment in vm.TranscriptSegments)
        {
            transcriptSegment.IsMultiSelected = _selectedTranscriptSegmentIds.Contains(transcriptSegment.Id);
        }
    }

    private void ClearTranscriptSelection()
    {
        // Besides the selection, this clears verse suppression and the current verse match when a
        // view model is present.
        _selectionAnchorIndex = null;
        _selectedTranscriptSegmentIds.Clear();
        if (DataContext is LiveCastViewModel vm)
        {
            ClearVerseSuppression();
            foreach (var transcriptSegment in vm.TranscriptSegments)
            {
                transcriptSegment.IsMultiSelected = false;
            }
        }
    }

    private void Search_Suppression(object? sender, RoutedEventArgs e)
    {
        // Auto-search suppression toggles only while no transcript segments are selected.
        if (DataContext is LiveCastViewModel vm
            && _selectedTranscriptSegmentIds.Count == 0)
        {
            vm.SuppressAutoSearch = !vm.SuppressAutoSearch;
        }
    }

    private void OnSuppressVerseMatchClicked(object? sender, RoutedEventArgs e)
    {
        if (sender is ToggleButton { DataContext: TranscriptSegment segment } &&
            DataContext is LiveCastViewModel vm)
        {
            // Turning suppression on clears the current verse match; turning it off reprocesses
            // the segment and writes a trace event whose task is not awaited.
            segment.SuppressVerseMatch = !segment.SuppressVerseMatch;
            if (segment.SuppressVerseMatch)
            {
                vm.VerseMatch = null;
            }
            else
            {
                vm.ReprocessTranscriptSegment(segment);
                _ = TelriRix.Desktop.Helpers.AppTrace.WriteEventAsync("verse_suppression", new { state = "removed", transcriptSegmentId = segment.Id });
            }

            e.Handled = true;
        }
    }

    private void OnHistoryVerseClicked(object? sender, RoutedEventArgs e)
    {
        // Acts only when the history is expanded and the click came from inside HistoryListBox; it
        // clears the list selection and collapses the history.
        if (sender is ListBox { DataContext: TelriRix.Desktop.ViewModels.LiveCastPageViewModel page } listBox &&
            page.LiveCast.IsHistoryExpanded &&
            IsInsideHistoryList(e.Source))
        {
            listBox.UnselectAll();
            page.LiveCast.IsHistoryExpanded = false;
            e.Handled = true;
        }
    }

    private bool IsInsideHistoryList(object? source)
    {
        if (source is not Avalonia.Visual visual)
        {
            return false;
        }

        // Walks up from the source: reaching InterimTranscriptText first returns false, reaching
        // HistoryListBox returns true, and running out of parents returns false.
        var current = visual;
        while (current is not null)
        {
            if (current == this.FindControl<ListBox>("HistoryListBox"))
            {
                return true;
            }

            if (current == this.FindControl<TextBlock>("InterimTranscriptText"))
            {
                return false;
            }

            current = current.GetVisualParent();
        }

        return false;
    }

    private void OnHistorySizerPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (DataContext is LiveCastViewModel vm)
        {
            // The press position is taken relative to the panel, and capturing the pointer on the
            // sizer keeps later move and release events routed to it when the pointer leaves it.
            vm.BeginResizeHistoryCommand.Execute(e.GetPosition(this));
            e.Pointer.Capture(sender as IInputElement);
            e.Handled = true;
        }
    }

    private void AttachViewModel(LiveCastViewModel viewModel)
    {
        // For the same view model, removing before adding leaves exactly one subscription even
        // when attach runs repeatedly.
        if (ReferenceEquals(_lastViewModel, viewModel))
        {
            viewModel.TranscriptSegments.CollectionChanged -= OnTranscriptSegmentsChanged;
            viewModel.TranscriptSegments.CollectionChanged += OnTranscriptSegmentsChanged;
            return;
        }

        // A different view model releases the old one without clearing the selection; this also
        // stops both timers.
        DetachViewModel(clearSelection: false);
        _lastViewModel = viewModel;
        viewModel.TranscriptSegments.CollectionChanged += OnTranscriptSegmentsChanged;
    }

    private void DetachViewModel(bool clearSelection = true)
    {
        _suppressionTimer.Stop();
        _clearActiveSearchTimer.Stop();

        if (_lastViewModel is not null)
        {
            _lastViewModel.TranscriptSegments.CollectionChanged -= OnTranscriptSegmentsChanged;
        }

        _lastViewModel = null;
        if (clearSelection)
        {
            ClearTranscriptSelection();
        }
    }

    private void OnTranscriptSegmentsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // With nothing selected, collection changes need no pruning.
        if (_selectedTranscriptSegmentIds.Count == 0)
        {
            return;
        }

        // Builds the Ids of selected segments still in the collection; a sender that is not
        // enumerable yields an empty set, which drops the entire selection.
        var validIds = sender is System.Collections.IEnumerable enumerable
            ? enumerable.OfType<TranscriptSegment>()
                .Where(segment => _selectedTranscriptSegmentIds.Contains(segment.Id))
               .Select(segment => segment.Id)
               .ToHashSet()
            : [];

        _selectedTranscriptSegmentIds.IntersectWith(validIds);
        if (_selectedTranscriptSegmentIds.Count == 0)
        {
            // Once nothing remains selected, the anchor is reset so the next Shift-click starts a
            // new range.
            _selectionAnchorIndex = null;
        }
    }

    private static int? TranscriptSegmentIndex(object? listBoxControl, object? source)
    {
        if (listBoxControl is not ListBox listBox)
        {
            return null;
        }

        var current = source as Avalonia.Visual;
        while (current is not null)
        {
            // IndexFromContainer returns a negative index for controls that are not item
            // containers, so the walk continues upward to the container holding the segment.
            if (current is Control container && current.DataContext is TranscriptSegment)
            {
                var index = listBox.IndexFromContainer(container);
                if (index >= 0)
                {
                    return index;
                }
            }

            current = current.GetVisualParent();
        }

        return null;
    }

    private static bool IsSameTranscriptVerseMatch(TranscriptVerseMatch? current, TranscriptVerseMatch historyMatch)
    {
        // Matches must agree on book, chapter, verse start and verse end, with translation
        // compared case-insensitively; a null current never matches.
        return current is not null &&
               current.BookNumber == historyMatch.BookNumber &&
               current.Chapter == historyMatch.Chapter &&
               current.VerseStart == historyMatch.VerseStart &&
               current.VerseEnd == historyMatch.VerseEnd &&
               string.Equals(current.Translation, historyMatch.Translation, StringComparison.OrdinalIgnoreCase);
    }

    private void ClearVerseSuppression()
    {
        if (DataContext is not LiveCastViewModel vm)
        {
            return;
        }

        foreach (var transcriptSegment in vm.TranscriptSegments)
        {
            transcriptSegment.SuppressVerseMatch = false;
        }

        vm.VerseMatch = null;
    }

    private void OnOpenProposedVerseClicked(object? sender, RoutedEventArgs e)
    {
        if (sender is Button { DataContext: TranscriptVerseMatch match } &&
            DataContext is LiveCastViewModel vm)
        {
            // The match is formatted as reference text for the lookup command, the Search tab is
            // selected, and the ProposedToggle is unchecked.
            vm.LookupVerseCommand.Execute(TelriRix.Desktop.ViewModels.VerseReferenceParser.FormatMatch(match));
            vm.Command.SelectedTabIndex = (int)TelriRix.Desktop.ViewModels.LiveCastTab.Search;
            e.Handled = true;
            this.FindControl<ToggleButton>("ProposedToggle")?.IsChecked = false;
        }
    }

    private void OnAddTranscriptSegmentToPlaylistClicked(object? sender, RoutedEventArgs e)
    {
        if (sender is Button { DataContext: TranscriptSegment segment } &&
            DataContext is LiveCastViewModel vm)
        {
            vm.Broadcast.AddAudioToStingerPlaylistCommand.Execute(segment);
            e.Handled = true;
        }
    }

    private void OnSaveTranscriptSegmentClicked(object? sender, RoutedEventArgs e)
    {
        if (sender is Button { DataContext: TranscriptSegment segment } &&
            DataContext is LiveCastViewModel vm)
        {
            vm.SaveTranscriptSegmentCommand.Execute(segment);
            e.Handled = true;
        }
    }

    private void OnDeleteTranscriptSegmentClicked(object? sender, RoutedEventArgs e)
    {
        if (sender is Button { DataContext: TranscriptSegment segment } &&
            DataContext is LiveCastViewModel vm)
        {
            // The clip file is deleted only when AudioClipStore recognizes the path as stored; any
            // exception from the delete is swallowed, so the segment is still removed.
            if (segment.AudioClipStoredPath is not null &&
                TelriRix.Application.Services.AudioClipStore.IsStoredPath(segment.AudioClipStoredPath))
            {
                try
                {
                    TelriRix.Application.Services.AudioClipStore.Delete(segment.AudioClipStoredPath);
                }
                catch
                {
                }
            }

            // Removing the segment raises CollectionChanged, which prunes its Id from the
            // selection while a view model is attached.
            vm.TranscriptSegments.Remove(segment);
            vm.LocalTranscriptionStatus = "Deleted transcript snippet.";
            e.Handled = true;
        }
    }
}
