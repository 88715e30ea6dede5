/*
 * Holds the bindable state for exporting and importing creative data (songs and themes) and for
 * the values of a theme draft. CommunityToolkit.Mvvm's source generator turns each
 * `[ObservableProperty]` field into a public property that raises change notifications, so the
 * view can bind to these values without hand-written properties.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using TelriRix.Application.Configuration;
using TelriRix.Application.CreativeImport;
using TelriRix.Application.DTOs;
using TelriRix.Application.Interfaces;
using TelriRix.Application.Updates;
using TelriRix.Domain.ValueObjects;

namespace TelriRix.Desktop.ViewModels;

public partial class SettingsViewModel : ObservableObject
{
    /// <summary>
    /// Busy flags for the two transfers, kept apart so an export and an import each report their
    /// own progress.
    /// </summary>
    [ObservableProperty] private bool _isCreativeDataExporting;
    [ObservableProperty] private bool _isCreativeDataImporting;
    /// <summary>
    /// Songs and themes both start selected for export and for import, so the default run covers
    /// both kinds of data.
    /// </summary>
    [ObservableProperty] private bool _exportCreativeDataIncludeSongs = true;
    [ObservableProperty] private bool _exportCreativeDataIncludeThemes = true;
    [ObservableProperty] private bool _importCreativeDataIncludeSongs = true;
    [ObservableProperty] private bool _importCreativeDataIncludeThemes = true;
    /// <summary>
    /// Status messages start empty, so nothing shows until a transfer reports.
    /// </summary>
    [ObservableProperty]
    private string _creativeDataExportStatus = "";
    [ObservableProperty]
    private string _creativeDataImportStatus = "";

    /// <summary>
    /// Nullable, so it can be cleared when no preset is held for deletion.
    /// </summary>
    [ObservableProperty]
    private StageThemePresetDto? _themePresetPendingDelete;
    [ObservableProperty]
    private string _themeDraftName = "";
    [ObservableProperty]
    private string _themeDraftSettingsJson = "";
    /// <summary>
    /// Text defaults come from the option types' `Value` strings, which keep the draft in the same
    /// form those option types use.
    /// </summary>
    [ObservableProperty]
    private string _themeDraftContentType = ThemeOption.TextOnly.Value;
    [ObservableProperty]
    private string _themeDraftContentTransition = ThemeTransitionOption.Crossfade.Value;
    [ObservableProperty]
    private int _themeDraftContentAnimationDurationMs = 140;
    /// <summary>
    /// Reuses the screen setting's default constant rather than a literal.
    /// </summary>
    [ObservableProperty]
    private int _themeDraftContentAnimationIntensity = StageThemeScreenSetting.DefaultContentAnimationIntensity;
    /// <summary>
    /// Colours are eight-digit hex strings with a leading `#`.
    /// </summary>
    [ObservableProperty]
    private string _themeDraftMainTextColorHex = "#FFFFFFFF";
    [ObservableProperty]
    private int _themeDraftMainTextFontSize = 92;
    [ObservableProperty]
    private int _themeDraftMainTextFontWeight = 700;
    [ObservableProperty]
    private string _themeDraftMainTextFontFamily = FontOption.Inter.Value;
    [ObservableProperty]
    private string _themeDraftMainTextAlign = TextAlignOption.Center.Value;
    [ObservableProperty]
    private string _themeDraftReferenceColorHex = "#FFBFBFBF";
    [ObservableProperty]
    private int _themeDraftReferenceFontSize = 36;
    [ObservableProperty]
    private int _themeDraftReferenceOpacityPercent = 85;
    [ObservableProperty]
    private string _themeDraftBackgroundMode = BackgroundModeOption.FlatColor.Value;
    [ObservableProperty]
    private string _themeDraftBackgroundPrimaryHex = "#FF0F0F12";
    [ObservableProperty]
    private string _themeDraftBackgroundSecondaryHex = "#FF111827";
    [ObservableProperty]
    private string _themeDraftBackgroundGradientType = GradientTypeOption.Linear.Value;
    [ObservableProperty]
    private string _themeDraftBackgroundGradientDirection = GradientDirectionOption.LeftRight.Value;
    [ObservableProperty]
    private string _themeDraftBackgroundImageUrl = "";
    /// <summary>
    /// Blur and overlay use the language defaults of 0 and false.
    /// </summary>
    [ObservableProperty]
    private double _themeDraftBackgroundImageBlur;
    [ObservableProperty]
    private bool _themeDraftBackgroundOverlayEnabled;
}
