/*
 * Draft theme settings that hold pending edits, plus the active theme id for each display mode,
 * all as part of the partial settings view model. Each field marked [ObservableProperty] has a
 * public property generated by CommunityToolkit.Mvvm that raises change notifications, so bound
 * controls see edits as they happen. The initializers are the starting draft values.
 */
using Avalonia.Controls;
using Avalonia.Platform;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Material.Icons;
using Microsoft.Extensions.Options;
using TelriRix.Application.Common;
using TelriRix.Application.Pptx;
using TelriRix.Application.ScreenOverlay;
using TelriRix.Application.ScreenSharing;
using TelriRix.Application.Session;
using TelriRix.Desktop.Helpers;
using TelriRix.Desktop.Models;
using TelriRix.Desktop.Services;
using TelriRix.Domain.Enums;
using TelriRix.Infrastructure.Security;

namespace TelriRix.Desktop.ViewModels;

public partial class SettingsViewModel : ObservableObject
{
    // Draft — pending changes
    [ObservableProperty]
    private string _themeDraftReferenceStripLoopAnimation = "Drift";
    /// <summary>
    /// Durations and delays are whole milliseconds, so 28000 is 28 seconds.
    /// </summary>
    [ObservableProperty]
    private int _themeDraftReferenceStripAnimationDurationMs = 28000;
    [ObservableProperty]
    private int _themeDraftReferenceStripAnimationIntensity = 50;
    /// <summary>
    /// Both start delays default to 0.
    /// </summary>
    [ObservableProperty]
    private int _themeDraftReferenceStripInStartDelayMs = 0;
    [ObservableProperty]
    private int _themeDraftReferenceStripLoopStartDelayMs = 0;
    [ObservableProperty]
    private double _themeDraftReferenceLineSpacing = 10;
    /// <summary>
    /// The four reference paddings and four reference margins are separate ints, so each side can
    /// be set on its own.
    /// </summary>
    [ObservableProperty]
    private int _themeDraftReferencePaddingTop = 0;
    [ObservableProperty]
    private int _themeDraftReferencePaddingRight = 0;
    [ObservableProperty]
    private int _themeDraftReferencePaddingBottom = 0;
    [ObservableProperty]
    private int _themeDraftReferencePaddingLeft = 0;
    [ObservableProperty]
    private int _themeDraftReferenceMarginTop = 0;
    /// <summary>
    /// Of the eight reference spacing values, only the right margin starts non-zero, at 12.
    /// </summary>
    [ObservableProperty]
    private int _themeDraftReferenceMarginRight = 12;
    [ObservableProperty]
    private int _themeDraftReferenceMarginBottom = 0;
    [ObservableProperty]
    private int _themeDraftReferenceMarginLeft = 0;
    [ObservableProperty]
    private bool _themeDraftReferenceShadowEnabled;
    [ObservableProperty]
    private string _themeDraftReferenceShadowColorHex = "#99000000";
    [ObservableProperty]
    private double _themeDraftReferenceShadowBlur = 8.0;
    [ObservableProperty]
    private double _themeDraftReferenceShadowDepth = 1.0;
    [ObservableProperty]
    private double _themeDraftReferenceShadowDirection = 270.0;
    /// <summary>
    /// These outer paddings are separate from the reference ones and default to 80 for top and
    /// bottom and 240 for left and right.
    /// </summary>
    [ObservableProperty]
    private int _themeDraftPaddingTop = 80;
    [ObservableProperty]
    private int _themeDraftPaddingBottom = 80;
    [ObservableProperty]
    private int _themeDraftPaddingLeft = 240;
    [ObservableProperty]
    private int _themeDraftPaddingRight = 240;
    /// <summary>
    /// Both anchors are plain strings rather than enums, so the generated properties take any text.
    /// </summary>
    [ObservableProperty]
    private string _themeDraftContentAnchorX = "Center";
    [ObservableProperty]
    private string _themeDraftContentAnchorY = "Center";
    [ObservableProperty]
    private bool _themeDraftReferenceEnabled = true;
    [ObservableProperty]
    private string _themeDraftReferencePosition = "Auto";
    [ObservableProperty]
    private bool _themeDraftShowVerseNumber = true;
    /// <summary>
    /// The format is stored as raw text, with its brace placeholders left in place.
    /// </summary>
    [ObservableProperty]
    private string _themeDraftLyricsReferenceFormat = "{BookName} · Episode {Number}";

    // Which theme is currently active per display mode.
    [ObservableProperty] private Guid? _activeVerseThemeId;
    /// <summary>
    /// Each mode has its own nullable id, which is null when no theme id is set.
    /// </summary>
    [ObservableProperty] private Guid? _activeQuoteThemeId;
    [ObservableProperty] private Guid? _activeLyricsThemeId;
}
