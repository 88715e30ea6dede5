/*
 * Drives the theme editor's preview surface: touch pinch and pan, zoom and translation, and the
 * selection and hover outlines drawn over it. Opening the window records the draft baseline and
 * resets zoom and pan, then defers the layout-dependent work to a Render-priority dispatcher post.
 * While two or more touch points are tracked, two of them act as a pinch: their midpoint's
 * movement pans the preview and their distance ratio zooms it. Outlines are placed by mapping each
 * target's stage bounds into viewport coordinates with the same scale and offset used by the
 * transform, so they follow every zoom and pan.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using TelriRix.Desktop.Controls;
using TelriRix.Desktop.ViewModels;

namespace TelriRix.Desktop.Views;

public partial class ThemeEditorWindow : Window
{
    private void OnWindowOpened(object? sender, EventArgs e)
    {
        // Rebuilding before the snapshot makes the stored baseline the same re-formed JSON the
        // draft now holds.
        _settings.RebuildThemeDraftJson();
        _originalJson = _settings.ThemeDraftSettingsJson;
        _originalName = _settings.ThemeDraftName ?? string.Empty;
        // The rebuild above only re-forms the JSON; the draft matches its baseline, so it is not dirty.
        _settings.IsThemeDraftDirty = false;
        _settings.ThemeEditorZoomPercent = 100;
        _settings.IsThemeEditorPanMode = false;

        if (PreviewViewport is not null)
        {
            PreviewViewport.SizeChanged += OnPreviewViewportSizeChanged;
        }

        // Posted so it runs after this handler returns; if the viewport still has zero size,
        // ApplyZoomFromViewModel falls back to a fit scale of 1.0.
        Dispatcher.UIThread.Post(() =>
        {
            SetPreviewPanOffset(new Point(0, 0));
            ApplyZoomFromViewModel();
            EnsureSelectedThemeCardIsVisible();
        }, DispatcherPriority.Render);
    }

    private void HandleTouchPressed(Border viewport, PointerPressedEventArgs e)
    {
        // An indexed set, so a repeated press from the same pointer replaces its position instead
        // of adding a second entry.
        _activeTouchPoints[e.Pointer] = e.GetPosition(viewport);
        // Capture keeps move and release events coming to the viewport even when the finger leaves
        // it.
        e.Pointer.Capture(viewport);

        // A new second finger resets the midpoint and distance baselines, so the next move starts
        // from here instead of jumping.
        if (_activeTouchPoints.Count >= 2)
        {
            InitializeTouchManipulationState();
        }

        e.Handled = true;
    }

    private void HandleTouchMoved(Border viewport, PointerEventArgs e)
    {
        // Only pointers registered by HandleTouchPressed take part.
        if (!_activeTouchPoints.ContainsKey(e.Pointer))
        {
            return;
        }

        _activeTouchPoints[e.Pointer] = e.GetPosition(viewport);

        // With one finger the position is still tracked, but nothing pans or zooms.
        if (_activeTouchPoints.Count < 2)
        {
            e.Handled = true;
            return;
        }

        if (!_isTouchManipulating)
        {
            InitializeTouchManipulationState();
        }

        var currentCentroid = GetTouchCentroid();
        var currentDistance = GetTouchDistance();

        // Example: the midpoint moving from (100,100) to (110,95) adds (10,-5) to the pan offset.
        var panDelta = currentCentroid - _lastTouchCentroid;
        SetPreviewPanOffset(GetPreviewPanOffset() + panDelta);

        // Skips zoom when the two fingers coincide, which would make the ratio divide by zero or
        // explode.
        if (_lastTouchDistance > 0.001 && currentDistance > 0.001)
        {
            // Example: spread from 100 to 120 pixels at 100% requests 120%, anchored on the
            // current midpoint.
            var zoomFactor = currentDistance / _lastTouchDistance;
            ZoomPreviewAroundViewportPoint(
                _settings.ThemeEditorZoomPercent * zoomFactor,
                currentCentroid);
        }

        // Baselines advance every move, so each move applies only its own increment and ratios
        // compound across moves.
        _lastTouchCentroid = currentCentroid;
        _lastTouchDistance = currentDistance;
        e.Handled = true;
    }

    private void HandleTouchReleased(Border viewport, PointerEventArgs e)
    {
        _activeTouchPoints.Remove(e.Pointer);

        // Releases capture only if this viewport holds it, leaving other captures alone.
        if (ReferenceEquals(e.Pointer.Captured, viewport))
        {
            e.Pointer.Capture(null);
        }

        // When two or more points remain, the active pair may have changed, so baselines are
        // rebuilt to avoid a jump; with one left, the pinch ends and that finger does not pan.
        if (_activeTouchPoints.Count >= 2)
        {
            InitializeTouchManipulationState();
        }
        else
        {
            _isTouchManipulating = false;
        }

        e.Handled = true;
    }

    private void InitializeTouchManipulationState()
    {
        _isTouchManipulating = _activeTouchPoints.Count >= 2;
        if (!_isTouchManipulating)
        {
            return;
        }

        _lastTouchCentroid = GetTouchCentroid();
        _lastTouchDistance = GetTouchDistance();
    }

    private Point GetTouchCentroid()
    {
        // Only two points are used; a third finger does not affect the midpoint or distance.
        var points = _activeTouchPoints.Values.Take(2).ToArray();
        if (points.Length < 2)
        {
            // Callers in the manipulation path only reach here with two or more points, so this
            // zero point is a fallback.
            return default;
        }

        return new Point(
            (points[0].X + points[1].X) / 2.0,
            (points[0].Y + points[1].Y) / 2.0);
    }

    private double GetTouchDistance()
    {
        var points = _activeTouchPoints.Values.Take(2).ToArray();
        if (points.Length < 2)
        {
            return 0;
        }

        var dx = points[0].X - points[1].X;
        var dy = points[0].Y - points[1].Y;
        return Math.Sqrt((dx * dx) + (dy * dy));
    }

    private void ApplyZoomFromViewModel()
    {
        var viewportWidth = PreviewViewport?.Bounds.Width ?? 0;
        var viewportHeight = PreviewViewport?.Bounds.Height ?? 0;

        var fitScale = 1.0;
        if (viewportWidth > 0 && viewportHeight > 0)
        {
            // Example: an 800x600 viewport and a 1600x900 stage give min(0.5, 0.667) = 0.5 before
            // the padding factor.
            fitScale = Math.Min(viewportWidth / StageWidth, viewportHeight / StageHeight) * FitPaddingFactor;
        }

        // 100% means the fitted scale; the result is kept between 0.05 and 4 whatever the percent.
        var scaledTemplateScale = Math.Clamp(
            fitScale * (_settings.ThemeEditorZoomPercent / 100.0),
            0.05,
            4);

        // The scale transform is found by type inside the group; without a TransformGroup neither
        // scale nor translation is applied.
        if ((PreviewTransformRoot as Visual)?.RenderTransform is TransformGroup transformGroup)
        {
            var templateScale = transformGroup.Children.OfType<ScaleTransform>().FirstOrDefault();
            if (templateScale is not null)
            {
                templateScale.ScaleX = scaledTemplateScale;
                templateScale.ScaleY = scaledTemplateScale;
            }
        }

        // The translation depends on the scale just set, so it must follow it.
        ApplyPreviewTransformWithCurrentState();
        QueuePreviewAdornerUpdate();
    }

    private Point GetPreviewBaseOffset(double scale)
    {
        var viewportWidth = PreviewViewport?.Bounds.Width ?? 0;
        var viewportHeight = PreviewViewport?.Bounds.Height ?? 0;
        var scaledWidth = StageWidth * scale;
        var scaledHeight = StageHeight * scale;
        // Centres the scaled stage, then shifts it back by one further scaled size; example:
        // viewport 800 and scaled width 400 give (800-400)/2 - 400 = -200.
        return new Point(
            ((viewportWidth - scaledWidth) / 2) - scaledWidth,
            ((viewportHeight - scaledHeight) / 2) - scaledHeight);
    }

    private void ApplyPreviewTransformWithCurrentState()
    {
        if ((PreviewTransformRoot as Visual)?.RenderTransform is not TransformGroup transformGroup)
        {
            return;
        }

        var templateScale = transformGroup.Children.OfType<ScaleTransform>().FirstOrDefault();
        var templateTranslate = transformGroup.Children.OfType<TranslateTransform>().FirstOrDefault();
        if (templateScale is null || templateTranslate is null)
        {
            return;
        }

        // ScaleX stands for the whole scale, since ScaleX and ScaleY are always set together
        // above.
        var baseOffset = GetPreviewBaseOffset(templateScale.ScaleX);
        var finalOffset = baseOffset + _previewPanOffset;
        templateTranslate.X = finalOffset.X;
        templateTranslate.Y = finalOffset.Y;
        UpdatePreviewAdorners();
    }

    private void ClearPreviewHoverAdorner()
    {
        // Skips work when nothing is hovered and the hover outline is already hidden; a missing
        // outline control counts as visible and does not skip.
        if (_hoveredThemeEditorTarget is null && (PreviewHoverAdorner?.IsVisible ?? true) == false)
        {
            return;
        }

        _hoveredThemeEditorTarget = null;
        QueuePreviewAdornerUpdate();
    }

    /// <summary>
    /// Deferring to Render priority lets outline placement use the bounds from the latest layout.
    /// </summary>
    private void QueuePreviewAdornerUpdate() =>
        Dispatcher.UIThread.Post(UpdatePreviewAdorners, DispatcherPriority.Render);

    private void UpdatePreviewAdorners()
    {
        if (PreviewAdornerLayer is null ||
            PreviewSelectionAdorner is null ||
            PreviewHoverAdorner is null ||
            PreviewCanvas is null ||
            PreviewViewport is null)
        {
            return;
        }

        // Sizing the layer to the viewport makes its canvas coordinates match the viewport
        // coordinates computed below.
        PreviewAdornerLayer.Width = PreviewViewport.Bounds.Width;
        PreviewAdornerLayer.Height = PreviewViewport.Bounds.Height;

        if (!_settings.IsThemeEditorEditable)
        {
            PreviewSelectionAdorner.IsVisible = false;
            PreviewSelectionLabel.IsVisible = false;
            PreviewHoverAdorner.IsVisible = false;
            PreviewHoverLabel.IsVisible = false;
            return;
        }

        // The minimum sizes, 14 for selection and 18 for hover, keep outlines of tiny targets
        // visible.
        PositionPreviewAdorner(
            PreviewSelectionAdorner,
            PreviewSelectionLabel,
            PreviewSelectionLabelText,
            _settings.SelectedThemeEditorTarget,
            14);

        // An empty or whitespace hover target hides the hover outline and label.
        if (!string.IsNullOrWhiteSpace(_hoveredThemeEditorTarget))
        {
            PositionPreviewAdorner(
                PreviewHoverAdorner,
                PreviewHoverLabel,
                PreviewHoverLabelText,
                _hoveredThemeEditorTarget!,
                18);
        }
        else
        {
            PreviewHoverAdorner.IsVisible = false;
            PreviewHoverLabel.IsVisible = false;
        }
    }

    private void PositionPreviewAdorner(
        Grid adorner,
        Border labelContainer,
        TextBlock label,
        string target,
        double minViewportSize)
    {
        if (PreviewCanvas is null)
        {
            adorner.IsVisible = false;
            labelContainer.IsVisible = false;
            return;
        }

        // A target can report several rectangles; the outline covers their union.
        var stageBounds = GetUnionStageBounds(PreviewCanvas.GetEditorTargetBounds(target));
        if (stageBounds is null)
        {
            adorner.IsVisible = false;
            labelContainer.IsVisible = false;
            return;
        }

        var bounds = StageBoundsToViewportBounds(stageBounds.Value);
        // A target with no area at the current scale gets no outline.
        if (bounds.Width <= 0 || bounds.Height <= 0)
        {
            adorner.IsVisible = false;
            labelContainer.IsVisible = false;
            return;
        }

        var left = bounds.X;
        var top = bounds.Y;
        var width = Math.Max(bounds.Width, minViewportSize);
        var height = Math.Max(bounds.Height, minViewportSize);

        Canvas.SetLeft(adorner, left);
        Canvas.SetTop(adorner, top);
        adorner.Width = width;
        adorner.Height = height;
        label.Text = GetThemeEditorTargetLabel(target);
        adorner.IsVisible = true;

        Canvas.SetLeft(labelContainer, left);
        // The label sits 26 pixels above the outline's top edge, so near the top of the viewport
        // it can land above it.
        Canvas.SetTop(labelContainer, top - 26);
        labelContainer.IsVisible = true;
    }

    private static Rect? GetUnionStageBounds(IReadOnlyList<Rect> bounds)
    {
        Rect? result = null;

        // Rectangles without positive width and height are skipped; an empty or all-empty list
        // yields null.
        foreach (var rect in bounds.Where(rect => rect.Width > 0 && rect.Height > 0))
        {
            result = result is null ? rect : UnionRects(result.Value, rect);
        }

        return result;
    }

    private static Rect UnionRects(Rect a, Rect b)
    {
        var x = Math.Min(a.X, b.X);
        var y = Math.Min(a.Y, b.Y);
        var right = Math.Max(a.Right, b.Right);
        var bottom = Math.Max(a.Bottom, b.Bottom);
        // Width and height are floored at zero.
        return new Rect(x, y, Math.Max(0, right - x), Math.Max(0, bottom - y));
    }

    private Rect StageBoundsToViewportBounds(Rect stageBounds)
    {
        var scale = GetPreviewScale();
        var baseOffset = GetPreviewBaseOffset(scale);
        var offset = baseOffset + _previewPanOffset;
        // Stage point to viewport point is offset + (surface origin + stage coordinate) * scale,
        // the same offset the translate transform receives.
        return new Rect(
            offset.X + ((PreviewSurfaceOriginX + stageBounds.X) * scale),
            offset.Y + ((PreviewSurfaceOriginY + stageBounds.Y) * scale),
            stageBounds.Width * scale,
            stageBounds.Height * scale);
    }

    private static string GetThemeEditorTargetLabel(string target)
    {
        // Trimmed and compared case-insensitively; null becomes "Background", and any unmatched
        // name falls through to "Main background".
        var normalized = target?.Trim() ?? "Background";
        if (normalized.Equals("MainText", StringComparison.OrdinalIgnoreCase))
        {
            return "Main text area";
        }

        if (normalized.Equals("Reference", StringComparison.OrdinalIgnoreCase))
        {
            return "Reference text area";
        }

        return "Main background";
    }
}
