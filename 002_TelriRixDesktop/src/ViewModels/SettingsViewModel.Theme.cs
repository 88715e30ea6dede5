/*
 * Holds the draft theme values edited in the settings view model: main-text margins and shadow,
 * reference-text font settings, and the look of the reference strip. Each field carries
 * [ObservableProperty], so the CommunityToolkit source generator emits a public property named
 * without the underscore and with a capital first letter, and that property raises change
 * notifications for bindings. No methods are declared here.
 */
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Fonts;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using TelriRix.Application.Services;

namespace TelriRix.Desktop.ViewModels;

public partial class SettingsViewModel : ObservableObject
{
    /// <summary>
    /// The four margin fields have no initializer, so they start at 0, as do the other numeric
    /// fields without one.
    /// </summary>
    [ObservableProperty]
    private int _themeDraftMainTextMarginTop;

    [ObservableProperty]
    private int _themeDraftMainTextMarginRight;

    [ObservableProperty]
    private int _themeDraftMainTextMarginBottom;

    [ObservableProperty]
    private int _themeDraftMainTextMarginLeft;

    [ObservableProperty]
    private bool _themeDraftMainTextShadowEnabled;

    /// <summary>
    /// Colors are stored as hex strings, and the shadow color defaults to black.
    /// </summary>
    [ObservableProperty]
    private string _themeDraftMainTextShadowColorHex = "#000000";

    [ObservableProperty]
    private double _themeDraftMainTextShadowBlur;

    [ObservableProperty]
    private double _themeDraftMainTextShadowDepth;

    [ObservableProperty]
    private double _themeDraftMainTextShadowDirection;

    [ObservableProperty]
    private int _themeDraftReferenceFontWeight;

    /// <summary>
    /// The reference-text string fields start as empty strings rather than null.
    /// </summary>
    [ObservableProperty]
    private string _themeDraftReferenceFontFamily = string.Empty;

    [ObservableProperty]
    private string _themeDraftReferenceTextAlign = string.Empty;

    [ObservableProperty]
    private string _themeDraftReferenceFontStyle = string.Empty;

    [ObservableProperty]
    private string _themeDraftReferenceTextDecoration = string.Empty;

    [ObservableProperty]
    private string _themeDraftReferenceTextTransform = string.Empty;

    /// <summary>
    /// By default the strip style is "solid", and the gradient type and direction are preset to
    /// "linear" and "to right".
    /// </summary>
    [ObservableProperty]
    private string _themeDraftReferenceStripStyle = "solid";

    [ObservableProperty]
    private string _themeDraftReferenceStripPrimaryHex = "#1A3A5C";

    [ObservableProperty]
    private string _themeDraftReferenceStripSecondaryHex = "#102840";

    [ObservableProperty]
    private string _themeDraftReferenceStripGradientType = "linear";

    [ObservableProperty]
    private string _themeDraftReferenceStripGradientDirection = "to right";

    /// <summary>
    /// A single radius, four per-corner radii and an unlinked flag are all stored, starting at 0
    /// and false.
    /// </summary>
    [ObservableProperty]
    private int _themeDraftReferenceStripRadius;

    [ObservableProperty]
    private bool _themeDraftReferenceStripRadiusUnlinked;

    [ObservableProperty]
    private int _themeDraftReferenceStripRadiusTopLeft;

    [ObservableProperty]
    private int _themeDraftReferenceStripRadiusTopRight;

    [ObservableProperty]
    private int _themeDraftReferenceStripRadiusBottomRight;

    [ObservableProperty]
    private int _themeDraftReferenceStripRadiusBottomLeft;

    [ObservableProperty]
    private int _themeDraftReferenceStripBorderWidth;

    [ObservableProperty]
    private string _themeDraftReferenceStripBorderHex = "#2496D4";

    [ObservableProperty]
    private bool _themeDraftReferenceStripFullWidth;

    /// <summary>
    /// The strip's entrance animation defaults to the string "none".
    /// </summary>
    [ObservableProperty]
    private string _themeDraftReferenceStripInAnimation = "none";
}
