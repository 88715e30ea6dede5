/*
 * Draws a stage from the StageCanvasState styled property: each State change runs UpdateAll, which
 * redraws the base and theme background layers, the overlay and the padding, then either starts a
 * content transition or applies the content directly and picks between a trail transition and
 * strip animations. Background images come from a one-entry cache per layer or from an
 * asynchronous HTTP or file load, and a per-layer version counter lets only the newest load change
 * the image. The last drawn state is kept both to detect what changed and to reload images after a
 * re-attach. Editor selection outlines are drawn over the selected containers in one coalesced
 * dispatcher post, and detaching releases image sources, cached bitmaps and animations.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using TelriRix.Desktop.Models;
using Avalonia.Threading;
using AvaloniaControl = Avalonia.Controls.Control;
using HttpClient = System.Net.Http.HttpClient;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace TelriRix.Desktop.Controls;

/// <summary>
/// Renders a broadcast-style stage: background + animated text blocks.
/// </summary>
public partial class StageCanvas : UserControl
{
    /// <summary>
    /// One-entry cache per layer: a path and the bitmap loaded from it, matched case-insensitively
    /// by TryApplyCachedBackgroundImage, LoadBitmap and LoadBitmapAsync, and cleared together by
    /// DisposeBitmap.
    /// </summary>
    private string? _loadedBaseImagePath;
    private Bitmap? _loadedBaseBitmap;
    private string? _loadedThemeImagePath;
    private Bitmap? _loadedThemeBitmap;
    /// <summary>
    /// Per-layer load generations: UpdateBackgroundLayer bumps the counter on every call and
    /// StartBackgroundImageLoad bumps it again. A finished load only touches the image if the
    /// counter still equals the value it captured.
    /// </summary>
    private int _baseImageLoadVersion;
    private int _themeImageLoadVersion;

    private CancellationTokenSource? _contentTransitionCts;
    private CancellationTokenSource? _trailTransitionCts;
    private CancellationTokenSource? _mainStripInCts;
    private CancellationTokenSource? _referenceStripInCts;
    private CancellationTokenSource? _mainStripLoopDelayCts;
    private CancellationTokenSource? _referenceStripLoopDelayCts;
    private DispatcherTimer? _mainStripLoopTimer;
    private DispatcherTimer? _referenceStripLoopTimer;
    private DispatcherTimer? _trailLineLoopTimer;
    private Border? _mainStripLoopTarget;
    private Border? _referenceStripLoopTarget;
    private double _mainStripLoopPhase;
    private double _referenceStripLoopPhase;
    private double _trailLineLoopPhase;
    private TransformGroup? _trailCurrentLoopTransform;
    private ScaleTransform? _trailCurrentLoopScale;
    private TranslateTransform? _trailCurrentLoopTranslate;
    private DropShadowDirectionEffect? _trailCurrentLoopGlow;
    /// <summary>
    /// Starts as Empty, so the first UpdateAll compares the incoming state against the empty state.
    /// </summary>
    private TelriRix.Desktop.Models.StageCanvasState _lastRenderedState = TelriRix.Desktop.Models.StageCanvasState.Empty;
    private string _mainStripLoopPreset = "none";
    private string _referenceStripLoopPreset = "none";
    private int _mainStripLoopDurationPct = 100;
    private int _mainStripLoopIntensityPct = 100;
    private int _referenceStripLoopDurationPct = 100;
    private int _referenceStripLoopIntensityPct = 100;
    private BlurEffect _trailPreviousBlurEffect = new() { Radius = 6.8 };
    private BlurEffect _trailNextBlurEffect = new() { Radius = 6.8 };
    private bool _hasActiveAnimations;
    private string _lastMainTextFitSignature = string.Empty;
    private bool _isApplyingMainTextAutoFit;
    /// <summary>
    /// Set while a selection update is posted and not yet run, so repeated triggers collapse into
    /// one update.
    /// </summary>
    private bool _editorSelectionUpdateQueued;
    private const double MainTextAutoFitFloor = 6.0;
    /// <summary>
    /// Pixels added on every side of a selected container's rectangle when its outline is placed.
    /// </summary>
    private const double EditorSelectionOutset = 8.0;
    private const double TrailCurrentFontFloor = 10.0;
    private const double TrailTargetWidthFillRatio = 0.72;
    private const double TrailMaxUpscaleFactor = 1.65;
    private const double TrailAdjacentVisualScale = 0.76;

    /// <summary>
    /// Setting this runs UpdateAll through OnPropertyChanged.
    /// </summary>
    public StageCanvasState State
    {
        get => GetValue(StateProperty);
        set => SetValue(StateProperty, value);
    }

    public bool HasActiveAnimations => _hasActiveAnimations;

    /// <summary>
    /// Changing this or EditorSelectedTarget only queues a selection outline update; nothing else
    /// is redrawn.
    /// </summary>
    public bool IsThemeEditorInteractive
    {
        get => GetValue(IsThemeEditorInteractiveProperty);
        set => SetValue(IsThemeEditorInteractiveProperty, value);
    }

    public string EditorSelectedTarget
    {
        get => GetValue(EditorSelectedTargetProperty);
        set => SetValue(EditorSelectedTargetProperty, value);
    }

    public Stretch BackgroundImageStretch
    {
        get => GetValue(BackgroundImageStretchProperty);
        set => SetValue(BackgroundImageStretchProperty, value);
    }

    public StageCanvas()
    {
        InitializeComponent();
        DetachedFromVisualTree += OnDetachedFromVisualTree;
        AttachedToVisualTree += OnAttachedToVisualTree;
        SizeChanged += OnCanvasSizeChanged;
    }

    /// <summary>
    /// A State change returns right after UpdateAll, which queues the selection outline update at
    /// its own end.
    /// </summary>
    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);

        if (change.Property == StateProperty)
        {
            UpdateAll();
            return;
        }

        if (change.Property == IsThemeEditorInteractiveProperty || change.Property == EditorSelectedTargetProperty)
        {
            QueueEditorSelectionVisualUpdate();
        }
    }

    /// <summary>
    /// Takes back what a detach released: the size handler (removed first, as the constructor
    /// already added it for the first attach) and a background image whose source the detach
    /// cleared, reloaded for the state last drawn.
    /// </summary>
    private void OnAttachedToVisualTree(object? sender, VisualTreeAttachmentEventArgs e)
    {
        SizeChanged -= OnCanvasSizeChanged;
        SizeChanged += OnCanvasSizeChanged;
        if ((PART_BaseBgImage.IsVisible && PART_BaseBgImage.Source is null)
            || (PART_ThemeBgImage.IsVisible && PART_ThemeBgImage.Source is null))
        {
            UpdateBackground(_lastRenderedState);
        }
    }

    /// <summary>
    /// The image sources are cleared before the bitmaps are disposed, so no Image keeps showing a
    /// disposed bitmap. DisposeBitmap also clears the cached path, so the next load for the same
    /// path reads the file again instead of hitting an emptied cache.
    /// </summary>
    private void OnDetachedFromVisualTree(object? sender, VisualTreeAttachmentEventArgs e)
    {
        SizeChanged -= OnCanvasSizeChanged;
        PART_BaseBgImage.Source = null;
        PART_ThemeBgImage.Source = null;
        DisposeBitmap(ref _loadedBaseBitmap, ref _loadedBaseImagePath);
        DisposeBitmap(ref _loadedThemeBitmap, ref _loadedThemeImagePath);
        StopAllAnimations();
    }

    /// <summary>
    /// Background, overlay and padding are redrawn on every call. Content animates only when the
    /// content or its animation settings changed and either trail mode is on or the normalized
    /// transition preset is not "none". For example, changed content with a "none" preset outside
    /// trail mode is applied at once, and ApplyStripAnimations gets true as its second argument
    /// because contentChanged is true.
    /// </summary>
    private void UpdateAll()
    {
        var state = State ?? StageCanvasState.Empty;
        var previousState = _lastRenderedState;
        var contentChanged = IsContentChanged(previousState, state);
        var contentAnimationSettingsChanged = IsContentAnimationSettingsChanged(previousState, state);
        var stripAnimationSettingsChanged = IsStripAnimationSettingsChanged(previousState, state);
        var contentPreset = NormalizePreset(state.ContentTransition, "crossfade");
        var trailMode = IsTrailMode(state);
        var shouldAnimateContent = (contentChanged || contentAnimationSettingsChanged) &&
                                   (trailMode || !string.Equals(contentPreset, "none", StringComparison.OrdinalIgnoreCase));

        UpdateBackground(state);
        UpdateOverlay(state);
        UpdatePadding(state);

        if (shouldAnimateContent)
        {
            StartContentTransition(state, contentPreset, trailMode);
        }
        else
        {
            // Direct path: opacity and transform are reset so a transition that was under way does
            // not leave the content stack faded or shifted.
            PART_ContentStack.Opacity = 1;
            PART_ContentStack.RenderTransform = null;
            ApplyContentState(state);

            if (trailMode && contentChanged)
            {
                // In trail mode with new content, the trail transition replaces the strip
                // animations. Otherwise the strips are applied, with true passed when the content
                // or the strip settings changed.
                StartTrailTransition(previousState, state);
            }
            else
            {
                ApplyStripAnimations(state, contentChanged || stripAnimationSettingsChanged);
            }
        }

        // Recorded only after drawing, so the next call diffs against what is on screen and a
        // re-attach reloads images for this state.
        _lastRenderedState = state;
        QueueEditorSelectionVisualUpdate();
    }

    /// <summary>
    /// Point is in this control's coordinates. The main text is checked first, then the three
    /// reference containers as one group; a point outside all of them, or over hidden ones,
    /// resolves to "Background".
    /// </summary>
    public string ResolveEditorTarget(Point point)
    {
        if (HitTestContainer(PART_MainContainer, point))
        {
            return "MainText";
        }

        if (HitTestContainer(PART_RefAboveContainer, point) ||
            HitTestContainer(PART_RefBelowContainer, point) ||
            HitTestContainer(PART_VersionContainer, point))
        {
            return "Reference";
        }

        return "Background";
    }

    /// <summary>
    /// A null target counts as "Background", which returns the whole canvas. "Reference" returns up
    /// to three rectangles, one per container that is visible, has a size and can be mapped to the
    /// canvas. Unknown names return an empty list.
    /// </summary>
    public IReadOnlyList<Rect> GetEditorTargetBounds(string target)
    {
        var normalized = (target ?? "Background").Trim();
        if (normalized.Equals("Background", StringComparison.OrdinalIgnoreCase))
        {
            return new[] { new Rect(0, 0, Bounds.Width, Bounds.Height) };
        }

        if (normalized.Equals("MainText", StringComparison.OrdinalIgnoreCase))
        {
            return GetContainerBounds(PART_MainContainer);
        }

        if (normalized.Equals("Reference", StringComparison.OrdinalIgnoreCase))
        {
            return GetContainerBounds(PART_RefAboveContainer)
                .Concat(GetContainerBounds(PART_RefBelowContainer))
                .Concat(GetContainerBounds(PART_VersionContainer))
                .ToArray();
        }

        return Array.Empty<Rect>();
    }

    /// <summary>
    /// GetContainerBounds returns zero or one rectangle, so the first entry is the only one to
    /// test.
    /// </summary>
    private bool HitTestContainer(AvaloniaControl container, Point point)
    {
        var bounds = GetContainerBounds(container);
        return bounds.Count > 0 && bounds[0].Contains(point);
    }

    /// <summary>
    /// Returns an empty list when the container is hidden, has no width or height, or
    /// TranslatePoint cannot map it to this control; otherwise one rectangle in canvas coordinates.
    /// </summary>
    private IReadOnlyList<Rect> GetContainerBounds(AvaloniaControl container)
    {
        if (!container.IsVisible || container.Bounds.Width <= 0 || container.Bounds.Height <= 0)
        {
            return Array.Empty<Rect>();
        }

        var translated = container.TranslatePoint(new Point(0, 0), this);
        if (translated is null)
        {
            return Array.Empty<Rect>();
        }

        return new[] { new Rect(translated.Value, container.Bounds.Size) };
    }

    /// <summary>
    /// All outlines are hidden first, so switching the selection or leaving editor mode clears
    /// stale ones. A non-interactive editor and a "Background" selection show no outline;
    /// "Reference" can show up to three.
    /// </summary>
    private void UpdateEditorSelectionVisuals()
    {
        HideEditorSelectionVisuals();

        var interactive = IsThemeEditorInteractive;
        var selected = (EditorSelectedTarget ?? "Background").Trim();
        var backgroundSelected = selected.Equals("Background", StringComparison.OrdinalIgnoreCase);
        var mainSelected = selected.Equals("MainText", StringComparison.OrdinalIgnoreCase);
        var referenceSelected = selected.Equals("Reference", StringComparison.OrdinalIgnoreCase);

        if (!interactive)
        {
            return;
        }

        if (backgroundSelected)
        {
            return;
        }

        if (mainSelected)
        {
            PositionEditorSelectionOverlay(PART_EditorMainSelection, PART_MainContainer);
            return;
        }

        if (referenceSelected)
        {
            PositionEditorSelectionOverlay(PART_EditorReferenceAboveSelection, PART_RefAboveContainer);
            PositionEditorSelectionOverlay(PART_EditorReferenceBelowSelection, PART_RefBelowContainer);
            PositionEditorSelectionOverlay(PART_EditorVersionSelection, PART_VersionContainer);
        }
    }

    /// <summary>
    /// The flag is cleared before the update runs, so a trigger that arrives during or after the
    /// update posts a fresh one instead of being dropped.
    /// </summary>
    private void QueueEditorSelectionVisualUpdate()
    {
        if (_editorSelectionUpdateQueued)
        {
            return;
        }

        _editorSelectionUpdateQueued = true;
        Dispatcher.UIThread.Post(() =>
        {
            _editorSelectionUpdateQueued = false;
            UpdateEditorSelectionVisuals();
        }, DispatcherPriority.Render);
    }

    private void HideEditorSelectionVisuals()
    {
        PART_EditorMainSelection.IsVisible = false;
        PART_EditorReferenceAboveSelection.IsVisible = false;
        PART_EditorReferenceBelowSelection.IsVisible = false;
        PART_EditorVersionSelection.IsVisible = false;
    }

    /// <summary>
    /// A target that is hidden, has no size or cannot be mapped leaves its outline hidden, since
    /// HideEditorSelectionVisuals ran first.
    /// </summary>
    private void PositionEditorSelectionOverlay(AvaloniaControl overlay, AvaloniaControl target)
    {
        if (!target.IsVisible || target.Bounds.Width <= 0 || target.Bounds.Height <= 0)
        {
            return;
        }

        var translated = target.TranslatePoint(new Point(0, 0), this);
        if (translated is null)
        {
            return;
        }

        PositionEditorSelectionOverlay(overlay, new Rect(translated.Value, target.Bounds.Size));
    }

    /// <summary>
    /// Example: a 100×40 container at (20, 30) gets an outline at (12, 22) sized 116×56.
    /// </summary>
    private void PositionEditorSelectionOverlay(AvaloniaControl overlay, Rect bounds)
    {
        if (bounds.Width <= 0 || bounds.Height <= 0)
        {
            return;
        }

        var left = bounds.X - EditorSelectionOutset;
        var top = bounds.Y - EditorSelectionOutset;
        var width = bounds.Width + EditorSelectionOutset * 2;
        var height = bounds.Height + EditorSelectionOutset * 2;
        if (width <= 0 || height <= 0)
        {
            return;
        }

        Canvas.SetLeft(overlay, left);
        Canvas.SetTop(overlay, top);
        overlay.Width = width;
        overlay.Height = height;
        overlay.IsVisible = true;
    }

    /// <summary>
    /// The main text is updated in both modes. Trail mode cancels any running trail transition and
    /// hides the reference and version containers. The other mode stops the trail line loop and
    /// schedules the main text auto-fit after the reference and version text are set.
    /// </summary>
    private void ApplyContentState(StageCanvasState state)
    {
        var trailMode = IsTrailMode(state);

        PART_TrailContainer.IsVisible = trailMode;

        UpdateMainText(state);

        if (trailMode)
        {
            CancelAnimation(ref _trailTransitionCts);
            UpdateTrailText(state);
            ConfigureTrailLineLoop(state);
            PART_RefAboveContainer.IsVisible = false;
            PART_RefBelowContainer.IsVisible = false;
            PART_VersionContainer.IsVisible = false;
        }
        else
        {
            StopTrailLineLoop(true);
            UpdateReferenceText(state);
            UpdateVersionText(state);
            ScheduleMainTextAutoFit(state);
        }
    }

    /// <summary>
    /// Base layer first, then theme layer; each call bumps only its own load counter.
    /// </summary>
    private void UpdateBackground(StageCanvasState state)
    {
        UpdateBackgroundLayer(
            state.BaseBackgroundMode,
            state.BaseBackgroundPrimaryHex,
            state.BaseBackgroundSecondaryHex,
            state.BaseBackgroundGradientType,
            state.BaseBackgroundGradientDirection,
            state.BaseBackgroundImageUrl,
            state.BaseBackgroundImageBlur,
            PART_BaseBgRect,
            PART_BaseBgImage,
            isBaseLayer: true);

        UpdateBackgroundLayer(
            state.BackgroundMode,
            state.BackgroundPrimaryHex,
            state.BackgroundSecondaryHex,
            state.BackgroundGradientType,
            state.BackgroundGradientDirection,
            state.BackgroundImageUrl,
            state.BackgroundImageBlur,
            PART_ThemeBgRect,
            PART_ThemeBgImage,
            isBaseLayer: false);
    }

    /// <summary>
    /// Every call starts from the fill rectangle shown and the image hidden with no effect. The
    /// mode is trimmed and lowercased, and null counts as solid. "none" gives a transparent fill
    /// and "gradient" a gradient brush. "image" with a non-blank path shows a cached bitmap at once
    /// or starts a load. Any other mode, including "image" with a blank path, gets a solid fill
    /// from the primary hex.
    /// </summary>
    private void UpdateBackgroundLayer(
        string? mode,
        string? primaryHex,
        string? secondaryHex,
        string? gradientType,
        string? gradientDirection,
        string? mediaPath,
        double imageBlur,
        Rectangle rect,
        Image image,
        bool isBaseLayer)
    {
        // Bumped even when the new mode is not "image", so a load still in flight cannot later
        // cover a solid or gradient fill.
        if (isBaseLayer)
            Interlocked.Increment(ref _baseImageLoadVersion);
        else
            Interlocked.Increment(ref _themeImageLoadVersion);

        image.IsVisible = false;
        image.Effect = null;
        rect.IsVisible = true;

        var bgMode = (mode ?? "Solid").Trim().ToLowerInvariant();
        if (bgMode == "none")
        {
            rect.Fill = Brushes.Transparent;
            return;
        }

        if (bgMode == "gradient")
        {
            rect.Fill = BuildGradientBrush(primaryHex, secondaryHex, gradientType, gradientDirection);
            return;
        }

        if (bgMode == "image" && !string.IsNullOrWhiteSpace(mediaPath))
        {
            image.Stretch = BackgroundImageStretch;
            image.Effect = imageBlur > 0.01 ? new BlurEffect { Radius = imageBlur } : null;
            // The rectangle beneath the image shows the primary colour while loading, and again if
            // the load fails.
            rect.Fill = new SolidColorBrush(ParseColor(primaryHex, "#0D283B"));
            if (TryApplyCachedBackgroundImage(mediaPath, image, rect, isBaseLayer))
                return;

            image.Source = null;
            image.IsVisible = false;
            rect.IsVisible = true;
            StartBackgroundImageLoad(mediaPath, image, rect, isBaseLayer, primaryHex);
            return;
        }

        rect.Fill = new SolidColorBrush(ParseColor(primaryHex, "#0D283B"));
    }

    /// <summary>
    /// Null hex values are replaced by fixed fallback colours before the brush is built.
    /// </summary>
    private IBrush BuildGradientBrush(string? primaryHex, string? secondaryHex, string? gradientType, string? gradientDirection)
    {
        return BuildGradientFill(
            primaryHex ?? "#0D283B",
            secondaryHex ?? "#1A3A5C",
            gradientType,
            gradientDirection,
            180);
    }

    /// <summary>
    /// Does nothing when no bitmap is held, leaving the path untouched in that case.
    /// </summary>
    private static void DisposeBitmap(ref Bitmap? bitmap, ref string? path)
    {
        if (bitmap is null)
        {
            return;
        }

        bitmap.Dispose();
        bitmap = null;
        path = null;
    }

    /// <summary>
    /// Synchronous file load with the same cache check as LoadBitmapAsync. On success the new
    /// bitmap and path become the layer's cache entry; any exception returns null and leaves the
    /// cache as it was.
    /// </summary>
    private Bitmap? LoadBitmap(string? path, bool isBaseLayer)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }

        var cachedPath = isBaseLayer ? _loadedBaseImagePath : _loadedThemeImagePath;
        var cachedBitmap = isBaseLayer ? _loadedBaseBitmap : _loadedThemeBitmap;
        if (string.Equals(cachedPath, path, StringComparison.OrdinalIgnoreCase))
        {
            return cachedBitmap;
        }

        try
        {
            var bitmap = new Bitmap(path);
            if (isBaseLayer)
            {
                _loadedBaseBitmap = bitmap;
                _loadedBaseImagePath = path;
            }
            else
            {
                _loadedThemeBitmap = bitmap;
                _loadedThemeImagePath = path;
            }
            return bitmap;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The counter was already bumped in UpdateBackgroundLayer; this second bump gives the load its
    /// own value. Example: 4 becomes 5 there and 6 here, so this load captures 6. A later
    /// UpdateBackgroundLayer makes it 7, and this load's result is then dropped.
    /// </summary>
    private void StartBackgroundImageLoad(
        string mediaPath,
        Image image,
        Rectangle rect,
        bool isBaseLayer,
        string? primaryHex)
    {
        var loadVersion = isBaseLayer
            ? Interlocked.Increment(ref _baseImageLoadVersion)
            : Interlocked.Increment(ref _themeImageLoadVersion);

        _ = LoadAndApplyBackgroundImageAsync(mediaPath, image, rect, isBaseLayer, primaryHex, loadVersion);
    }

    /// <summary>
    /// Any exception from loading becomes a null bitmap, which takes the fallback-fill path below.
    /// </summary>
    private async Task LoadAndApplyBackgroundImageAsync(
        string mediaPath,
        Image image,
        Rectangle rect,
        bool isBaseLayer,
        string? primaryHex,
        int loadVersion)
    {
        Bitmap? bitmap = null;
        try
        {
            bitmap = await LoadBitmapAsync(mediaPath, isBaseLayer);
        }
        catch
        {
            bitmap = null;
        }

        // On the UI thread a stale load returns without touching the image. Its bitmap still stays
        // in the layer cache.
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            var latestVersion = isBaseLayer
                ? Volatile.Read(ref _baseImageLoadVersion)
                : Volatile.Read(ref _themeImageLoadVersion);
            if (latestVersion != loadVersion)
                return;

            if (bitmap is not null)
            {
                image.Source = bitmap;
                image.IsVisible = true;
                rect.IsVisible = false;
                return;
            }

            // Failed load: the image is hidden and the rectangle refilled with the primary colour.
            image.Source = null;
            image.IsVisible = false;
            rect.IsVisible = true;
            rect.Fill = new SolidColorBrush(ParseColor(primaryHex, "#0D283B"));
        }, DispatcherPriority.Render);
    }

    /// <summary>
    /// A cache hit returns at once. Absolute http and https URIs are downloaded and become the
    /// cache entry; any other string is passed to LoadBitmap as a local path.
    /// </summary>
    private async Task<Bitmap?> LoadBitmapAsync(string? path, bool isBaseLayer)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }

        var cachedPath = isBaseLayer ? _loadedBaseImagePath : _loadedThemeImagePath;
        var cachedBitmap = isBaseLayer ? _loadedBaseBitmap : _loadedThemeBitmap;
        if (string.Equals(cachedPath, path, StringComparison.OrdinalIgnoreCase))
        {
            return cachedBitmap;
        }

        if (Uri.TryCreate(path, UriKind.Absolute, out var absoluteUri)
            && (absoluteUri.Scheme.Equals(Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)
                || absoluteUri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)))
        {
            // Read into memory first: Bitmap needs a stream it can seek, which a response isn't.
            await using var stream = new MemoryStream(await ImageHttpClient.GetByteArrayAsync(absoluteUri));
            var bitmap = new Bitmap(stream);
            ReplaceCachedBitmap(path, bitmap, isBaseLayer);
            return bitmap;
        }

        return LoadBitmap(path, isBaseLayer);
    }

    /// <summary>
    /// A hit needs both a non-null cached bitmap and a path that matches ignoring case; the image
    /// is then shown and the fill rectangle hidden.
    /// </summary>
    private bool TryApplyCachedBackgroundImage(
        string path,
        Image image,
        Rectangle rect,
        bool isBaseLayer)
    {
        var cachedPath = isBaseLayer ? _loadedBaseImagePath : _loadedThemeImagePath;
        var cachedBitmap = isBaseLayer ? _loadedBaseBitmap : _loadedThemeBitmap;
        if (cachedBitmap is null ||
            !string.Equals(cachedPath, path, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        image.Source = cachedBitmap;
        image.IsVisible = true;
        rect.IsVisible = false;
        return true;
    }

    /// <summary>
    /// Makes the given path and bitmap the layer's one cache entry.
    /// </summary>
    private void ReplaceCachedBitmap(string path, Bitmap bitmap, bool isBaseLayer)
    {
        if (isBaseLayer)
        {
            _loadedBaseBitmap = bitmap;
            _loadedBaseImagePath = path;
            return;
        }

        _loadedThemeBitmap = bitmap;
        _loadedThemeImagePath = path;
    }

    /// <summary>
    /// The fill is rebuilt on every call, even while the overlay is hidden, with a fallback hex
    /// when the colour is missing.
    /// </summary>
    private void UpdateOverlay(StageCanvasState state)
    {
        PART_Overlay.IsVisible = state.BackgroundOverlayEnabled;
        PART_Overlay.Fill = new SolidColorBrush(ParseColor(state.BackgroundOverlayColorHex, "#000000"));
    }

    /// <summary>
    /// Each padding is clamped to 0..800, and the content box may not exceed the canvas minus its
    /// side paddings, floored at 0. Example: canvas width 1920 with left 900, clamped to 800, and
    /// right 100 gives a MaxWidth of 1020. The anchors go to both the pad and the stack inside it.
    /// </summary>
    private void UpdatePadding(StageCanvasState state)
    {
        var left = Math.Clamp(state.PaddingLeft, 0, 800);
        var top = Math.Clamp(state.PaddingTop, 0, 800);
        var right = Math.Clamp(state.PaddingRight, 0, 800);
        var bottom = Math.Clamp(state.PaddingBottom, 0, 800);
        var canvasWidth = GetCanvasWidth();
        var canvasHeight = GetCanvasHeight();

        PART_ContentPad.Margin = new Thickness(left, top, right, bottom);
        PART_ContentPad.MaxWidth = Math.Max(0, canvasWidth - left - right);
        PART_ContentPad.MaxHeight = Math.Max(0, canvasHeight - top - bottom);
        PART_ContentPad.HorizontalAlignment = ToHorizontalAnchor(state.ContentAnchorX);
        PART_ContentPad.VerticalAlignment = ToVerticalAnchor(state.ContentAnchorY);
        PART_ContentStack.HorizontalAlignment = ToHorizontalAnchor(state.ContentAnchorX);
        PART_ContentStack.VerticalAlignment = ToVerticalAnchor(state.ContentAnchorY);
    }
}
