/*
 * Code-behind for a panel bound to a LiveCastViewModel that shows a 16:9 preview stage and a list
 * of approved items. It keeps the preview height tied to its width, and it listens to the view
 * model's property and collection changes so it can scroll the on-stage item into view and focus
 * the staged edit box. Pointer press, move and release on item borders become an in-process drag
 * that reorders items through MoveApprovedItemByViewModels. The drag state is set on press, used
 * on move and cleared by ResetDragCandidate. The pending quote handlers find sibling controls by
 * name inside the nearest ancestor Border.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Avalonia;
using TelriRix.Desktop.Models;
using TelriRix.Desktop.ViewModels;
using TelriRix.Domain.Entities;
using System;
using System.ComponentModel;
using System.Linq;

namespace TelriRix.Desktop.Controls;

public partial class OutputPanel : UserControl
{
    /// <summary>
    /// The format is in-process, so the dragged view model object itself is carried. The drop
    /// handlers can then compare it by reference with ReferenceEquals.
    /// </summary>
    private static readonly DataFormat<ApprovedItemViewModel> ApprovedItemDragFormat =
        DataFormat.CreateInProcessFormat<ApprovedItemViewModel>("application/x-telririx-approved-item");
    /// <summary>
    /// The pointer must travel at least this straight-line distance from the press before a drag
    /// starts. A move of (4,4) gives about 5.66 and does not start one, while (5,4) gives about 6.4
    /// and does.
    /// </summary>
    private const double DragStartThresholdPx = 6.0;
    private const double PreviewAspectRatio = 16.0 / 9.0;
    /// <summary>
    /// Kept so the handlers can be removed from the previous view model when the DataContext
    /// changes or the panel is detached.
    /// </summary>
    private LiveCastViewModel? _vm;
    private Border? _dragCandidateBorder;
    private ApprovedItemViewModel? _dragCandidateItem;
    /// <summary>
    /// The one border that currently carries the "dropTarget" class. SetDragTargetBorder keeps it
    /// to a single border at a time.
    /// </summary>
    private Border? _dragTargetBorder;
    private Point _dragStartPoint;
    private PointerPressedEventArgs? _dragPressEvent;
    /// <summary>
    /// Set once a drag begins, so further pointer moves during the awaited drag do not start a
    /// second one.
    /// </summary>
    private bool _dragInProgress;

    public OutputPanel()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
        AttachedToVisualTree += OnAttachedToVisualTree;
        DetachedFromVisualTree += OnDetachedFromVisualTree;
    }

    public Control GetNdiCaptureControl()
    {
        return PreviewStageCanvas;
    }

    /// <summary>
    /// The size handler is added on attach and removed on detach, so a detached panel leaves no
    /// handler on the viewport.
    /// </summary>
    private void OnAttachedToVisualTree(object? sender, VisualTreeAttachmentEventArgs e)
    {
        PreviewViewport.SizeChanged += OnPreviewViewportSizeChanged;
        UpdatePreviewViewportHeight();
    }

    private void OnDetachedFromVisualTree(object? sender, VisualTreeAttachmentEventArgs e)
    {
        PreviewViewport.SizeChanged -= OnPreviewViewportSizeChanged;
    }

    private void OnPreviewViewportSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        UpdatePreviewViewportHeight();
    }

    /// <summary>
    /// Height follows width at 16:9, so a width of 1280 gives 720. A width of zero or less, as
    /// before the first layout, changes nothing. An unset (NaN) height is always written; otherwise
    /// it is written only when it differs by more than 0.5.
    /// </summary>
    private void UpdatePreviewViewportHeight()
    {
        var availableWidth = PreviewViewport.Bounds.Width;
        if (availableWidth <= 0) return;

        var targetHeight = Math.Max(1.0, availableWidth / PreviewAspectRatio);
        if (!double.IsFinite(targetHeight)) return;

        // Avoid tiny hair-thin oscillations caused by layout feedback loops.
        if (double.IsNaN(PreviewViewport.Height) || Math.Abs(PreviewViewport.Height - targetHeight) > 0.5)
            PreviewViewport.Height = targetHeight;
    }

    /// <summary>
    /// The old view model's handlers are removed before the new ones are added, so events never
    /// fire twice. A DataContext that is not a LiveCastViewModel leaves _vm null with nothing
    /// subscribed.
    /// </summary>
    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        if (_vm is not null)
        {
            _vm.PropertyChanged -= OnVmPropertyChanged;
            _vm.OrderedApprovedItems.CollectionChanged -= OnApprovedItemsCollectionChanged;
        }

        _vm = DataContext as LiveCastViewModel;
        if (_vm is null) return;

        _vm.PropertyChanged += OnVmPropertyChanged;
        _vm.OrderedApprovedItems.CollectionChanged += OnApprovedItemsCollectionChanged;
        ScrollLiveItemIntoView();
    }

    private void OnApprovedItemsCollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        ScrollLiveItemIntoView();
    }

    private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A change to the staged reference, type or text can change which item is live.
        if (e.PropertyName is nameof(LiveCastViewModel.StagedReference)
                           or nameof(LiveCastViewModel.StagedType)
                           or nameof(LiveCastViewModel.StagedText))
        {
            ScrollLiveItemIntoView();
        }

        // The edit box takes the keyboard as soon as an edit begins (Ctrl+E).
        if (e.PropertyName == nameof(LiveCastViewModel.IsEditingStaged) && _vm?.IsEditingStaged == true)
            Dispatcher.UIThread.Post(() => StagedEditTextBox.Focus());
    }

    /// <summary>
    /// Posted at Background priority so it runs after pending layout. It then searches the whole
    /// visual subtree for the first Border whose item has IsOnStage set, and does nothing if there
    /// is none.
    /// </summary>
    private void ScrollLiveItemIntoView()
    {
        Dispatcher.UIThread.Post(() =>
        {
            var liveBorder = this.GetVisualDescendants()
                .OfType<Border>()
                .FirstOrDefault(b => b.DataContext is ApprovedItemViewModel { IsOnStage: true });

            if (liveBorder is null) return;
            liveBorder.BringIntoView();
        }, Avalonia.Threading.DispatcherPriority.Background);
    }

    private void OnApprovedItemDoubleTapped(object? sender, TappedEventArgs e)
    {
        if (sender is Border border && border.DataContext is ApprovedItemViewModel item)
        {
            var vm = DataContext as LiveCastViewModel;
            vm?.PresentApprovedItemCommand.Execute(item);
        }
    }

    private void OnStagedEditKeyDown(object? sender, KeyEventArgs e)
    {
        var vm = DataContext as LiveCastViewModel;
        if (vm is null) return;

        // Only plain Enter commits. With Ctrl or Meta held, Enter is not handled here and passes
        // on to the text box.
        if (e.Key == Key.Enter && (e.KeyModifiers & (KeyModifiers.Control | KeyModifiers.Meta)) == 0)
        {
            vm.CommitStagedEditCommand.Execute(null);
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Escape)
        {
            vm.CancelStagedEditCommand.Execute(null);
            e.Handled = true;
        }
    }

    /// <summary>
    /// A drag candidate is recorded only for a single left-button press that does not start on a
    /// Button, TextBox or ComboBox inside the item. Presses of a double-click are skipped, so a
    /// double tap still presents the item and does not start a drag.
    /// </summary>
    private void OnApprovedItemPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not Border border || border.DataContext is not ApprovedItemViewModel item)
            return;

        var point = e.GetCurrentPoint(this);
        if (!point.Properties.IsLeftButtonPressed)
            return;

        if (e.ClickCount > 1)
            return;

        if (IsInteractiveSource(e.Source, border))
            return;

        _dragCandidateBorder = border;
        _dragCandidateItem = item;
        _dragStartPoint = e.GetPosition(this);
        // Avalonia 12 starts a drag from the press that began it, so the press is kept until the
        // pointer has moved far enough.
        _dragPressEvent = e;
        _dragInProgress = false;
    }

    /// <summary>
    /// This is async void because it is an event handler. The finally block clears the drag state
    /// whether the drag ends in a drop or is cancelled.
    /// </summary>
    private async void OnApprovedItemPointerMoved(object? sender, PointerEventArgs e)
    {
        if (_dragInProgress || _dragCandidateBorder is null || _dragCandidateItem is null || _dragPressEvent is null)
            return;

        // Moves over any border other than the pressed one are ignored.
        if (sender is not Border border || !ReferenceEquals(border, _dragCandidateBorder))
            return;

        var current = e.GetCurrentPoint(this);
        if (!current.Properties.IsLeftButtonPressed)
            return;

        var p = current.Position;
        var dx = p.X - _dragStartPoint.X;
        var dy = p.Y - _dragStartPoint.Y;
        var distance = Math.Sqrt((dx * dx) + (dy * dy));
        if (distance < DragStartThresholdPx)
            return;

        _dragInProgress = true;
        // The "dragging" class lets styles mark the item being moved.
        _dragCandidateBorder.Classes.Set("dragging", true);

        var dataTransfer = new DataTransfer();
        dataTransfer.Add(DataTransferItem.Create(ApprovedItemDragFormat, _dragCandidateItem));

        try
        {
            await DragDrop.DoDragDropAsync(_dragPressEvent, dataTransfer, DragDropEffects.Move);
        }
        finally
        {
            ResetDragCandidate();
        }
    }

    /// <summary>
    /// A release before the threshold is reached clears the candidate, so a later move cannot start
    /// a stale drag.
    /// </summary>
    private void OnApprovedItemPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        ResetDragCandidate();
    }

    private void ResetDragCandidate()
    {
        if (_dragCandidateBorder is not null)
            _dragCandidateBorder.Classes.Set("dragging", false);

        _dragCandidateBorder = null;
        _dragCandidateItem = null;
        _dragPressEvent = null;
        _dragInProgress = false;
        SetDragTargetBorder(null);
    }

    /// <summary>
    /// Data without the item format, or an item dragged over itself, clears the highlight and
    /// reports DragDropEffects.None. Any other item highlights this border as a valid move target.
    /// </summary>
    private void OnApprovedItemDragOver(object? sender, DragEventArgs e)
    {
        if (sender is not Border border || border.DataContext is not ApprovedItemViewModel target)
            return;

        if (e.DataTransfer.TryGetValue(ApprovedItemDragFormat) is not ApprovedItemViewModel dragged ||
            ReferenceEquals(dragged, target))
        {
            SetDragTargetBorder(null);
            e.DragEffects = DragDropEffects.None;
            e.Handled = true;
            return;
        }

        SetDragTargetBorder(border);
        e.DragEffects = DragDropEffects.Move;
        e.Handled = true;
    }

    private void OnApprovedItemDragLeave(object? sender, DragEventArgs e)
    {
        // The highlight is cleared only when leaving the border that currently has it. A late
        // leave from an older border therefore cannot remove the highlight from a newer one.
        if (sender is Border border && ReferenceEquals(border, _dragTargetBorder))
            SetDragTargetBorder(null);
    }

    private void OnApprovedItemDrop(object? sender, DragEventArgs e)
    {
        if (sender is not Border border || border.DataContext is not ApprovedItemViewModel target)
            return;

        var vm = DataContext as LiveCastViewModel;
        if (vm is null)
            return;

        // A drop of an item onto itself, or of foreign data, does nothing and leaves the event
        // unhandled.
        if (e.DataTransfer.TryGetValue(ApprovedItemDragFormat) is not ApprovedItemViewModel dragged ||
            ReferenceEquals(dragged, target))
        {
            return;
        }

        vm.MoveApprovedItemByViewModels(dragged, target);
        SetDragTargetBorder(null);
        e.Handled = true;
    }

    /// <summary>
    /// The class is removed from the previous border unless it is the same border, so setting the
    /// same border again keeps it highlighted.
    /// </summary>
    private void SetDragTargetBorder(Border? border)
    {
        if (_dragTargetBorder is not null && !ReferenceEquals(_dragTargetBorder, border))
            _dragTargetBorder.Classes.Set("dropTarget", false);

        _dragTargetBorder = border;
        if (_dragTargetBorder is not null)
            _dragTargetBorder.Classes.Set("dropTarget", true);
    }

    /// <summary>
    /// Walks the Parent chain from the event source up to stopAt. It returns true as soon as it
    /// meets a Button, TextBox or ComboBox before reaching stopAt. If stopAt is not an ancestor,
    /// the walk continues to the root.
    /// </summary>
    private static bool IsInteractiveSource(object? source, Control stopAt)
    {
        if (source is not Control control)
            return false;

        var current = control;
        while (current is not null && !ReferenceEquals(current, stopAt))
        {
            if (current is Button || current is TextBox || current is ComboBox)
                return true;

            current = current.Parent as Control;
        }

        return false;
    }

    /// <summary>
    /// The quote comes from the button's CommandParameter, and the nearest ancestor Border is
    /// treated as that quote's container. If a named text box is not found, the quote's existing
    /// title or text is passed instead.
    /// </summary>
    private void OnPendingQuoteSaveClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not LiveCastViewModel vm)
            return;

        if (sender is not Button { CommandParameter: Quote quote } button)
            return;

        var border = button.GetVisualAncestors().OfType<Border>().FirstOrDefault();
        if (border is null)
            return;

        var titleBox = border.GetVisualDescendants()
            .OfType<TextBox>()
            .FirstOrDefault(tb => tb.Name == "PendingQuoteTitleBox");

        var textBox = border.GetVisualDescendants()
            .OfType<TextBox>()
            .FirstOrDefault(tb => tb.Name == "PendingQuoteTextBox");

        vm.SavePendingQuoteEdits(
            quote,
            titleBox?.Text ?? quote.Title,
            textBox?.Text ?? quote.Text);
    }

    /// <summary>
    /// The save-default button is enabled only when the trimmed title is not blank and differs,
    /// ignoring case, from the saved default. For example, "Quote " against a saved "quote" leaves
    /// it disabled.
    /// </summary>
    private void OnPendingQuoteTitleChanged(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not LiveCastViewModel vm)
            return;

        if (sender is not TextBox titleBox)
            return;

        var border = titleBox.GetVisualAncestors().OfType<Border>().FirstOrDefault();
        if (border is null)
            return;

        var btn = border.GetVisualDescendants()
            .OfType<Button>()
            .FirstOrDefault(b => b.Name == "PendingQuoteSaveDefaultTitleBtn");
        if (btn is null)
            return;

        var current = titleBox.Text?.Trim() ?? string.Empty;
        var saved = vm.Settings.QuoteDefaultTitle?.Trim() ?? string.Empty;
        btn.IsEnabled = !string.IsNullOrWhiteSpace(current)
                       && !string.Equals(current, saved, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// After saving, the button is disabled until the next title change re-evaluates it.
    /// </summary>
    private void OnPendingQuoteSaveDefaultTitleClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not LiveCastViewModel vm)
            return;

        if (sender is not Button btn)
            return;

        var border = btn.GetVisualAncestors().OfType<Border>().FirstOrDefault();
        if (border is null)
            return;

        var titleBox = border.GetVisualDescendants()
            .OfType<TextBox>()
            .FirstOrDefault(tb => tb.Name == "PendingQuoteTitleBox");

        var value = titleBox?.Text;
        if (string.IsNullOrWhiteSpace(value))
            return;

        vm.SaveQuoteTitleAsDefaultCommand.Execute(value);
        btn.IsEnabled = false;
    }

    /// <summary>
    /// This override releases the view model subscriptions and drops _vm. The viewport size handler
    /// is removed separately by the DetachedFromVisualTree event handler.
    /// </summary>
    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    {
        if (_vm is not null)
        {
            _vm.PropertyChanged -= OnVmPropertyChanged;
            _vm.OrderedApprovedItems.CollectionChanged -= OnApprovedItemsCollectionChanged;
            _vm = null;
        }

        base.OnDetachedFromVisualTree(e);
    }
}
