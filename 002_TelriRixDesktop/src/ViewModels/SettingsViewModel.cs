/*
 * Holds the observable state behind a settings screen: stage options, the empty-stage background,
 * a stage theme editor draft, and which theme presets are assigned to verses, quotes and lyrics.
 * The two image previews follow one pattern: load a new bitmap, publish it, then dispose the old
 * one later on the UI thread. Picking a preset for a content type writes its ID, and a 250 ms
 * debounced save then goes through `_settingsSaveGate` to store just the three theme IDs. Helpers
 * keep hex strings and color values in step without looping, and convert gradient direction text
 * to angles and back.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Material.Icons;
using Microsoft.Extensions.Logging;
using TelriRix.Application.DTOs;
using TelriRix.Application.Interfaces;
using TelriRix.Desktop.Services;
using TelriRix.Desktop.ViewModels;

namespace TelriRix.Desktop.ViewModels;

public partial class SettingsViewModel : ObservableObject
{
    private readonly IUserSettingsService _settingsService;
    private readonly ICurrentUserService _currentUserService;
    private readonly IBibleCatalogService _catalogService;
    private readonly IStageThemeService _stageThemeService;
    private readonly ICloudApiClient _cloudApiClient;
    private readonly IAuthGuardService _authGuardService;
    private readonly DesktopToastService _toastService;
    private readonly ICreativeDataBackupService _creativeDataBackupService;
    private readonly ILogger<SettingsViewModel> _logger;
    /// <summary>
    /// While true, MarkThemeAssignmentsDirty does nothing, so theme IDs can be set in code without
    /// flagging unsaved assignments.
    /// </summary>
    private bool _suppressAssignmentTracking;

    [ObservableProperty] private bool _autoSendToStage;
    [ObservableProperty] private bool _stageLyricsTitleHide;
    [ObservableProperty] private bool _ndiEnabled;
    [ObservableProperty] private AudioInputDeviceDescriptor _selectedAudioInputDevice;
    [ObservableProperty] private bool _isSaving;

    // Computed convenience flags for Empty Stage Background section visibility.
    public bool IsEmptyStageBackgroundColor => EmptyStageBackgroundMode == "Color";
    public bool IsEmptyStageBackgroundGradient => EmptyStageBackgroundMode == "Gradient";
    public bool IsEmptyStageBackgroundImage => EmptyStageBackgroundMode == "Image";
    /// <summary>
    /// Also requires Image mode, so a path left over from an earlier Image choice is not shown
    /// while Color or Gradient is active.
    /// </summary>
    public bool HasEmptyStageImageFile => IsEmptyStageBackgroundImage && !string.IsNullOrWhiteSpace(EmptyStageBackgroundImagePath);
    // Returns just the filename, not the full path.
    public string EmptyStageBackgroundImageFileName => string.IsNullOrWhiteSpace(EmptyStageBackgroundImagePath)
        ? string.Empty
        : System.IO.Path.GetFileName(EmptyStageBackgroundImagePath);
    // Bitmap loaded from EmptyStageBackgroundImagePath for live preview; updated via ReloadEmptyStageBackgroundImageBitmap.
    private Avalonia.Media.Imaging.Bitmap? _emptyStageBackgroundImageBitmap;
    public Avalonia.Media.Imaging.Bitmap? EmptyStageBackgroundImageBitmap
    {
        get => _emptyStageBackgroundImageBitmap;
        // Only ReloadEmptyStageBackgroundImageBitmap assigns this here; SetProperty raises the
        // change notification the preview binds to.
        private set => SetProperty(ref _emptyStageBackgroundImageBitmap, value);
    }
    /// <summary>
    /// Builds a fresh bitmap only in Image mode with a non-blank path; an unreadable file leaves
    /// the preview null instead of throwing.
    /// </summary>
    private void ReloadEmptyStageBackgroundImageBitmap()
    {
        Avalonia.Media.Imaging.Bitmap? previousBitmap = _emptyStageBackgroundImageBitmap;
        Avalonia.Media.Imaging.Bitmap? newBitmap = null;
        if (IsEmptyStageBackgroundImage &&
            !string.IsNullOrWhiteSpace(EmptyStageBackgroundImagePath))
        {
            try { newBitmap = new Avalonia.Media.Imaging.Bitmap(EmptyStageBackgroundImagePath); } catch { /* ignore broken paths */ }
        }

        // The new bitmap (or null) is published before the old one is disposed, so bindings move
        // off the old instance first.
        EmptyStageBackgroundImageBitmap = newBitmap;

        if (previousBitmap is not null && !ReferenceEquals(previousBitmap, newBitmap))
        {
            // Disposal is queued at Background priority rather than done inline, so it waits
            // behind higher-priority UI work already queued, such as a pending render that may
            // still draw the old image.
            Dispatcher.UIThread.Post(() =>
            {
                try { previousBitmap.Dispose(); } catch { /* already disposed or transient */ }
            }, DispatcherPriority.Background);
        }
    }
    [ObservableProperty] private bool _isSavingTheme;
    [ObservableProperty] private bool _isLoadingThemes;
    [ObservableProperty] private bool _isThemeEditorOpen;
    [ObservableProperty] private bool _isThemeEditorPanMode;
    [ObservableProperty] private bool _isThemeDraftDirty;

    // Theme editor
    [ObservableProperty] private int _themeEditorLeftTabIndex;
    [ObservableProperty] private int _themeEditorRightTabIndex;
    [ObservableProperty] private StageThemePresetDto? _selectedThemePreset;
    [ObservableProperty] private bool _showDeleteThemeConfirm;
    [ObservableProperty] private bool _isCreativeDataExporting;
    [ObservableProperty] private bool _isCreativeDataImporting;
    [ObservableProperty] private StageThemePresetDto? _themePresetPendingDelete;
    // Bitmap loaded from ThemeDraftBackgroundImageUrl for live preview; updated via ReloadBackgroundImageBitmap.
    private Avalonia.Media.Imaging.Bitmap? _backgroundImageBitmap;
    public Avalonia.Media.Imaging.Bitmap? BackgroundImageBitmap
    {
        get => _backgroundImageBitmap;
        private set => SetProperty(ref _backgroundImageBitmap, value);
    }
    /// <summary>
    /// Same load, publish and deferred-dispose sequence as ReloadEmptyStageBackgroundImageBitmap.
    /// ThemeDraftBackgroundImageUrl is handed straight to the Bitmap constructor as a path, and
    /// anything it cannot open yields null.
    /// </summary>
    private void ReloadBackgroundImageBitmap()
    {
        Avalonia.Media.Imaging.Bitmap? previousBitmap = _backgroundImageBitmap;
        Avalonia.Media.Imaging.Bitmap? newBitmap = null;
        if (IsBackgroundImage &&
            !string.IsNullOrWhiteSpace(ThemeDraftBackgroundImageUrl))
        {
            try { newBitmap = new Avalonia.Media.Imaging.Bitmap(ThemeDraftBackgroundImageUrl); } catch { /* ignore broken paths */ }
        }

        BackgroundImageBitmap = newBitmap;

        if (previousBitmap is not null && !ReferenceEquals(previousBitmap, newBitmap))
        {
            Dispatcher.UIThread.Post(() =>
            {
                try { previousBitmap.Dispose(); } catch { /* already disposed or transient */ }
            }, DispatcherPriority.Background);
        }
    }
    public string ThemeEditorWindowTitle => "VerseRelay - Theme Editor";
    [ObservableProperty] private double _themeDraftBackgroundImageBlur;
    [ObservableProperty] private bool _themeDraftBackgroundOverlayEnabled;
    public bool IsBackgroundSolid => ThemeDraftBackgroundMode == "Solid";
    public bool IsBackgroundGradient => ThemeDraftBackgroundMode == "Gradient";
    public bool IsBackgroundNone => ThemeDraftBackgroundMode == "None";
    /// <summary>
    /// IsBackgroundMedia and this property both test "Image", so they are always equal.
    /// </summary>
    public bool IsBackgroundMedia => ThemeDraftBackgroundMode == "Image";
    public bool IsBackgroundImage => ThemeDraftBackgroundMode == "Image";
    public bool HasImageFile => IsBackgroundImage && !string.IsNullOrWhiteSpace(ThemeDraftBackgroundImageUrl);
    // Returns true when the current draft is an image type with a media file set
    public bool HasActiveMediaFile => HasImageFile;

    /// <summary>
    /// The single radius applies when linked; when ThemeDraftMainTextStripRadiusUnlinked is true,
    /// the four per-corner values are the ones the editor exposes (see
    /// ShowMainTextStripPerCornerRadius).
    /// </summary>
    [ObservableProperty] private int _themeDraftMainTextStripRadius;
    [ObservableProperty] private bool _themeDraftMainTextStripRadiusUnlinked;
    [ObservableProperty] private int _themeDraftMainTextStripRadiusTopLeft;
    [ObservableProperty] private int _themeDraftMainTextStripRadiusTopRight;
    [ObservableProperty] private int _themeDraftMainTextStripRadiusBottomRight;
    [ObservableProperty] private int _themeDraftMainTextStripRadiusBottomLeft;
    [ObservableProperty] private int _themeDraftMainTextStripBorderWidth;
    [ObservableProperty] private bool _themeDraftMainTextStripFullWidth;
    [ObservableProperty] private int _themeDraftMainStripInStartDelayMs;
    [ObservableProperty] private int _themeDraftMainStripLoopStartDelayMs;
    [ObservableProperty] private int _themeDraftMainTextMarginTop;
    [ObservableProperty] private int _themeDraftMainTextMarginRight;
    [ObservableProperty] private int _themeDraftMainTextMarginBottom;
    [ObservableProperty] private int _themeDraftMainTextMarginLeft;
    [ObservableProperty] private bool _themeDraftMainTextShadowEnabled;
    [ObservableProperty] private double _themeDraftMainTextShadowDepth;

    /// <summary>
    /// Reference strip, margin and shadow fields mirror the main text fields above one for one.
    /// </summary>
    [ObservableProperty] private int _themeDraftReferenceStripRadius;
    [ObservableProperty] private bool _themeDraftReferenceStripRadiusUnlinked;
    [ObservableProperty] private int _themeDraftReferenceStripRadiusTopLeft;
    [ObservableProperty] private int _themeDraftReferenceStripRadiusTopRight;
    [ObservableProperty] private int _themeDraftReferenceStripRadiusBottomRight;
    [ObservableProperty] private int _themeDraftReferenceStripRadiusBottomLeft;
    [ObservableProperty] private int _themeDraftReferenceStripBorderWidth;
    [ObservableProperty] private bool _themeDraftReferenceStripFullWidth;
    [ObservableProperty] private int _themeDraftReferenceStripInStartDelayMs;
    [ObservableProperty] private int _themeDraftReferenceStripLoopStartDelayMs;
    [ObservableProperty] private int _themeDraftReferenceMarginTop;
    [ObservableProperty] private int _themeDraftReferenceMarginRight;
    [ObservableProperty] private int _themeDraftReferenceMarginBottom;
    [ObservableProperty] private int _themeDraftReferenceMarginLeft;
    [ObservableProperty] private bool _themeDraftReferenceShadowEnabled;
    [ObservableProperty] private double _themeDraftReferenceShadowDepth;

    public event EventHandler? ThemeDraftSaved;
    public event EventHandler<StageThemePresetDto>? ThemeEditorOpenRequested;
    public event EventHandler? ThemeSelectionChanged;
    public event EventHandler? CreativeDataImported;

    // Theme assignments
    public StageThemePresetDto? SelectedVerseThemePreset
    {
        // Resolves the preset from the stored ID; yields null when the ID is null or no longer
        // matches any entry in ThemePresets.
        get => ThemePresets.FirstOrDefault(p => p.Id == ActiveVerseThemeId);
        set
        {
            // A null selection, such as a bound list clearing its selected item, leaves the stored
            // assignment unchanged rather than clearing it.
            if (value == null) return;
            ActiveVerseThemeId = value?.Id;
        }
    }

    public StageThemePresetDto? SelectedQuoteThemePreset
    {
        get => ThemePresets.FirstOrDefault(p => p.Id == ActiveQuoteThemeId);
        set
        {
            if (value == null) return;
            ActiveQuoteThemeId = value?.Id;
        }
    }

    public StageThemePresetDto? SelectedLyricsThemePreset
    {
        get => ThemePresets.FirstOrDefault(p => p.Id == ActiveLyricsThemeId);
        set
        {
            if (value == null) return;
            ActiveLyricsThemeId = value?.Id;
        }
    }

    /// <summary>
    /// These IDs are the source of truth; the three Selected…ThemePreset properties are derived
    /// from them on every read.
    /// </summary>
    [ObservableProperty] private Guid? _activeVerseThemeId;
    [ObservableProperty] private Guid? _activeQuoteThemeId;
    [ObservableProperty] private Guid? _activeLyricsThemeId;
    /// <summary>
    /// Set by MarkThemeAssignmentsDirty and cleared only after SaveThemeAssignmentsAsync completes
    /// a write.
    /// </summary>
    [ObservableProperty] private bool _hasPendingThemeAssignments;
    /// <summary>
    /// Matching ignores case; a target other than these three names makes all three flags false,
    /// hiding every target-specific section.
    /// </summary>
    public bool IsThemeEditorTargetBackground => string.Equals(SelectedThemeEditorTarget, "Background", StringComparison.OrdinalIgnoreCase);
    public bool IsThemeEditorTargetMainText => string.Equals(SelectedThemeEditorTarget, "MainText", StringComparison.OrdinalIgnoreCase);
    public bool IsThemeEditorTargetReference => string.Equals(SelectedThemeEditorTarget, "Reference", StringComparison.OrdinalIgnoreCase);
    public bool ShowThemeEditorTextTabBackgroundMessage => IsThemeEditorTargetBackground;
    /// <summary>
    /// True if either the draft's own content type or the chosen preview type is Lyrics.
    /// </summary>
    public bool IsLyricsThemeDraft =>
        string.Equals(ThemeDraftContentType, "Lyrics", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(SelectedPreviewContentType, "Lyrics", StringComparison.OrdinalIgnoreCase);
    public bool ShowLyricsReferenceFormatOptions => true;
    public bool ShowThemeEditorTextTabMainText => IsThemeEditorTargetMainText;
    public bool ShowThemeEditorTextTabReference => IsThemeEditorTargetReference;
    public bool ShowThemeEditorBackgroundTabMainBackground => IsThemeEditorTargetBackground;
    public bool ShowThemeEditorBackgroundTabMainStrip => IsThemeEditorTargetMainText;
    public bool ShowThemeEditorBackgroundTabReferenceStrip => IsThemeEditorTargetReference;
    public bool ShowThemeEditorLayoutTabMainBackground => IsThemeEditorTargetBackground;
    public bool ShowThemeEditorLayoutTabMainText => IsThemeEditorTargetMainText;
    public bool ShowThemeEditorLayoutTabReference => IsThemeEditorTargetReference;
    /// <summary>
    /// Only the exact value "None" hides the strip colors; any other value, including null, shows
    /// them.
    /// </summary>
    public bool ShowMainTextStripColors => ThemeDraftMainTextStripStyle != "None";
    public bool ShowMainTextStripSolidColor => ThemeDraftMainTextStripStyle == "Solid";
    public bool ShowMainTextStripGradientColors => ThemeDraftMainTextStripStyle == "Gradient";
    public bool ShowMainTextStripSecondary => ThemeDraftMainTextStripStyle == "Gradient";
    public bool ShowMainTextStripDirection => ThemeDraftMainTextStripStyle == "Gradient";
    /// <summary>
    /// Per-corner radius editors need the strip to be visible and the radius unlinked.
    /// </summary>
    public bool ShowMainTextStripPerCornerRadius => ShowMainTextStripColors && ThemeDraftMainTextStripRadiusUnlinked;
    public bool ShowReferenceStripColors => ThemeDraftReferenceStripStyle != "None";
    public bool ShowReferenceStripSolidColor => ThemeDraftReferenceStripStyle == "Solid";
    public bool ShowReferenceStripGradientColors => ThemeDraftReferenceStripStyle == "Gradient";
    public bool ShowReferenceStripSecondary => ThemeDraftReferenceStripStyle == "Gradient";
    public bool ShowReferenceStripDirection => ThemeDraftReferenceStripStyle == "Gradient";
    public bool ShowReferenceStripPerCornerRadius => ShowReferenceStripColors && ThemeDraftReferenceStripRadiusUnlinked;
    /// <summary>
    /// Zoom is bounded to 25–300 percent; at exactly 300 zoom-in is disabled, and at exactly 25
    /// zoom-out is.
    /// </summary>
    public bool CanZoomIn => ThemeEditorZoomPercent < 300;
    public bool CanZoomOut => ThemeEditorZoomPercent > 25;
    /// <summary>
    /// Replaced on every QueueThemeAssignmentSave so that only the newest pending save can run.
    /// </summary>
    private CancellationTokenSource? _themeAssignmentSaveDebounceCts;

    /// <summary>
    /// Re-entrancy flag shared by the three Sync helpers; it stops a setter's own change
    /// notification from syncing straight back into the other representation.
    /// </summary>
    private bool _syncingColor;
    private bool _suppressDraftDirtyTracking;
    private bool _isApplyingThemeDraft;

    private void MarkThemeAssignmentsDirty()
    {
        if (_suppressAssignmentTracking) return;
        HasPendingThemeAssignments = true;
    }

    /// <summary>
    /// Debounces saves: each call cancels the previous pending one. For example, three selections
    /// made 100 ms apart cancel the first two delays, and only one save runs, 250 ms after the last
    /// selection, with the latest IDs.
    /// </summary>
    private void QueueThemeAssignmentSave()
    {
        _themeAssignmentSaveDebounceCts?.Cancel();
        _themeAssignmentSaveDebounceCts?.Dispose();
        _themeAssignmentSaveDebounceCts = new CancellationTokenSource();
        var ct = _themeAssignmentSaveDebounceCts.Token;

        // The save runs on the UI thread; cancellation during the delay or while waiting for the
        // gate ends quietly.
        _ = Dispatcher.UIThread.InvokeAsync(async () =>
        {
            try
            {
                // The same token goes into the save, so a newer selection can also cancel a save
                // that is waiting on the gate or mid-call.
                await Task.Delay(250, ct);
                await SaveThemeAssignmentsAsync(ct);
            }
            catch (OperationCanceledException) { /* debounce superseded by newer selection */ }
        });
    }

    /// <summary>
    /// Waits on the gate so it does not interleave with other settings writes. It reloads the
    /// stored settings, or starts from a new DTO when none exist, and overwrites only the three
    /// theme IDs, keeping every other field.
    /// </summary>
    private async Task SaveThemeAssignmentsAsync(CancellationToken ct)
    {
        // Tracks whether WaitAsync succeeded, so a cancellation while waiting does not release a
        // gate this call never took.
        var lockTaken = false;
        try
        {
            await _settingsSaveGate.WaitAsync(ct);
            lockTaken = true;
            // A failure here or in either settings call is logged as a warning, and
            // HasPendingThemeAssignments stays true.
            var userId = await GetRequiredUserIdAsync();
            var settings = await _settingsService.GetSettingsAsync(userId, ct) ?? new UserSettingsDto();
            settings.ActiveVerseThemeId = ActiveVerseThemeId;
            settings.ActiveQuoteThemeId = ActiveQuoteThemeId;
            settings.ActiveLyricsThemeId = ActiveLyricsThemeId;
            await _settingsService.SaveSettingsAsync(userId, settings, ct);
            HasPendingThemeAssignments = false;
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to auto-save theme assignments");
        }
        finally
        {
            if (lockTaken)
                _settingsSaveGate.Release();
        }
    }

    /// <summary>
    /// An unparsable hex string is ignored and the color is left as it was; the finally block
    /// resets the flag even when parsing throws.
    /// </summary>
    private void SyncHexToColor(string hex, Action<Avalonia.Media.Color> setter)
    {
        if (_syncingColor) return;
        _syncingColor = true;
        try
        {
            var color = Avalonia.Media.Color.Parse(hex);
            setter(color);
        }
        catch { }
        finally { _syncingColor = false; }
    }

    /// <summary>
    /// Drops alpha and writes #RRGGBB; for example R=255, G=0, B=16 gives "#FF0010" whatever A is.
    /// </summary>
    private void SyncColorToHex(Avalonia.Media.Color color, Action<string> setter)
    {
        if (_syncingColor) return;
        _syncingColor = true;
        setter($"#{color.R:X2}{color.G:X2}{color.B:X2}");
        _syncingColor = false;
    }

    /// <summary>
    /// Writes alpha first (#AARRGGBB); for example A=0x80 with the color above gives "#80FF0010".
    /// </summary>
    private void SyncColorToHexWithAlpha(Avalonia.Media.Color color, Action<string> setter)
    {
        if (_syncingColor) return;
        _syncingColor = true;
        setter($"#{color.A:X2}{color.R:X2}{color.G:X2}{color.B:X2}");
        _syncingColor = false;
    }

    /// <summary>
    /// Trims and lowercases the text, then maps keywords to angles measured clockwise from "to
    /// top". Anything else must be a degree value; for example " To Right " gives 90, while "to top
    /// right" is not listed, fails degree parsing and returns the fallback.
    /// </summary>
    private static double ParseGradientDirectionAngle(string? direction, double fallbackAngle)
    {
        if (string.IsNullOrWhiteSpace(direction))
        {
            return fallbackAngle;
        }

        var value = direction.Trim().ToLowerInvariant();
        return value switch
        {
            "to top" => 0,
            "to right" => 90,
            "to bottom" => 180,
            "to left" => 270,
            "to bottom right" => 135,
            "to bottom left" => 225,
            _ => TryParseGradientDegrees(value, out var parsed) ? parsed : fallbackAngle
        };
    }

    /// <summary>
    /// Accepts only a trailing "deg" with an invariant-culture number, so "45.6deg" becomes 46 and
    /// "45,5deg" fails and leaves angle at 0.
    /// </summary>
    private static bool TryParseGradientDegrees(string value, out double angle)
    {
        angle = 0;
        if (!value.EndsWith("deg", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Removes the three-character "deg" suffix before parsing the number.
        var number = value[..^3].Trim();
        if (!double.TryParse(number, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed))
        {
            return false;
        }

        angle = NormalizeGradientAngle(parsed);
        return true;
    }

    /// <summary>
    /// Rounds first, with Math.Round's default halves-to-even (22.5 becomes 22). Values from 0 to
    /// 360 inclusive are kept, so 360 stays 360; others wrap, so 450 gives 90 and -90 gives -90 %
    /// 360 = -90, plus 360, which is 270.
    /// </summary>
    private static double NormalizeGradientAngle(double angle)
    {
        var rounded = Math.Round(angle);
        if (rounded >= 0 && rounded <= 360)
        {
            return rounded;
        }

        var normalized = rounded % 360;
        if (normalized < 0)
        {
            normalized += 360;
        }

        return normalized;
    }

    /// <summary>
    /// Produces the same "Ndeg" form TryParseGradientDegrees reads; for example -45.4 rounds to
    /// -45, wraps to 315 and becomes "315deg".
    /// </summary>
    private static string FormatGradientDirectionFromAngle(double angle)
    {
        var normalized = NormalizeGradientAngle(angle);
        return $"{normalized.ToString("0", CultureInfo.InvariantCulture)}deg";
    }
}
