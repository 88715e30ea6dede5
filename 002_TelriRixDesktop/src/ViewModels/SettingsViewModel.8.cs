/*
 * Holds the editable draft of theme settings as observable view-model state: the background
 * overlay color, the padding, the main-text styling, the decorative strip behind the main text
 * with its gradient, corners, border and animations, and the main text's line spacing and per-side
 * padding. The CommunityToolkit generator completes each partial property with a backing field and
 * change notifications, so bound controls update whenever a value is set. The initializers are the
 * values a new view model starts with. Options such as font style, gradient type and animation
 * name are kept as plain strings rather than enums.
 */
using System.IO.Compression;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Velopack;
using TelriRix.Application.Services;
using TelriRix.Desktop.Services;
using TelriRix.Infrastructure;
using TelriRix.Infrastructure.Options;

namespace TelriRix.Desktop.ViewModels;

public partial class SettingsViewModel : ObservableObject
{
    /// <summary>
    /// This color has eight hex digits, so in the #AARRGGBB form that Avalonia parses the leading
    /// E6 is the alpha, 230 of 255. The strip colors below have six digits and so carry no alpha.
    /// </summary>
    [ObservableProperty]
    public partial string ThemeDraftBackgroundOverlayColorHex { get; set; } = "#E6000000";
    [ObservableProperty]
    public partial int ThemeDraftPadding { get; set; } = 100;
    [ObservableProperty]
    public partial string ThemeDraftMainTextFontStyle { get; set; } = "Normal";
    [ObservableProperty]
    public partial string ThemeDraftMainTextTextDecoration { get; set; } = "None";
    [ObservableProperty]
    public partial string ThemeDraftMainTextTransform { get; set; } = "None";
    [ObservableProperty]
    public partial string ThemeDraftMainTextStripStyle { get; set; } = "None";
    [ObservableProperty]
    public partial string ThemeDraftMainTextStripPrimaryHex { get; set; } = "#00FFF7";
    [ObservableProperty]
    public partial string ThemeDraftMainTextStripSecondaryHex { get; set; } = "#FF2BFF";
    [ObservableProperty]
    public partial string ThemeDraftMainTextStripGradientType { get; set; } = "Linear";
    [ObservableProperty]
    public partial string ThemeDraftMainTextStripGradientDirection { get; set; } = "LeftToRight";
    [ObservableProperty]
    public partial int ThemeDraftMainTextStripRadius { get; set; } = 18;
    /// <summary>
    /// The four per-corner radii below start at the same 18 as the shared radius, so the default
    /// shape is uniform whether or not the corners are unlinked.
    /// </summary>
    [ObservableProperty]
    public partial bool ThemeDraftMainTextStripRadiusUnlinked { get; set; } = false;
    [ObservableProperty]
    public partial int ThemeDraftMainTextStripRadiusTopLeft { get; set; } = 18;
    [ObservableProperty]
    public partial int ThemeDraftMainTextStripRadiusTopRight { get; set; } = 18;
    [ObservableProperty]
    public partial int ThemeDraftMainTextStripRadiusBottomRight { get; set; } = 18;
    [ObservableProperty]
    public partial int ThemeDraftMainTextStripRadiusBottomLeft { get; set; } = 18;
    [ObservableProperty]
    public partial int ThemeDraftMainTextStripBorderWidth { get; set; } = 1;
    [ObservableProperty]
    public partial string ThemeDraftMainTextStripBorderHex { get; set; } = "#FFFFFF";
    [ObservableProperty]
    public partial bool ThemeDraftMainTextStripFullWidth { get; set; } = false;
    [ObservableProperty]
    public partial string ThemeDraftMainTextStripInAnimation { get; set; } = "Cascade";
    [ObservableProperty]
    public partial string ThemeDraftMainTextStripLoopAnimation { get; set; } = "None";
    /// <summary>
    /// Going by their names, the timing values are whole milliseconds. Both start delays default to
    /// 0, so neither the in nor the loop animation is held back.
    /// </summary>
    [ObservableProperty]
    public partial int ThemeDraftMainStripAnimationDurationMs { get; set; } = 450;
    [ObservableProperty]
    public partial int ThemeDraftMainStripAnimationIntensity { get; set; } = 50;
    [ObservableProperty]
    public partial int ThemeDraftMainStripInStartDelayMs { get; set; } = 0;
    [ObservableProperty]
    public partial int ThemeDraftMainStripLoopStartDelayMs { get; set; } = 0;
    /// <summary>
    /// Line spacing is the only double among these properties, so it can take fractional values.
    /// The four text paddings start at 0 on every side.
    /// </summary>
    [ObservableProperty]
    public partial double ThemeDraftMainTextLineSpacing { get; set; } = 1;
    [ObservableProperty]
    public partial int ThemeDraftMainTextPaddingTop { get; set; } = 0;
    [ObservableProperty]
    public partial int ThemeDraftMainTextPaddingRight { get; set; } = 0;
    [ObservableProperty]
    public partial int ThemeDraftMainTextPaddingBottom { get; set; } = 0;
    [ObservableProperty]
    public partial int ThemeDraftMainTextPaddingLeft { get; set; } = 0;
}
