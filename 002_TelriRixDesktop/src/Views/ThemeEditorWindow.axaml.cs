/*
 * Edits a theme draft held by the settings view model, and pans and zooms a stage preview of it.
 * When the window opens, and again on each theme switch, it keeps a baseline of the draft's
 * settings JSON and name. Closing the window or switching themes compares the draft to that
 * baseline and asks about unsaved changes only when they differ. `_closingViaCommand` marks closes
 * that have already been decided, so `OnClosing` and the property-change handler do not prompt or
 * close twice. Theme cards are found in the visual tree by style class and by a
 * `StageThemePresetDto` in `Tag`. Preview zoom lives in the view model's percent; the user pan
 * lives in `_previewPanOffset`.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Interactivity;
using System.ComponentModel;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using TelriRix.Application.DTOs;
using Material.Icons.Avalonia;

namespace TelriRix.Desktop.Views;

public partial class ThemeEditorWindow : Window
{
    private const double StageWidth = 1920;
    private const double StageHeight = 1080;
    private const double PreviewSurfaceOriginX = 1920;
    private const double PreviewSurfaceOriginY = 1080;
    private const double FitPaddingFactor = 0.96;
    /// <summary>
    /// Zoom step in percentage points. Each zoom button press and each Ctrl/Meta wheel notch moves
    /// by exactly this much; a touchpad magnify gesture is scaled by it.
    /// </summary>
    private const double TouchPadMagnifyZoomStep = 10;
    private readonly ViewModels.SettingsViewModel _settings;
    /// <summary>
    /// Baseline for unsaved-change detection. It is captured in the constructor and replaced each
    /// time `TrySwitchThemeAsync` starts editing another preset.
    /// </summary>
    private string _originalJson;
    private string _originalName;
    /// <summary>
    /// Once set, `OnClosing` skips the unsaved-changes prompt and `OnSettingsPropertyChanged` stops
    /// calling `Close`. The code here only ever sets it to true.
    /// </summary>
    private bool _closingViaCommand;
    /// <summary>
    /// Viewport-relative point where a mouse pan began. It is null when no mouse pan is in
    /// progress, which the move handler checks.
    /// </summary>
    private Point? _panStartPointer;
    private Point _panStartOffset;
    /// <summary>
    /// User pan, added on top of the base offset from `GetPreviewBaseOffset` to give the preview's
    /// translation.
    /// </summary>
    private Point _previewPanOffset;
    private readonly Dictionary<Avalonia.Input.IPointer, Point> _activeTouchPoints = new();
    private bool _isTouchManipulating;
    private Point _lastTouchCentroid;
    private double _lastTouchDistance;

    /// <summary>
    /// `DataContext` is set before `InitializeComponent`, so bindings resolve against the settings
    /// on first load. The baseline is taken from the draft as it stands when the window is built.
    /// </summary>
    public ThemeEditorWindow(ViewModels.SettingsViewModel settings)
    {
        _settings = settings;
        _originalJson = settings.ThemeDraftSettingsJson;
        _originalName = settings.ThemeDraftName;
        DataContext = settings;
        InitializeComponent();
        AddEditorResources();
        // Both are removed again in OnClosed.
        _settings.ThemeDraftSaved += OnThemeDraftSaved;
        _settings.PropertyChanged += OnSettingsPropertyChanged;
        Opened += OnWindowOpened;
    }

    /// <summary>
    /// Sets the flag before `Close`, so `OnClosing` lets a just-saved draft close without asking
    /// again.
    /// </summary>
    private void OnThemeDraftSaved(object sender, EventArgs e)
    {
        _closingViaCommand = true;
        Close();
    }

    private void OnSettingsPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // Closes the window when the view model marks the editor closed. The flag check skips this
        // while a close already decided here is in progress.
        if (e.PropertyName == nameof(ViewModels.SettingsViewModel.IsThemeEditorOpen)
            && !_settings.IsThemeEditorOpen
            && !_closingViaCommand)
        {
            _closingViaCommand = true;
            Close();
        }

        if (e.PropertyName == nameof(ViewModels.SettingsViewModel.ThemeEditorLeftTabIndex)
            || e.PropertyName == nameof(ViewModels.SettingsViewModel.SelectedThemePreset))
        {
            // Posted at `Background` priority, so it runs after the current change and
            // higher-priority work such as layout. That gives a newly selected tab time to realize
            // its cards before the lookup.
            Dispatcher.UIThread.Post(EnsureSelectedThemeCardIsVisible, Avalonia.Threading.DispatcherPriority.Background);
        }

        // `StartsWith` covers every draft property, so any draft edit refreshes the adorners. A
        // null property name fails the `== true` test instead of throwing.
        if (e.PropertyName == nameof(ViewModels.SettingsViewModel.SelectedThemeEditorTarget)
            || e.PropertyName == nameof(ViewModels.SettingsViewModel.ThemeDraftCanvasState)
            || e.PropertyName == nameof(ViewModels.SettingsViewModel.IsThemeEditorEditable)
            || e.PropertyName?.StartsWith("ThemeDraft", StringComparison.Ordinal) == true)
        {
            QueuePreviewAdornerUpdate();
        }
    }

    /// <summary>
    /// `e.Cancel` is set before the first `await`, because the framework reads it when this async
    /// void method returns at that `await`. A save does not call `Close` here. Any dialog result
    /// other than "save" or "discard" leaves the window open.
    /// </summary>
    protected override async void OnClosing(WindowClosingEventArgs e)
    {
        if (_closingViaCommand)
        {
            base.OnClosing(e);
            return;
        }

        // The prompt appears only while the editor is still open in the view model. Otherwise the
        // close goes through without asking.
        if (HasUnsavedThemeDraftChanges() && _settings.IsThemeEditorOpen)
        {
            e.Cancel = true;
            var result = await ShowUnsavedChangesDialogAsync();
            if (result == "save")
            {
                await _settings.SaveThemeDraftCommand.ExecuteAsync(null);
            }
            else if (result == "discard")
            {
                // The flag is set before `Close`, so the re-entered `OnClosing` takes the early
                // path instead of prompting again.
                _closingViaCommand = true;
                _settings.CancelThemeEditCommand.Execute(null);
                Close();
            }
            return;
        }

        // With nothing unsaved, the edit is cancelled in the view model. The flag is set first, so
        // the resulting property change does not trigger a second `Close`.
        _closingViaCommand = true;
        _settings.CancelThemeEditCommand.Execute(null);
        base.OnClosing(e);
    }

    /// <summary>
    /// Detaches the handlers from the long-lived settings object, so it does not keep this closed
    /// window alive.
    /// </summary>
    protected override void OnClosed(EventArgs e)
    {
        if (PreviewViewport is not null)
        {
            PreviewViewport.SizeChanged -= OnPreviewViewportSizeChanged;
        }

        _settings.ThemeDraftSaved -= OnThemeDraftSaved;
        _settings.PropertyChanged -= OnSettingsPropertyChanged;
        base.OnClosed(e);
    }

    /// <summary>
    /// Returns the dialog's string. Callers act only on "save" and "discard"; anything else,
    /// including null, means stay.
    /// </summary>
    private async Task<string?> ShowUnsavedChangesDialogAsync()
    {
        var dialog = new UnsavedChangesDialog();
        return await dialog.ShowDialog(this);
    }

    /// <summary>
    /// Rebuilds the JSON first, so the comparison sees the latest edits. Names are compared after
    /// trimming, with null treated as empty, so "Dark " against "Dark" is no change. The method
    /// also writes the result into `IsThemeDraftDirty`.
    /// </summary>
    private bool HasUnsavedThemeDraftChanges()
    {
        _settings.RebuildThemeDraftJson();
        var changedSettings = _settings.ThemeDraftSettingsJson != _originalJson;
        var currentName = (_settings.ThemeDraftName ?? string.Empty).Trim();
        var originalName = (_originalName ?? string.Empty).Trim();
        var changedName = !string.Equals(currentName, originalName, StringComparison.Ordinal);
        var hasChanges = changedSettings || changedName;

        _settings.IsThemeDraftDirty = hasChanges;
        return hasChanges;
    }

    /// <summary>
    /// Syncs the tab control to the view model's tab index, then finds the card whose `Tag` id
    /// matches the selected preset. It returns quietly when that card is not in the visual tree.
    /// </summary>
    private void EnsureSelectedThemeCardIsVisible()
    {
        if (_settings.SelectedThemePreset is null)
        {
            return;
        }

        var tabs = ThemeTabs;
        if (tabs is not null && tabs.SelectedIndex != _settings.ThemeEditorLeftTabIndex)
        {
            tabs.SelectedIndex = _settings.ThemeEditorLeftTabIndex;
        }

        var selectedId = _settings.SelectedThemePreset.Id;
        var selectedCard = this.GetVisualDescendants()
            .OfType<Button>()
            .FirstOrDefault(button => button.Classes.Contains("theme-card-root") &&
                                      button.Tag is StageThemePresetDto dto &&
                                      dto.Id == selectedId);

        if (selectedCard is null)
        {
            return;
        }

        selectedCard.BringIntoView();
    }

    /// <summary>
    /// Acts only on the left button. A double click toggles maximized and normal; a single press
    /// starts a window move drag.
    /// </summary>
    private void OnTitleBarPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            return;
        }

        if (e.ClickCount >= 2)
        {
            WindowState = WindowState == WindowState.Maximized
                ? WindowState.Normal
                : WindowState.Maximized;
            e.Handled = true;
            return;
        }

        BeginMoveDrag(e);
        e.Handled = true;
    }

    /// <summary>
    /// A click outside any text box, including a text box's template parts found through the
    /// ancestor search, takes focus off a focused `TextBox`. Clicks inside a text box are left
    /// alone.
    /// </summary>
    private void OnRootPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (e.Source is not Visual sourceControl)
        {
            return;
        }

        var clickedTextBox = sourceControl.GetSelfAndVisualAncestors()
            .OfType<TextBox>()
            .Any();

        if (clickedTextBox)
        {
            return;
        }

        var focusedControl = TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement();
        if (focusedControl is TextBox)
        {
            TopLevel.GetTopLevel(this)?.FocusManager?.Focus(null);
        }
    }

    private void OnThemeCardPointerEntered(object? sender, PointerEventArgs e)
    {
        if (sender is not Button button)
        {
            return;
        }

        ApplyThemeCardHoverVisualState(button, isHovering: true);
    }

    private void OnThemeCardPointerExited(object? sender, PointerEventArgs e)
    {
        if (sender is not Button button)
        {
            return;
        }

        ApplyThemeCardHoverVisualState(button, isHovering: false);
    }

    /// <summary>
    /// Hover look is set in code on the card's surface and outline borders, found by style class. A
    /// part that is not found is skipped, and fresh brushes are created on each call.
    /// </summary>
    private static void ApplyThemeCardHoverVisualState(Button button, bool isHovering)
    {
        var surface = button.GetVisualDescendants()
            .OfType<Border>()
            .FirstOrDefault(border => border.Classes.Contains("theme-card-surface"));
        var outline = button.GetVisualDescendants()
            .OfType<Border>()
            .FirstOrDefault(border => border.Classes.Contains("theme-card-outline"));

        if (surface is not null)
        {
            surface.Background = new SolidColorBrush(Color.Parse(isHovering ? "#1f2d40" : "#151a23"));
        }

        if (outline is not null)
        {
            outline.BorderBrush = new SolidColorBrush(Color.Parse(isHovering ? "#7b93b5" : "#3a475d"));
            outline.BorderThickness = new Thickness(isHovering ? 2 : 1);
        }
    }

    /// <summary>
    /// The switch is started without awaiting, so the handler returns at once. `Handled` stops the
    /// click from routing further.
    /// </summary>
    private void OnThemeCardOpenClicked(object? sender, RoutedEventArgs e)
    {
        if (sender is not Control control || control.Tag is not StageThemePresetDto preset)
        {
            return;
        }

        e.Handled = true;
        _ = TrySwitchThemeAsync(preset);
    }

    private async void OnToggleThemeFavoriteClicked(object? sender, RoutedEventArgs e)
    {
        if (sender is not Control control || control.Tag is not StageThemePresetDto preset)
        {
            return;
        }

        e.Handled = true;
        await _settings.ToggleThemeFavoriteAsync(preset);
    }

    private void OnThemeCardMenuClicked(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button button)
        {
            return;
        }

        e.Handled = true;
        // The card menu is opened by code on a plain click, with the button as its placement
        // target.
        button.ContextMenu?.Open(button);
    }

    private void OnThemeCardMenuPointerEntered(object? sender, PointerEventArgs e)
    {
        if (sender is not Button button)
        {
            return;
        }

        ApplyThemeCardMenuVisualState(button, isHovering: true);
    }

    private void OnThemeCardMenuPointerExited(object? sender, PointerEventArgs e)
    {
        if (sender is not Button button)
        {
            return;
        }

        ApplyThemeCardMenuVisualState(button, isHovering: false);
    }

    private static void ApplyThemeCardMenuVisualState(Button button, bool isHovering)
    {
        var halo = button.GetVisualDescendants()
            .OfType<Border>()
            .FirstOrDefault(border => border.Classes.Contains("theme-card-menu-bg"));
        var icon = button.GetVisualDescendants()
            .OfType<MaterialIcon>()
            .FirstOrDefault(mi => mi.Classes.Contains("theme-card-menu-icon"));

        if (halo is not null)
        {
            halo.Background = new SolidColorBrush(Color.Parse(isHovering ? "#16233a" : "#0b1220"));
            halo.BorderBrush = new SolidColorBrush(Color.Parse(isHovering ? "#93a7c2" : "#64748b"));
        }

        if (icon is not null)
        {
            icon.Foreground = new SolidColorBrush(Color.Parse(isHovering ? "#ffffff" : "#e2e8f0"));
        }
    }

    private void OnAssignThemeToVerseClicked(object? sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem item || item.Tag is not StageThemePresetDto preset)
        {
            return;
        }

        _settings.AssignThemeToVerse(preset);
        e.Handled = true;
    }

    private void OnAssignThemeToQuoteClicked(object? sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem item || item.Tag is not StageThemePresetDto preset)
        {
            return;
        }

        _settings.AssignThemeToQuote(preset);
        e.Handled = true;
    }

    private void OnAssignThemeToLyricsClicked(object? sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem item || item.Tag is not StageThemePresetDto preset)
        {
            return;
        }

        _settings.AssignThemeToLyrics(preset);
        e.Handled = true;
    }

    private async void OnDuplicateThemeFromMenuClicked(object? sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem item || item.Tag is not StageThemePresetDto preset)
        {
            return;
        }

        e.Handled = true;
        await _settings.DuplicateThemeAsync(preset);
    }

    /// <summary>
    /// Built-in presets cannot be deleted. After the user confirms, `DeleteThemeAsync` and then
    /// `ConfirmDeleteThemeAsync` are awaited in that order.
    /// </summary>
    private async void OnDeleteThemeFromMenuClicked(object? sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem item || item.Tag is not StageThemePresetDto preset || preset.IsBuiltIn)
        {
            return;
        }

        e.Handled = true;
        var dialog = new DeleteThemeConfirmDialog(preset.Name);
        var confirmed = await dialog.ShowDialog(this);
        if (!confirmed)
        {
            return;
        }

        await _settings.DeleteThemeAsync(preset);
        await _settings.ConfirmDeleteThemeAsync();
    }

    /// <summary>
    /// Built-in presets only set a message. Reselecting the open preset does nothing when the
    /// draft's trimmed name and exact JSON match the stored preset. Unsaved changes are saved
    /// without closing (a failed save aborts), discarded, or the switch is abandoned for any other
    /// answer. Editing then begins and the baseline is reset.
    /// </summary>
    private async Task TrySwitchThemeAsync(StageThemePresetDto preset)
    {
        if (preset.IsBuiltIn)
        {
            _settings.ThemeEditorActionMessage = "Built-in themes are read-only. Duplicate the theme to edit a custom copy.";
            return;
        }

        _settings.ThemeEditorActionMessage = string.Empty;

        if (_settings.SelectedThemePreset?.Id == preset.Id && _settings.IsThemeEditorOpen)
        {
            var sameName = string.Equals((_settings.ThemeDraftName ?? string.Empty).Trim(), (preset.Name ?? string.Empty).Trim(), StringComparison.Ordinal);
            var sameSettings = string.Equals(_settings.ThemeDraftSettingsJson ?? string.Empty, preset.SettingsJson ?? string.Empty, StringComparison.Ordinal);
            if (sameName && sameSettings)
            {
                return;
            }
        }

        if (_settings.IsThemeEditorOpen && HasUnsavedThemeDraftChanges())
        {
            var result = await ShowUnsavedChangesDialogAsync();
            switch (result)
            {
                case "save":
                    var saved = await _settings.SaveThemeDraftWithoutClosingAsync();
                    if (!saved)
                    {
                        return;
                    }
                    break;
                case "discard":
                    _settings.CancelThemeEdit();
                    break;
                default:
                    return;
            }
        }

        _settings.BeginThemeEdit(preset);
        _settings.RebuildThemeDraftJson();
        _originalJson = _settings.ThemeDraftSettingsJson;
        _originalName = _settings.ThemeDraftName ?? string.Empty;
        // The rebuild above only re-forms the JSON; the draft matches its baseline, so it is not dirty.
        _settings.IsThemeDraftDirty = false;
    }

    /// <summary>
    /// Every pointer type selects the element under the pointer. Touch then returns, so the
    /// viewport's touch handlers own touch gestures. A mouse pan captures `PreviewViewport`, not
    /// the canvas, because the viewport's move handler pans only while its own border holds
    /// capture. The start point is measured in the viewport for the same reason.
    /// </summary>
    private void OnPreviewCanvasPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not Controls.StageCanvas canvas)
        {
            return;
        }

        var position = e.GetPosition(canvas);
        var target = canvas.ResolveEditorTarget(position);
        _settings.SelectedThemeEditorTarget = target;
        _hoveredThemeEditorTarget = target;
        QueuePreviewAdornerUpdate();

        if (e.Pointer.Type == PointerType.Touch)
        {
            return;
        }

        if (!_settings.IsThemeEditorPanMode)
        {
            return;
        }

        if (PreviewViewport is null)
        {
            return;
        }

        _panStartPointer = e.GetPosition(PreviewViewport);
        _panStartOffset = GetPreviewPanOffset();
        e.Pointer.Capture(PreviewViewport);
        e.Handled = true;
    }

    /// <summary>
    /// Last hover target. It is compared case-insensitively, so moving within one element does not
    /// queue another adorner update.
    /// </summary>
    private string? _hoveredThemeEditorTarget;

    private void OnPreviewCanvasPointerMoved(object? sender, PointerEventArgs e)
    {
        if (sender is not Controls.StageCanvas canvas)
        {
            return;
        }

        // In pan mode, or when the draft cannot be edited, no hover highlight is shown.
        if (_settings.IsThemeEditorPanMode || !_settings.IsThemeEditorEditable)
        {
            ClearPreviewHoverAdorner();
            return;
        }

        var target = canvas.ResolveEditorTarget(e.GetPosition(canvas));
        if (string.Equals(_hoveredThemeEditorTarget, target, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        _hoveredThemeEditorTarget = target;
        QueuePreviewAdornerUpdate();
    }

    private void OnPreviewCanvasPointerExited(object? sender, PointerEventArgs e)
    {
        ClearPreviewHoverAdorner();
    }

    /// <summary>
    /// Touch presses go to the touch handlers whether or not pan mode is on. A mouse press starts a
    /// pan only in pan mode.
    /// </summary>
    private void OnPreviewViewportPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not Border border)
        {
            return;
        }

        if (e.Pointer.Type == PointerType.Touch)
        {
            HandleTouchPressed(border, e);
            return;
        }

        if (!_settings.IsThemeEditorPanMode)
        {
            return;
        }

        _panStartPointer = e.GetPosition(border);
        _panStartOffset = GetPreviewPanOffset();
        e.Pointer.Capture(border);
        e.Handled = true;
    }

    private void OnPreviewViewportPointerMoved(object? sender, PointerEventArgs e)
    {
        if (sender is not Border border)
        {
            return;
        }

        if (e.Pointer.Type == PointerType.Touch)
        {
            HandleTouchMoved(border, e);
            return;
        }

        // The pan is measured from the start point, not from the last move, so small errors do not
        // add up. For example, a start offset of (10,0) and a total pointer move of (30,-5) give
        // an offset of (40,-5).
        if (!_settings.IsThemeEditorPanMode || _panStartPointer is null || e.Pointer.Captured != border)
        {
            return;
        }

        var current = e.GetPosition(border);
        var delta = current - _panStartPointer.Value;
        SetPreviewPanOffset(_panStartOffset + delta);
        e.Handled = true;
    }

    private void OnPreviewViewportPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (sender is not Border border)
        {
            return;
        }

        if (e.Pointer.Type == PointerType.Touch)
        {
            HandleTouchReleased(border, e);
            return;
        }

        // Capture is released only if this border holds it, but the pan start is always cleared,
        // which ends the drag.
        if (e.Pointer.Captured == border)
        {
            e.Pointer.Capture(null);
        }

        _panStartPointer = null;
    }

    private void OnPreviewViewportPointerWheelChanged(object? sender, PointerWheelEventArgs e)
    {
        // Ctrl or Meta with the wheel, the form touchpad pinches often arrive as, zooms around the
        // viewport centre. Only the sign of `Delta.Y` is used, so each event moves the zoom by
        // exactly one step.
        var isPlatformMagnify = e.KeyModifiers.HasFlag(KeyModifiers.Control) ||
                                e.KeyModifiers.HasFlag(KeyModifiers.Meta);
        if (isPlatformMagnify)
        {
            var zoomDelta = e.Delta.Y > 0 ? TouchPadMagnifyZoomStep : -TouchPadMagnifyZoomStep;
            ZoomPreviewFromViewportCenter(_settings.ThemeEditorZoomPercent + zoomDelta);
            e.Handled = true;
            return;
        }

        // Normal wheel/touchpad scrolling pans the preview canvas.
        // Many mice only emit vertical deltas, so keep that path available.
        var panDelta = new Point(e.Delta.X * 36, e.Delta.Y * 36);
        // One wheel unit pans 36 pixels. For example, `Delta.Y` of -1 moves the preview up by 36.
        SetPreviewPanOffset(GetPreviewPanOffset() + panDelta);
        e.Handled = true;
    }

    private void OnPreviewViewportTouchPadGestureMagnify(object? sender, PointerDeltaEventArgs e)
    {
        if (sender is not Border border)
        {
            return;
        }

        // The gesture delta is scaled by the zoom step and anchored at the pointer. For example, a
        // delta of 0.05 adds 0.5 percent. Deltas under 0.0001 are ignored.
        var magnifyDelta = e.Delta.Y;
        if (Math.Abs(magnifyDelta) < 0.0001)
        {
            return;
        }

        var zoomDelta = magnifyDelta * TouchPadMagnifyZoomStep;
        ZoomPreviewAroundViewportPoint(_settings.ThemeEditorZoomPercent + zoomDelta, e.GetPosition(border));
        e.Handled = true;
    }

    /// <summary>
    /// On viewport resize, the zoom is re-applied and the adorners are refreshed.
    /// </summary>
    private void OnPreviewViewportSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        ApplyZoomFromViewModel();
        QueuePreviewAdornerUpdate();
    }

    private void OnZoomInClicked(object? sender, RoutedEventArgs e)
    {
        ZoomPreviewFromViewportCenter(_settings.ThemeEditorZoomPercent + TouchPadMagnifyZoomStep);
    }

    private void OnZoomOutClicked(object? sender, RoutedEventArgs e)
    {
        ZoomPreviewFromViewportCenter(_settings.ThemeEditorZoomPercent - TouchPadMagnifyZoomStep);
    }

    private void OnZoomResetClicked(object? sender, RoutedEventArgs e)
    {
        // The percent is set before the pan and zoom are re-applied, so both read the reset value.
        _settings.ThemeEditorZoomPercent = 100;
        SetPreviewPanOffset(new Point(0, 0));
        ApplyZoomFromViewModel();
    }

    private Point GetPreviewPanOffset()
        => _previewPanOffset;

    private void SetPreviewPanOffset(Point offset)
    {
        _previewPanOffset = offset;
        ApplyPreviewTransformWithCurrentState();
        QueuePreviewAdornerUpdate();
    }

    /// <summary>
    /// Reads the scale from the first `ScaleTransform` in the render transform group, using
    /// `ScaleX` only. It falls back to 1 when there is no such transform.
    /// </summary>
    private double GetPreviewScale()
    {
        var group = PreviewTransformRoot?.RenderTransform as TransformGroup;
        var scale = group?.Children.OfType<ScaleTransform>().FirstOrDefault();
        return scale?.ScaleX ?? 1;
    }

    /// <summary>
    /// Zooms about the middle of the viewport; the buttons and the modifier wheel use this.
    /// </summary>
    private void ZoomPreviewFromViewportCenter(double nextZoomPercent)
    {
        if (PreviewViewport is null)
        {
            return;
        }

        var anchor = new Point(PreviewViewport.Bounds.Width / 2.0, PreviewViewport.Bounds.Height / 2.0);
        ZoomPreviewAroundViewportPoint(nextZoomPercent, anchor);
    }

    private void ZoomPreviewAroundViewportPoint(double nextZoomPercent, Point viewportAnchor)
    {
        if (PreviewViewport is null)
        {
            return;
        }

        // Zoom is kept between 25 and 300 percent. A request that clamps to the current value,
        // such as zooming in at 300, returns before anything changes.
        var clamped = Math.Clamp(nextZoomPercent, 25, 300);
        if (Math.Abs(clamped - _settings.ThemeEditorZoomPercent) < 0.001)
        {
            return;
        }

        // The old scale and translation are read before `ApplyZoomFromViewModel`, because the
        // anchor maths needs the pre-zoom state.
        var previousScale = GetPreviewScale();
        var previousPan = GetPreviewPanOffset();
        var previousBaseOffset = GetPreviewBaseOffset(previousScale);
        var previousComposite = previousBaseOffset + previousPan;

        _settings.ThemeEditorZoomPercent = clamped;
        ApplyZoomFromViewModel();

        var nextScale = GetPreviewScale();
        // This guards the division below. If the scale did not change, the pan is left as it is.
        if (previousScale <= 0 || Math.Abs(nextScale - previousScale) < 0.0001)
        {
            return;
        }

        // Finds the content point under the anchor, then a new translation that keeps it there.
        // For example, with anchor (400,300), old translation (100,50) and scale 0.5, the content
        // point is (600,500). At scale 0.6 the translation becomes (40,0), and the pan stored is
        // that minus the new base offset.
        var contentPoint = new Point(
            (viewportAnchor.X - previousComposite.X) / previousScale,
            (viewportAnchor.Y - previousComposite.Y) / previousScale);

        var nextComposite = new Point(
            viewportAnchor.X - (contentPoint.X * nextScale),
            viewportAnchor.Y - (contentPoint.Y * nextScale));

        var nextBaseOffset = GetPreviewBaseOffset(nextScale);
        SetPreviewPanOffset(nextComposite - nextBaseOffset);
    }
}
