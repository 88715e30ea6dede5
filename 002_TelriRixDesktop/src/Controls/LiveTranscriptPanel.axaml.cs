/*
 * Hosts the live transcript list and keeps it following new segments, but only while the view sits
 * within a tolerance of the bottom and the pointer is not over the scroller; otherwise the scroll
 * is skipped or deferred. It also keeps a multi-selection of segments by Id, so selected segments
 * survive being swapped for new instances. It animates a recording indicator from a timer. It
 * turns selection, click and double-tap gestures into commands on the LiveCastViewModel.
 * Subscriptions to the view model are made when DataContext changes, and scroller and top-level
 * handlers are attached when the template is applied; both are released on detach from the visual
 * tree.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using MaterialIconKind = Material.Icons.MaterialIconKind;
using Material.Icons.Avalonia;
using TelriRix.Desktop.ViewModels;
using TelriRix.Domain.Entities;

namespace TelriRix.Desktop.Controls;

public partial class LiveTranscriptPanel : UserControl
{
    /// <summary>
    /// Distance in pixels from the bottom that still counts as "at the bottom". With extent 1000
    /// and viewport 400 the threshold offset is 520, so any offset of 520 or more keeps auto-follow
    /// on.
    /// </summary>
    private const double BottomFollowTolerance = 80;

    /// <summary>
    /// Set by every scroll event when the view is further than the tolerance from the bottom; while
    /// true and not near the bottom, new segments do not scroll the list.
    /// </summary>
    private bool _userScrolledUp;
    private bool _isPointerOverTranscriptScroller;
    /// <summary>
    /// Records that a scroll-to-end was wanted while the pointer was over the scroller; it is
    /// carried out when the pointer leaves, or dropped once the user reaches the bottom.
    /// </summary>
    private bool _pendingAutoScrollToEnd;
    /// <summary>
    /// The view model whose events this panel subscribed to, kept so the same instance can be
    /// unsubscribed after DataContext has already changed.
    /// </summary>
    private LiveCastViewModel? _boundVm;
    private ScrollViewer? _transcriptScroller;
    private readonly DispatcherTimer _pulseTimer;
    /// <summary>
    /// Sine phase in radians, advanced on each timer tick and reset to zero whenever recording
    /// starts.
    /// </summary>
    private double _pulsePhase;
    /// <summary>
    /// Selected segment Ids, mirrored beside the ListBox selection; a replaced segment is a new
    /// object, and these Ids are how it gets reselected.
    /// </summary>
    private readonly HashSet<Guid> _selectedTranscriptSegmentIds = new();

    public LiveTranscriptPanel()
    {
        InitializeComponent();
        // The 80 ms interval sets the animation frame rate; the timer only runs while recording.
        _pulseTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(80)
        };
        _pulseTimer.Tick += OnPulseTick;
        DataContextChanged += OnPanelDataContextChanged;

        // Puts the buttons and the indicator into their idle state before any view model is bound.
        UpdateActionButtons();
        ApplyRecordingVisualState(false);
    }
    /// <summary>
    /// The top level whose PointerPressed is hooked, held so the handler is removed from that same
    /// instance.
    /// </summary>
    private TopLevel? _attachedTopLevel;

    /// <summary>
    /// Trims and lowercases the key, then maps it to a control; for the two on/off toggles it
    /// returns the "On" button when it is visible, otherwise the "Off" one. A blank or unknown key
    /// gives null.
    /// </summary>
    public Control? GetTourTarget(string key)
    {
        if (string.IsNullOrWhiteSpace(key)) return null;

        return key.Trim().ToLowerInvariant() switch
        {
            "start-listening" => this.FindControl<Button>("StartListeningButton"),
            "breathe" => this.FindControl<Button>("TranscriptBreatheButtonOn") is { IsVisible: true }
                ? this.FindControl<Button>("TranscriptBreatheButtonOn")
                : this.FindControl<Button>("TranscriptBreatheButtonOff"),
            "auto-search" => this.FindControl<Button>("TranscriptAutoSearchButtonOn") is { IsVisible: true }
                ? this.FindControl<Button>("TranscriptAutoSearchButtonOn")
                : this.FindControl<Button>("TranscriptAutoSearchButtonOff"),
            _ => null
        };
    }

    protected override void OnApplyTemplate(TemplateAppliedEventArgs e)
    {
        base.OnApplyTemplate(e);

        // Unsubscribe from the previous template's visual elements
        if (_transcriptScroller != null)
        {
            _transcriptScroller.ScrollChanged -= OnTranscriptScrollChanged;
            _transcriptScroller.PointerEntered -= OnTranscriptScrollerPointerEntered;
            _transcriptScroller.PointerExited -= OnTranscriptScrollerPointerExited;
        }

        // Handlers are removed from the old scroller above before being added here, so applying
        // the template again does not subscribe twice.
        var scroller = this.FindControl<ScrollViewer>("TranscriptScroller");
        if (scroller != null)
        {
            scroller.ScrollChanged += OnTranscriptScrollChanged;
            scroller.PointerEntered += OnTranscriptScrollerPointerEntered;
            scroller.PointerExited += OnTranscriptScrollerPointerExited;
        }
        _transcriptScroller = scroller;

        if (_attachedTopLevel != null)
        {
            _attachedTopLevel.PointerPressed -= OnTopLevelPointerPressed;
        }

        // May be null when the control is not yet in a window; then outside clicks do not clear
        // the selection.
        _attachedTopLevel = TopLevel.GetTopLevel(this);

        if (_attachedTopLevel != null)
        {
            _attachedTopLevel.PointerPressed += OnTopLevelPointerPressed;
        }
    }

    /// <summary>
    /// Releases every handler added in OnApplyTemplate, stops the pulse timer and drops the view
    /// model subscriptions.
    /// </summary>
    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    {
        base.OnDetachedFromVisualTree(e);
        if (_transcriptScroller != null)
        {
            _transcriptScroller.ScrollChanged -= OnTranscriptScrollChanged;
            _transcriptScroller.PointerEntered -= OnTranscriptScrollerPointerEntered;
            _transcriptScroller.PointerExited -= OnTranscriptScrollerPointerExited;
            _transcriptScroller = null;
        }
        if (_attachedTopLevel != null)
        {
            _attachedTopLevel.PointerPressed -= OnTopLevelPointerPressed;
        }

        _attachedTopLevel = null;
        _pulseTimer.Stop();
        DetachFromViewModel();
    }

    private void OnPanelDataContextChanged(object? sender, EventArgs e)
    {
        // Always unsubscribes from the previous view model first, so a panel never listens to two
        // view models at once.
        DetachFromViewModel();

        // A DataContext of any other type leaves the panel unbound and shows the idle indicator.
        _boundVm = DataContext as LiveCastViewModel;
        if (_boundVm == null)
        {
            ApplyRecordingVisualState(false);
            return;
        }

        _boundVm.TranscriptSegments.CollectionChanged += OnTranscriptChanged;
        _boundVm.PropertyChanged += OnViewModelPropertyChanged;
        ApplyRecordingVisualState(_boundVm.IsRecording);
    }

    private void DetachFromViewModel()
    {
        if (_boundVm == null)
        {
            return;
        }

        _boundVm.TranscriptSegments.CollectionChanged -= OnTranscriptChanged;
        _boundVm.PropertyChanged -= OnViewModelPropertyChanged;
        _boundVm = null;
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(LiveCastViewModel.IsRecording))
        {
            // The value is read when the event arrives and captured, so the posted update uses
            // that value even if _boundVm changes before it runs.
            var isRecording = _boundVm?.IsRecording ?? false;
            // Posted through the dispatcher so visual changes run on the UI thread whatever thread
            // raised the event.
            Dispatcher.UIThread.Post(() => ApplyRecordingVisualState(isRecording));
            return;
        }

        if (e.PropertyName is nameof(LiveCastViewModel.CanUseSemanticSearch)
            or nameof(LiveCastViewModel.CanUseQuoteRefinement)
            or nameof(LiveCastViewModel.IsQuoteRefinementInProgress))
        {
            // Background priority lets several of these property changes arrive before the buttons
            // are refreshed.
            Dispatcher.UIThread.Post(() => UpdateActionButtons(), DispatcherPriority.Background);
        }
    }

    private void ApplyRecordingVisualState(bool isRecording)
    {
        var pulseIcon = this.FindControl<MaterialIcon>("PulseIcon");
        var pulseGlowIcon = this.FindControl<MaterialIcon>("PulseGlowIcon");
        if (pulseIcon == null || pulseGlowIcon == null)
        {
            return;
        }

        // Centres the transform origin so the scale transforms grow the icons around their middle
        // rather than from a corner.
        pulseIcon.RenderTransformOrigin = new RelativePoint(0.5, 0.5, RelativeUnit.Relative);
        pulseGlowIcon.RenderTransformOrigin = new RelativePoint(0.5, 0.5, RelativeUnit.Relative);

        if (isRecording)
        {
            // Starting at phase 0 gives t = 0.5 on the first frame; the timer is started only if
            // it is not already running.
            _pulsePhase = 0;
            pulseIcon.Foreground = ActivePulseBrush;
            pulseGlowIcon.Foreground = ActivePulseBrush;
            if (!_pulseTimer.IsEnabled)
            {
                _pulseTimer.Start();
            }

            return;
        }

        // The idle state resets opacity and scale, so no half-pulsed frame remains after the timer
        // stops.
        _pulseTimer.Stop();
        pulseIcon.Foreground = IdlePulseBrush;
        pulseIcon.Opacity = 1;
        pulseIcon.RenderTransform = new ScaleTransform(1, 1);
        pulseGlowIcon.Opacity = 0;
        pulseGlowIcon.RenderTransform = new ScaleTransform(1, 1);
    }

    private void OnPulseTick(object? sender, EventArgs e)
    {
        var pulseIcon = this.FindControl<MaterialIcon>("PulseIcon");
        var pulseGlowIcon = this.FindControl<MaterialIcon>("PulseGlowIcon");
        if (pulseIcon == null || pulseGlowIcon == null)
        {
            return;
        }

        // 0.26 rad per 80 ms tick gives one full pulse in about 24 ticks, roughly 1.9 s; t runs
        // from 0 to 1.
        _pulsePhase += 0.26;
        var t = (Math.Sin(_pulsePhase) + 1) / 2;

        // With t from 0 to 1, the icon ranges over opacity 0.76–1.0 and scale 1.00–1.08, while the
        // glow ranges over opacity 0.16–0.50 and scale 1.18–1.38, staying larger than the icon.
        pulseIcon.Opacity = 0.76 + (t * 0.24);
        pulseIcon.RenderTransform = new ScaleTransform(1 + (t * 0.08), 1 + (t * 0.08));

        pulseGlowIcon.Opacity = 0.16 + (t * 0.34);
        pulseGlowIcon.RenderTransform = new ScaleTransform(1.18 + (t * 0.20), 1.18 + (t * 0.20));
    }

    private void OnTranscriptChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Runs first so a replaced segment is reselected before the selection visuals are
        // reapplied.
        RestoreTranscriptSelectionAfterReplacement(e);
        ApplyTranscriptSelectionVisuals();
        // Applied again at Background priority so that item containers created for this change
        // also get the selection visuals.
        Dispatcher.UIThread.Post(() => ApplyTranscriptSelectionVisuals(), DispatcherPriority.Background);
        UpdateActionButtons();

        // Remove actions never scroll; add, reset, move and replace may.
        if (e.Action is not (NotifyCollectionChangedAction.Add or NotifyCollectionChangedAction.Reset
            or NotifyCollectionChangedAction.Move or NotifyCollectionChangedAction.Replace))
        {
            return;
        }

        var scroller = _transcriptScroller ?? this.FindControl<ScrollViewer>("TranscriptScroller");
        if (scroller == null)
        {
            return;
        }

        // Measured before the new content is laid out, so it reflects where the user was reading.
        var wasNearBottom = IsNearBottom(scroller);
        if (_userScrolledUp && !wasNearBottom)
        {
            return;
        }

        // While the pointer is over the scroller the jump is deferred, not dropped;
        // OnTranscriptScrollerPointerExited performs it later.
        if (_isPointerOverTranscriptScroller)
        {
            _pendingAutoScrollToEnd = true;
            return;
        }

        // Posted at Background priority so ScrollToEnd runs after the dispatcher's pending layout
        // work, letting the extent include the new item.
        Dispatcher.UIThread.Post(() =>
        {
            scroller.ScrollToEnd();
        }, DispatcherPriority.Background);
    }

    private void OnTranscriptScrollChanged(object? sender, ScrollChangedEventArgs e)
    {
        if (sender is not ScrollViewer scroller)
        {
            return;
        }

        // Every scroll, including the programmatic ScrollToEnd, recomputes the flag; reaching the
        // bottom also cancels a deferred scroll.
        _userScrolledUp = !IsNearBottom(scroller);
        if (!_userScrolledUp)
        {
            _pendingAutoScrollToEnd = false;
        }
    }

    private void OnTranscriptScrollerPointerEntered(object? sender, PointerEventArgs e)
    {
        _isPointerOverTranscriptScroller = true;
    }

    private void OnTranscriptScrollerPointerExited(object? sender, PointerEventArgs e)
    {
        _isPointerOverTranscriptScroller = false;

        // A deferred scroll is skipped if the user has since scrolled up away from the bottom.
        if (_userScrolledUp || !_pendingAutoScrollToEnd)
        {
            return;
        }

        _pendingAutoScrollToEnd = false;
        if (sender is not ScrollViewer scroller)
        {
            return;
        }

        Dispatcher.UIThread.Post(() => scroller.ScrollToEnd(), DispatcherPriority.Background);
    }

    private static bool IsNearBottom(ScrollViewer scroller)
    {
        // When content is shorter than the viewport the limit is negative, so the result is always
        // true and the list keeps following.
        var maxOffset = scroller.Extent.Height - scroller.Viewport.Height - BottomFollowTolerance;
        return scroller.Offset.Y >= maxOffset;
    }

    private void OnTranscriptSearch(object? sender, RoutedEventArgs e)
    {
        // A null selection, or a DataContext that is not the view model, makes this a no-op.
        var text = GetSelectedText();
        if (text is null || DataContext is not LiveCastViewModel vm) return;
        vm.SearchQuery = text;
        vm.SearchCommand.Execute(null);
        ClearTranscriptSelection();
    }

    private void OnTranscriptCopy(object? sender, RoutedEventArgs e)
    {
        var text = GetSelectedText();
        if (text is null) return;
        // SetTextAsync is not awaited; the selection is cleared right away.
        TopLevel.GetTopLevel(this)?.Clipboard?.SetTextAsync(text);
        ClearTranscriptSelection();
    }

    private void OnTranscriptQuote(object? sender, RoutedEventArgs e)
    {
        var text = GetSelectedText();
        if (text is null || DataContext is not LiveCastViewModel vm) return;
        // Unlike search and copy, quoting leaves the selection in place.
        vm.CreateQuoteFromTextCommand.Execute(text);
    }

    private void OnToggleTranscriptBreathe(object? sender, RoutedEventArgs e)
    {
        if (DataContext is LiveCastViewModel vm)
            vm.ToggleTranscriptBreatheCommand.Execute(null);
    }

    private void OnTranscriptSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        UpdateActionButtons();
    }

    /// <summary>
    /// A plain press replaces the selection with this segment; with Ctrl or Meta held, the press
    /// toggles it in or out. The ListBox selection and the Id set are always changed together.
    /// </summary>
    private void OnTranscriptBubblePressed(object? sender, PointerPressedEventArgs e)
    {
        // Allow clicks on interactive verse-chip buttons to pass through without being swallowed
        if (e.Source is Avalonia.StyledElement src && IsInsideClass(src, "transcriptMatchStrip")) return;

        if (sender is not Control control ||
            control.DataContext is not TranscriptSegment segment)
            return;

        if (this.FindControl<ListBox>("TranscriptList") is not { SelectedItems: not null } listBox)
            return;

        var ctrlPressed = (e.KeyModifiers & (KeyModifiers.Control | KeyModifiers.Meta)) != 0;
        // Compared by Id rather than reference, because a replaced segment is a different instance
        // with the same Id.
        var alreadySelected = listBox.SelectedItems.OfType<TranscriptSegment>().Any(s => s.Id == segment.Id);

        if (ctrlPressed && alreadySelected)
        {
            listBox.SelectedItems.Remove(segment);
            _selectedTranscriptSegmentIds.Remove(segment.Id);
        }
        else
        {
            if (!ctrlPressed)
            {
                listBox.SelectedItems.Clear();
                _selectedTranscriptSegmentIds.Clear();
            }

            listBox.SelectedItems.Add(segment);
            _selectedTranscriptSegmentIds.Add(segment.Id);
        }

        UpdateActionButtons();
        ApplyTranscriptSelectionVisuals();
        // Marked handled so this press goes no further along the route once the selection has been
        // set here.
        e.Handled = true;
    }

    private void OnTranscriptBubbleDoubleTapped(object? sender, RoutedEventArgs e)
    {
        if (e.Source is Avalonia.StyledElement src && IsInsideClass(src, "transcriptMatchStrip")) return;

        if (sender is not Control control ||
            control.DataContext is not TranscriptSegment segment ||
            DataContext is not LiveCastViewModel vm)
            return;

        // A double-tap searches with the whole segment text, not with the current selection.
        vm.SearchQuery = segment.Text;
        vm.SearchCommand.Execute(null);
        e.Handled = true;
    }

    private void OnToggleTranscriptAutoSearch(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not LiveCastViewModel vm) return;
        vm.ToggleTranscriptAutoSearchCommand.Execute(null);
        e.Handled = true;
    }

    private void OnTranscriptMatchStripPressed(object? sender, PointerPressedEventArgs e)
    {
        // If the user clicked a chip button, let it handle the event normally.
        if (e.Source is Avalonia.StyledElement src && IsInsideClass(src, "transcriptMatchBtn")) return;
        // Presses on the strip background are swallowed so they do not reach the bubble's
        // selection handler; presses on chip buttons pass through.
        e.Handled = true;
    }

    private void OnTranscriptMatchExpandClick(object? sender, RoutedEventArgs e)
    {
        if (sender is not Control ctrl || ctrl.DataContext is not TranscriptVerseMatch match)
            return;

        // Walk up the visual tree to find the ListBoxItem this strip lives inside,
        // then resolve that item's DataContext (the TranscriptSegment).
        if (DataContext is not LiveCastViewModel vm) return;
        // The segment is found from the nearest ListBoxItem ancestor, since the button's own
        // DataContext is the match.
        var segment = ctrl.GetSelfAndVisualAncestors()
            .OfType<ListBoxItem>()
            .Select(item => item.DataContext as TranscriptSegment)
            .FirstOrDefault(s => s is not null);
        if (segment is null) return;

        var index = vm.TranscriptSegments.IndexOf(segment);
        // A segment no longer in the collection gives -1, and nothing changes.
        if (index < 0) return;

        // Every history entry equal to the clicked match flips IsExpanded; the records are
        // immutable, so a new list is built.
        var updatedHistory = segment.MatchHistory
            .Select(item => IsSameTranscriptVerseMatch(item, match) ? item with { IsExpanded = !item.IsExpanded } : item)
            .ToList();

        // Writing a new record at the same index raises a Replace change, which reselects it by Id
        // in OnTranscriptChanged.
        vm.TranscriptSegments[index] = segment with { MatchHistory = updatedHistory };
        e.Handled = true;
    }

    private void OnTranscriptMatchStripDoubleTapped(object? sender, RoutedEventArgs e)
    {
        // If the double-tap started on a chip button, let it handle it.
        if (e.Source is Avalonia.StyledElement src && IsInsideClass(src, "transcriptMatchBtn")) return;

        if (DataContext is not LiveCastViewModel vm) return;
        if (sender is not Control ctrl || ctrl.DataContext is not TranscriptVerseMatch match) return;

        vm.SendToStageCommand.Execute(match.Verse);
        e.Handled = true;
    }

    private static bool IsSameTranscriptVerseMatch(TranscriptVerseMatch left, TranscriptVerseMatch right)
    {
        // Scores count as equal within 0.0001, so float rounding does not split one match into
        // two.
        return IsSameVerseIdentity(left.Verse, right.Verse)
                && Math.Abs(left.Score - right.Score) < 0.0001f;
    }

    private static bool IsSameVerseIdentity(BibleVerse left, BibleVerse right)
    {
        // Book and version ids compare case-insensitively; chapter and verse must match exactly.
        return string.Equals(left.BookId, right.BookId, StringComparison.OrdinalIgnoreCase)
                && left.Chapter == right.Chapter
                && left.Verse == right.Verse
                && string.Equals(left.VersionId, right.VersionId, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A press anywhere outside the transcript list and its action bar clears the selection. A
    /// press on a source that is not a Control is ignored.
    /// </summary>
    private void OnTopLevelPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (e.Source is not Control source)
        {
            return;
        }

        var transcriptList = this.FindControl<ListBox>("TranscriptList");
        var transcriptActionBar = this.FindControl<Border>("TranscriptActionBar");
        if (transcriptList is null)
        {
            return;
        }

        var clickedInsideTranscript = IsDescendantOf(source, transcriptList);
        if (clickedInsideTranscript)
        {
            return;
        }

        // Presses on the action bar keep the selection, so its buttons still have text to act on.
        var clickedInsideActionBar = transcriptActionBar is not null && IsDescendantOf(source, transcriptActionBar);
        if (clickedInsideActionBar)
        {
            return;
        }

        ClearTranscriptSelection();
    }

    private void ClearTranscriptSelection()
    {
        // Clears both the visible selection and the remembered Ids, so nothing is restored later.
        this.FindControl<ListBox>("TranscriptList")?.SelectedItems?.Clear();
        _selectedTranscriptSegmentIds.Clear();
        ApplyTranscriptSelectionVisuals();
        UpdateActionButtons();
    }

    private void RestoreTranscriptSelectionAfterReplacement(NotifyCollectionChangedEventArgs e)
    {
        // Only Replace swaps instances, and there is nothing to restore when no Ids are
        // remembered.
        if (e.Action != NotifyCollectionChangedAction.Replace || _selectedTranscriptSegmentIds.Count == 0)
        {
            return;
        }

        RestoreTranscriptSelectionById();
        // Run once now and again at Background priority, after the list has handled the
        // replacement.
        Dispatcher.UIThread.Post(RestoreTranscriptSelectionById, DispatcherPriority.Background);
    }

    private void RestoreTranscriptSelectionById()
    {
        if (this.FindControl<ListBox>("TranscriptList") is not { SelectedItems: { } selectedItems }
            || DataContext is not LiveCastViewModel vm)
        {
            return;
        }

        // Selected instances no longer in the collection, such as replaced old records, are
        // dropped; the list is copied before removal so the selection is not changed while being
        // enumerated.
        foreach (var selected in selectedItems.OfType<TranscriptSegment>().Where(selected => !vm.TranscriptSegments.Contains(selected)).ToList())
        {
            selectedItems.Remove(selected);
        }

        // Current instances whose Id is remembered are added unless an item with that Id is
        // already selected, so no segment appears twice.
        foreach (var segment in vm.TranscriptSegments.Where(segment => _selectedTranscriptSegmentIds.Contains(segment.Id)))
        {
            if (!selectedItems.OfType<TranscriptSegment>().Any(s => s.Id == segment.Id))
            {
                selectedItems.Add(segment);
            }
        }

        ApplyTranscriptSelectionVisuals();
    }

    /// <summary>Moves a proposed verse to the verse before or after it (the button's Tag).</summary>
    private void OnPendingVerseStep(object? sender, RoutedEventArgs e)
    {
        // The Tag string is parsed as an int and passed with the verse as a tuple, e.g. Tag "1"
        // sends (verse, 1); a Tag that is not an integer string makes int.Parse throw a
        // FormatException.
        if (DataContext is LiveCastViewModel vm && sender is Button { DataContext: PendingVerseItem item, Tag: string step })
            vm.NavigatePendingVerseCommand.Execute((item.Verse, int.Parse(step)));
    }
}
