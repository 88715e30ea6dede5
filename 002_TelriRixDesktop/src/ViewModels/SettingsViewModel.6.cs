/*
 * Declares a block of bindable settings and theme-editor state on the settings view model, all
 * backed by CommunityToolkit.Mvvm's source generator. Each declaration carries no logic here. The
 * generator supplies the getters and setters, the change notifications, and optional partial
 * OnXxxChanging/OnXxxChanged hooks that other parts of the partial class may implement.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using TelriRix.Application.DTOs;
using TelriRix.Desktop.Services;


namespace TelriRix.Desktop.ViewModels;

public partial class SettingsViewModel : ObservableObject
{
    /// <summary>
    /// The generated setter stores the value in a backing field and raises PropertyChanging and
    /// PropertyChanged only when EqualityComparer&lt;T&gt;.Default says the new value differs.
    /// </summary>
    [ObservableProperty] public partial bool AutoSendToStage { get; set; }
    [ObservableProperty] public partial bool EnableTranscriptVoiceControls { get; set; }
    /// <summary>
    /// String properties compare by value, so assigning an equal string instance raises no
    /// notification.
    /// </summary>
    [ObservableProperty] public partial string QuoteDefaultTitle { get; set; }
    [ObservableProperty] public partial string SttProvider { get; set; }
    [ObservableProperty] public partial string EmptyStageBackgroundMode { get; set; }
    [ObservableProperty] public partial string EmptyStageBackgroundImagePath { get; set; }
    [ObservableProperty] public partial string EmptyStageBackgroundColorHex { get; set; }
    [ObservableProperty] public partial string EmptyStageBackgroundGradientStartHex { get; set; }
    [ObservableProperty] public partial string EmptyStageBackgroundGradientEndHex { get; set; }
    [ObservableProperty] public partial string EmptyStageBackgroundGradientDirection { get; set; }
    [ObservableProperty] public partial string StageLyricsLayout { get; set; }
    [ObservableProperty] public partial string StageLyricsRefPosition { get; set; }
    [ObservableProperty] public partial bool StageLyricsTitleHide { get; set; }
    [ObservableProperty] public partial bool DiagnosticsImprovementOptIn { get; set; }
    [ObservableProperty] public partial bool NdiEnabled { get; set; }
    [ObservableProperty] public partial string NdiResolution { get; set; }
    /// <summary>
    /// Because the type is nullable, null is a legal value, and switching between null and a device
    /// notifies like any other change.
    /// </summary>
    [ObservableProperty] public partial AudioInputDeviceDescriptor? SelectedAudioInputDevice { get; set; }
    /// <summary>
    /// Bool flags notify only on a real flip, so setting true twice raises a single
    /// PropertyChanged.
    /// </summary>
    [ObservableProperty] public partial bool IsSaving { get; set; }
    [ObservableProperty] public partial bool IsSavingTheme { get; set; }
    [ObservableProperty] public partial bool IsLoadingThemes { get; set; }
    [ObservableProperty] public partial bool IsThemeEditorOpen { get; set; }
    [ObservableProperty] public partial bool IsThemeEditorPanMode { get; set; }
    [ObservableProperty] public partial bool IsThemeDraftDirty { get; set; }
    [ObservableProperty] public partial int ThemeEditorLeftTabIndex { get; set; }
    [ObservableProperty] public partial int ThemeEditorRightTabIndex { get; set; }
    [ObservableProperty] public partial string SelectedThemeEditorTarget { get; set; }
    [ObservableProperty] public partial string ThemeSearchQuery { get; set; }
    [ObservableProperty] public partial string SelectedPreviewContentType { get; set; }
    [ObservableProperty] public partial string ThemeEditorActionMessage { get; set; }
    /// <summary>
    /// Equality uses double.Equals, so NaN to NaN counts as unchanged, and 0.0 to -0.0 is also
    /// treated as no change.
    /// </summary>
    [ObservableProperty] public partial double ThemeEditorZoomPercent { get; set; }
    [ObservableProperty] public partial StageThemePresetDto? SelectedThemePreset { get; set; }
    [ObservableProperty] public partial bool ShowDeleteThemeConfirm { get; set; }
}
