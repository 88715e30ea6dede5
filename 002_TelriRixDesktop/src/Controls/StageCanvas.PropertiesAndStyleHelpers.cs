/*
 * Holds the StageCanvas styled properties and the static helpers the rest of the control draws on.
 * Three comparison methods check two StageCanvasState snapshots: one for displayed content, one
 * for content-animation settings and one for strip-animation settings. StopAllAnimations cancels
 * every animation token source and loop timer, puts the animated parts back to full opacity with
 * no transform, and then recomputes _hasActiveAnimations through RefreshAnimationFlag. Because of
 * that, the flag has to be refreshed whenever those fields change. The remaining helpers turn
 * loosely formatted style strings and numbers into Avalonia brushes, corner radii, effects, font
 * values, alignments and text decorations, using defaults for blank or unrecognised input.
 */
using System;
using System.Net.Http;
using System.Globalization;
using System.Threading;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using TelriRix.Desktop.Models;

namespace TelriRix.Desktop.Controls;

public partial class StageCanvas : UserControl
{
    /// <summary>
    /// The canvas renders whatever snapshot is assigned here, and it starts as
    /// StageCanvasState.Empty until a state is bound.
    /// </summary>
    public static readonly StyledProperty<StageCanvasState> StateProperty =
        AvaloniaProperty.Register<StageCanvas, StageCanvasState>(nameof(State), StageCanvasState.Empty);

    public static readonly StyledProperty<bool> IsThemeEditorInteractiveProperty =
        AvaloniaProperty.Register<StageCanvas, bool>(nameof(IsThemeEditorInteractive), false);

    public static readonly StyledProperty<string> EditorSelectedTargetProperty =
        AvaloniaProperty.Register<StageCanvas, string>(nameof(EditorSelectedTarget), "Background");

    public static readonly StyledProperty<Stretch> BackgroundImageStretchProperty =
        AvaloniaProperty.Register<StageCanvas, Stretch>(nameof(BackgroundImageStretch), Stretch.UniformToFill);

    /// <summary>
    /// Being static, this one client is shared by every StageCanvas instance.
    /// </summary>
    private static readonly HttpClient ImageHttpClient = new HttpClient();

    /// <summary>
    /// DisplayType, ReferencePosition and LyricsRenderMode are compared ignoring case, so "Lyrics"
    /// to "lyrics" is not a change. The text fields are compared ordinally, so a case-only edit to
    /// Text or a trail line does count.
    /// </summary>
    private static bool IsContentChanged(StageCanvasState previous, StageCanvasState next)
    {
        return !string.Equals(previous.DisplayType, next.DisplayType, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(previous.Text, next.Text, StringComparison.Ordinal)
            || !string.Equals(previous.Reference, next.Reference, StringComparison.Ordinal)
            || !string.Equals(previous.Version, next.Version, StringComparison.Ordinal)
            || previous.ReferenceEnabled != next.ReferenceEnabled
            || previous.ShowVerseNumber != next.ShowVerseNumber
            || !string.Equals(previous.ReferencePosition, next.ReferencePosition, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(previous.LyricsRenderMode, next.LyricsRenderMode, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(previous.TrailPreviousLine, next.TrailPreviousLine, StringComparison.Ordinal)
            || !string.Equals(previous.TrailCurrentLine, next.TrailCurrentLine, StringComparison.Ordinal)
            || !string.Equals(previous.TrailNextLine, next.TrailNextLine, StringComparison.Ordinal);
    }

    /// <summary>
    /// Only the content transition name, its duration and its intensity are compared here, and the
    /// name ignores case.
    /// </summary>
    private static bool IsContentAnimationSettingsChanged(StageCanvasState previous, StageCanvasState next)
    {
        return !string.Equals(previous.ContentTransition, next.ContentTransition, StringComparison.OrdinalIgnoreCase)
            || previous.ContentAnimationDurationMs != next.ContentAnimationDurationMs
            || previous.ContentAnimationIntensity != next.ContentAnimationIntensity;
    }

    /// <summary>
    /// Covers both the main strip and the reference strip. Any one differing preset, duration,
    /// intensity or start delay returns true.
    /// </summary>
    private static bool IsStripAnimationSettingsChanged(StageCanvasState previous, StageCanvasState next)
    {
        return !string.Equals(previous.MainTextStripInAnimation, next.MainTextStripInAnimation, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(previous.MainTextStripLoopAnimation, next.MainTextStripLoopAnimation, StringComparison.OrdinalIgnoreCase)
            || previous.MainStripAnimationDurationMs != next.MainStripAnimationDurationMs
            || previous.MainStripAnimationIntensity != next.MainStripAnimationIntensity
            || previous.MainStripInStartDelayMs != next.MainStripInStartDelayMs
            || previous.MainStripLoopStartDelayMs != next.MainStripLoopStartDelayMs
            || !string.Equals(previous.ReferenceStripInAnimation, next.ReferenceStripInAnimation, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(previous.ReferenceStripLoopAnimation, next.ReferenceStripLoopAnimation, StringComparison.OrdinalIgnoreCase)
            || previous.ReferenceStripAnimationDurationMs != next.ReferenceStripAnimationDurationMs
            || previous.ReferenceStripAnimationIntensity != next.ReferenceStripAnimationIntensity
            || previous.ReferenceStripInStartDelayMs != next.ReferenceStripInStartDelayMs
            || previous.ReferenceStripLoopStartDelayMs != next.ReferenceStripLoopStartDelayMs;
    }

    /// <summary>
    /// Both conditions must hold, ignoring case. A lyrics state in any other render mode, or a
    /// "trail" mode with a non-lyrics display type, is not trail mode.
    /// </summary>
    private static bool IsTrailMode(StageCanvasState state)
    {
        return string.Equals(state.DisplayType, "lyrics", StringComparison.OrdinalIgnoreCase)
            && string.Equals(state.LyricsRenderMode, "trail", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Walks up the visual tree to the first Viewbox that has a positive width. A Viewbox with zero
    /// width is skipped and the search goes on upward. With no such ancestor, the unscaled 18 is
    /// returned.
    /// </summary>
    private double ComputeTrailBlurRadius()
    {
        for (Visual? ancestor = this.GetVisualParent(); ancestor is not null; ancestor = ancestor.GetVisualParent())
        {
            if (ancestor is Viewbox viewbox && viewbox.Bounds.Width > 0)
            {
                // The width is taken relative to 1920. For example, a 960-wide Viewbox with
                // RenderScaling 2 gives 18 × 0.5 × 2 = 18, and a 1920-wide one at scaling 1.5
                // gives 27.
                double viewboxScale = viewbox.Bounds.Width / 1920.0;
                double windowScale = TopLevel.GetTopLevel(this)?.RenderScaling ?? 1.0;
                return 18.0 * viewboxScale * windowScale;
            }
        }

        return 18.0;
    }

    /// <summary>
    /// The environment variable is read on every call. Only "1" or "true" in any case enables
    /// reduced motion, and an unset variable (null) or any other text returns false.
    /// </summary>
    private static bool ShouldReduceMotion()
    {
        string? value = Environment.GetEnvironmentVariable("TELRIRIX_REDUCE_MOTION");
        return string.Equals(value, "1", StringComparison.OrdinalIgnoreCase)
            || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The source is taken by ref so the caller's field is set to null, which makes a second call
    /// on the same field a no-op.
    /// </summary>
    private static void CancelAnimation(ref CancellationTokenSource? cts)
    {
        if (cts is null)
        {
            return;
        }

        // Any exception from Cancel, such as one thrown by a registered callback, is swallowed so
        // that Dispose and the null assignment still run.
        try
        {
            cts.Cancel();
        }
        catch
        {
        }

        cts.Dispose();
        cts = null;
    }

    /// <summary>
    /// Token sources are cancelled first, then the loop timers are stopped and their preset,
    /// duration and intensity go back to "none", 100 and 100.
    /// </summary>
    private void StopAllAnimations()
    {
        CancelAnimation(ref _contentTransitionCts);
        CancelAnimation(ref _trailTransitionCts);
        CancelAnimation(ref _mainStripInCts);
        CancelAnimation(ref _referenceStripInCts);
        CancelAnimation(ref _mainStripLoopDelayCts);
        CancelAnimation(ref _referenceStripLoopDelayCts);

        _mainStripLoopTimer?.Stop();
        _mainStripLoopTimer = null;
        _mainStripLoopPreset = "none";
        _mainStripLoopDurationPct = 100;
        _mainStripLoopIntensityPct = 100;
        // ResetLoopVisualState needs the target, so it runs before the reference is cleared.
        if (_mainStripLoopTarget is not null)
        {
            ResetLoopVisualState(_mainStripLoopTarget);
        }
        _mainStripLoopTarget = null;

        _referenceStripLoopTimer?.Stop();
        _referenceStripLoopTimer = null;
        _trailLineLoopTimer?.Stop();
        _trailLineLoopTimer = null;
        _trailLineLoopPhase = 0;
        _referenceStripLoopPreset = "none";
        _referenceStripLoopDurationPct = 100;
        _referenceStripLoopIntensityPct = 100;
        if (_referenceStripLoopTarget is not null)
        {
            ResetLoopVisualState(_referenceStripLoopTarget);
        }
        _referenceStripLoopTarget = null;

        // Restores the opacity, transform and effect that an animation cancelled mid-way may have
        // left on each part.
        PART_ContentStack.Opacity = 1;
        PART_TrailContainer.Opacity = 1;
        PART_TrailContainer.RenderTransform = null;
        PART_TrailPreviousText.RenderTransform = null;
        PART_TrailCurrentText.RenderTransform = null;
        PART_TrailNextText.RenderTransform = null;
        PART_TrailPreviousText.Opacity = 1;
        PART_TrailCurrentText.Opacity = 1;
        PART_TrailNextText.Opacity = 1;
        PART_TrailCurrentText.Effect = null;
        PART_MainContainer.Opacity = 1;
        PART_RefAboveContainer.Opacity = 1;
        PART_RefBelowContainer.Opacity = 1;
        PART_MainContainer.RenderTransform = null;
        PART_RefAboveContainer.RenderTransform = null;
        PART_RefBelowContainer.RenderTransform = null;

        // Runs last so it sees every token source and timer already cleared, which leaves the flag
        // false.
        RefreshAnimationFlag();
    }

    /// <summary>
    /// For example, " Fade " becomes "fade". A blank value returns the fallback exactly as given,
    /// not lowercased.
    /// </summary>
    private static string NormalizePreset(string? value, string fallback)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return fallback;
        }

        return value.Trim().ToLowerInvariant();
    }

    /// <summary>
    /// The percentage is clamped to 50–200, so a base of 400 ms at 300% gives 800 ms and at 25%
    /// gives 200 ms. The Max keeps the result at least 1 ms, even for a base of 0.
    /// </summary>
    private static int ScaleDuration(int baseDurationMs, int durationPct)
    {
        double factor = Math.Clamp(durationPct, 50, 200) / 100.0;
        return Math.Max(1, (int)Math.Round(baseDurationMs * factor));
    }

    /// <summary>
    /// Uses the same 50–200 clamp as ScaleDuration but sets no floor. For example, 10 at 150% gives
    /// 15, and a base of 0 stays 0.
    /// </summary>
    private static double ScaleByIntensity(double baseValue, double intensityPct)
    {
        double factor = Math.Clamp(intensityPct, 50d, 200d) / 100.0;
        return baseValue * factor;
    }

    /// <summary>
    /// A token source counts as active just by being non-null. A timer counts only while it is
    /// enabled, so a stopped timer still held in its field does not count.
    /// </summary>
    private void RefreshAnimationFlag()
    {
        _hasActiveAnimations = _contentTransitionCts is not null
            || _trailTransitionCts is not null
            || _mainStripInCts is not null
            || _referenceStripInCts is not null
            || _mainStripLoopDelayCts is not null
            || _referenceStripLoopDelayCts is not null
            || (_mainStripLoopTimer?.IsEnabled ?? false)
            || (_referenceStripLoopTimer?.IsEnabled ?? false)
            || (_trailLineLoopTimer?.IsEnabled ?? false);
    }

    /// <summary>
    /// The corner radius and border are applied whatever the style. A null or unknown style falls
    /// to the default arm and leaves no background.
    /// </summary>
    private static void ApplyStripBackground(
        Border container,
        string style,
        string primaryHex,
        string secondaryHex,
        string gradientType,
        string gradientDirection,
        int linkedRadius,
        bool unlinkedRadius,
        int topLeft,
        int topRight,
        int bottomRight,
        int bottomLeft,
        int borderWidth,
        string borderHex)
    {
        string normalized = (style ?? "None").Trim().ToLowerInvariant();

        container.CornerRadius = ResolveCornerRadius(linkedRadius, unlinkedRadius, topLeft, topRight, bottomRight, bottomLeft);

        // The border width is limited to 0–30. A border brush is created only for a positive
        // width, so a width of 0 leaves no brush.
        int safeBorderWidth = Math.Clamp(borderWidth, 0, 30);
        container.BorderThickness = new Thickness(safeBorderWidth);
        container.BorderBrush = safeBorderWidth > 0
            ? new SolidColorBrush(ParseColor(borderHex, "#00000000"))
            : null;

        // "solid" and "fullwidth" give the same solid brush. Gradients use 90 degrees when the
        // direction can't be read, which runs left to right.
        container.Background = normalized switch
        {
            "solid" or "fullwidth" => new SolidColorBrush(ParseColor(primaryHex, "#80000000")),
            "gradient" => BuildGradientFill(primaryHex, secondaryHex, gradientType, gradientDirection, 90d),
            _ => null
        };
    }

    /// <summary>
    /// When the radius is linked, one clamped value is used for all four corners. Otherwise each
    /// corner is clamped to 0–200 on its own.
    /// </summary>
    private static CornerRadius ResolveCornerRadius(
        int linkedRadius,
        bool unlinkedRadius,
        int topLeft,
        int topRight,
        int bottomRight,
        int bottomLeft)
    {
        if (!unlinkedRadius)
        {
            int safe = Math.Clamp(linkedRadius, 0, 200);
            return new CornerRadius(safe);
        }

        return new CornerRadius(
            Math.Clamp(topLeft, 0, 200),
            Math.Clamp(topRight, 0, 200),
            Math.Clamp(bottomRight, 0, 200),
            Math.Clamp(bottomLeft, 0, 200));
    }

    /// <summary>
    /// A blank or unknown gradient type is built as linear. Both colors fall back to fixed defaults
    /// if they can't be parsed.
    /// </summary>
    private static IBrush BuildGradientFill(
        string primaryHex,
        string secondaryHex,
        string gradientType,
        string direction,
        double fallbackAngle)
    {
        var start = ParseColor(primaryHex, "#80000000");
        var end = ParseColor(secondaryHex, "#00000000");
        string type = string.IsNullOrWhiteSpace(gradientType)
            ? "linear"
            : gradientType.Trim().ToLowerInvariant();
        double angle = ParseGradientAngle(direction, fallbackAngle);

        if (type == "radial")
        {
            // The radial center is shifted 0.18 toward the angle and clamped to 0.1–0.9. For
            // example, 90 degrees gives a center of (0.68, 0.5) and 0 degrees gives (0.5, 0.32).
            double radians = angle * Math.PI / 180d;
            double centerX = Math.Clamp(0.5 + (Math.Sin(radians) * 0.18), 0.1, 0.9);
            double centerY = Math.Clamp(0.5 - (Math.Cos(radians) * 0.18), 0.1, 0.9);

            var radialGradients = new RadialGradientBrush
            {
                Center = new RelativePoint(centerX, centerY, RelativeUnit.Relative),
                RadiusX = new RelativeScalar(0.78, RelativeUnit.Relative),
                RadiusY = new RelativeScalar(0.78, RelativeUnit.Relative)
            };
            radialGradients.GradientStops.Add(new GradientStop(start, 0));
            radialGradients.GradientStops.Add(new GradientStop(end, 1));
            return radialGradients;
        }

        if (type == "conical")
        {
            // The conic brush is centered and takes the parsed angle directly as its start angle.
            var conicGradients = new ConicGradientBrush
            {
                Center = new RelativePoint(0.5, 0.5, RelativeUnit.Relative),
                Angle = angle
            };
            conicGradients.GradientStops.Add(new GradientStop(start, 0));
            conicGradients.GradientStops.Add(new GradientStop(end, 1));
            return conicGradients;
        }

        var linearGradients = new LinearGradientBrush();
        linearGradients.GradientStops.Add(new GradientStop(start, 0));
        linearGradients.GradientStops.Add(new GradientStop(end, 1));
        // Linear points are worked out from the raw direction, which goes through
        // ParseGradientAngle a second time with the same fallback.
        var (startPoint, endPoint) = ResolveGradientPoints(direction, fallbackAngle);
        linearGradients.StartPoint = startPoint;
        linearGradients.EndPoint = endPoint;
        return linearGradients;
    }

    /// <summary>
    /// An angle of 0 points up and 90 points right, which is why dirY is the negated cosine.
    /// Dividing by the larger component stretches the line so it reaches the edges of the unit box.
    /// </summary>
    private static (RelativePoint Start, RelativePoint End) ResolveGradientPoints(string? direction, double fallbackAngle)
    {
        double angle = ParseGradientAngle(direction, fallbackAngle);

        double radians = angle * Math.PI / 180d;
        double dirX = Math.Sin(radians);
        double dirY = -Math.Cos(radians);
        double scale = Math.Max(Math.Abs(dirX), Math.Abs(dirY));
        // Guards the division below against a zero divisor.
        if (scale < 0.00001)
        {
            scale = 1d;
        }

        // For example, at 90 degrees dirX is 1 and dirY is about 0, so the points are (0, 0.5) to
        // (1, 0.5). At 135 degrees both components are about 0.707, which gives corner to corner,
        // (0, 0) to (1, 1).
        double halfX = 0.5 / scale;
        double halfY = 0.5 / scale;

        double startX = 0.5 - (dirX * halfX);
        double startY = 0.5 - (dirY * halfY);
        double endX = 0.5 + (dirX * halfX);
        double endY = 0.5 + (dirY * halfY);

        return (
            new RelativePoint(startX, startY, RelativeUnit.Relative),
            new RelativePoint(endX, endY, RelativeUnit.Relative));
    }

    /// <summary>
    /// Keywords are matched after trimming and lowercasing. Only the six listed phrases are
    /// recognised, so "to top right" goes on to the "deg" parse, fails, and returns the fallback.
    /// </summary>
    private static double ParseGradientAngle(string? direction, double fallbackAngle)
    {
        if (string.IsNullOrWhiteSpace(direction))
        {
            return fallbackAngle;
        }

        string normalized = direction.Trim().ToLowerInvariant();
        double angle = normalized switch
        {
            "to top" => 0d,
            "to right" => 90d,
            "to bottom" => 180d,
            "to left" => 270d,
            "to bottom right" => 135d,
            "to bottom left" => 225d,
            _ => double.NaN
        };

        if (!double.IsNaN(angle))
        {
            return angle;
        }

        if (TryParseGradientAngleDegrees(normalized, out double parsedAngle))
        {
            return parsedAngle;
        }

        return fallbackAngle;
    }

    /// <summary>
    /// The value must end in "deg" and the rest must parse in invariant culture. The result is
    /// wrapped into 0–360, so "-90deg" gives 270 and "450deg" gives 90. A bare "deg" leaves an
    /// empty number, fails to parse and returns false.
    /// </summary>
    private static bool TryParseGradientAngleDegrees(string value, out double angle)
    {
        angle = 0;
        if (!value.EndsWith("deg", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        string number = value[..^3].Trim();
        if (!double.TryParse(number, NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed))
        {
            return false;
        }

        double normalized = parsed % 360d;
        if (normalized < 0)
        {
            normalized += 360d;
        }

        angle = normalized;
        return true;
    }

    /// <summary>
    /// A disabled shadow returns null, which removes any effect. Otherwise the blur, depth and
    /// direction are passed through unchanged, and only the color has a fallback.
    /// </summary>
    private static IEffect? BuildShadowEffect(bool enabled, string colorHex, double blur, double depth, double direction)
    {
        if (!enabled)
        {
            return null;
        }

        return new DropShadowDirectionEffect
        {
            Color = ParseColor(colorHex, "#80000000"),
            BlurRadius = blur,
            ShadowDepth = depth,
            Direction = direction
        };
    }

    /// <summary>
    /// Only "italic", in any case, gives italic. Anything else, including null, gives normal.
    /// </summary>
    private static FontStyle ToFontStyle(string style)
    {
        return string.Equals(style, "italic", StringComparison.OrdinalIgnoreCase)
            ? FontStyle.Italic
            : FontStyle.Normal;
    }

    /// <summary>
    /// Only exact hundreds from 100 to 900 are mapped. Values in between, such as 450, give Normal.
    /// </summary>
    private static FontWeight ToFontWeight(int weight)
    {
        return weight switch
        {
            100 => FontWeight.Thin,
            200 => FontWeight.ExtraLight,
            300 => FontWeight.Light,
            400 => FontWeight.Normal,
            500 => FontWeight.Medium,
            600 => FontWeight.SemiBold,
            700 => FontWeight.Bold,
            800 => FontWeight.ExtraBold,
            900 => FontWeight.Black,
            _ => FontWeight.Normal
        };
    }

    /// <summary>
    /// A null or unrecognised value centers the text.
    /// </summary>
    private static TextAlignment ToTextAlignment(string? align)
    {
        return align?.Trim().ToLowerInvariant() switch
        {
            "left" => TextAlignment.Left,
            "right" => TextAlignment.Right,
            "justify" => TextAlignment.Justify,
            _ => TextAlignment.Center
        };
    }

    /// <summary>
    /// A null or unrecognised anchor centers horizontally.
    /// </summary>
    private static HorizontalAlignment ToHorizontalAnchor(string? anchor)
    {
        return anchor?.Trim().ToLowerInvariant() switch
        {
            "left" => HorizontalAlignment.Left,
            "right" => HorizontalAlignment.Right,
            _ => HorizontalAlignment.Center
        };
    }

    /// <summary>
    /// A null or unrecognised anchor centers vertically.
    /// </summary>
    private static VerticalAlignment ToVerticalAnchor(string? anchor)
    {
        return anchor?.Trim().ToLowerInvariant() switch
        {
            "top" => VerticalAlignment.Top,
            "bottom" => VerticalAlignment.Bottom,
            _ => VerticalAlignment.Center
        };
    }

    /// <summary>
    /// A null, "none" or unknown value returns null, which removes decorations. Plain underline and
    /// strikethrough use the shared built-in collections, while the other styles are built fresh on
    /// each call.
    /// </summary>
    private static TextDecorationCollection? ToTextDecorations(string? value)
    {
        return value?.Trim().ToLowerInvariant() switch
        {
            "underline" => TextDecorations.Underline,
            "underline dotted" => BuildDottedUnderline(),
            "underline dashed" => BuildDashedUnderline(),
            "underline double" => BuildDoubleUnderline(),
            "overline" => BuildOverline(),
            "line-through" => TextDecorations.Strikethrough,
            _ => null
        };
    }

    /// <summary>
    /// Both lines are 2 px thick. The second is offset by 0.07 em, so at a 40 px font the two lines
    /// sit 2.8 px apart.
    /// </summary>
    private static TextDecorationCollection BuildDoubleUnderline()
    {
        var first = new TextDecoration
        {
            Location = TextDecorationLocation.Underline,
            StrokeThickness = 2,
            StrokeThicknessUnit = TextDecorationUnit.Pixel
        };

        var second = new TextDecoration
        {
            Location = TextDecorationLocation.Underline,
            StrokeThickness = 2,
            StrokeThicknessUnit = TextDecorationUnit.Pixel,
            StrokeOffset = 0.07,
            StrokeOffsetUnit = TextDecorationUnit.FontRenderingEmSize
        };

        return new TextDecorationCollection { first, second };
    }

    /// <summary>
    /// A single 3 px line above the text.
    /// </summary>
    private static TextDecorationCollection BuildOverline()
    {
        var first = new TextDecoration
        {
            Location = TextDecorationLocation.Overline,
            StrokeThickness = 3,
            StrokeThicknessUnit = TextDecorationUnit.Pixel
        };

        return new TextDecorationCollection { first };
    }

    /// <summary>
    /// The thickness scales with the font at 0.08 em. Short dashes and gaps in a 1 to 1.5 ratio
    /// draw it as dots.
    /// </summary>
    private static TextDecorationCollection BuildDottedUnderline()
    {
        var first = new TextDecoration
        {
            Location = TextDecorationLocation.Underline,
            StrokeThickness = 0.08,
            StrokeThicknessUnit = TextDecorationUnit.FontRenderingEmSize,
            StrokeDashArray = new AvaloniaList<double> { 1, 1.5 }
        };

        return new TextDecorationCollection { first };
    }

    /// <summary>
    /// Slightly thinner than the dotted style at 0.06 em, with dashes twice as long as their gaps.
    /// </summary>
    private static TextDecorationCollection BuildDashedUnderline()
    {
        var first = new TextDecoration
        {
            Location = TextDecorationLocation.Underline,
            StrokeThickness = 0.06,
            StrokeThicknessUnit = TextDecorationUnit.FontRenderingEmSize,
            StrokeDashArray = new AvaloniaList<double> { 4, 2 }
        };

        return new TextDecorationCollection { first };
    }

    /// <summary>
    /// A blank value parses the fallback directly, and any parse failure, such as "#zz", also
    /// returns the fallback color.
    /// </summary>
    private static Color ParseColor(string? hex, string fallback)
    {
        try
        {
            return Color.Parse(string.IsNullOrWhiteSpace(hex) ? fallback : hex);
        }
        catch
        {
            return Color.Parse(fallback);
        }
    }

    /// <summary>
    /// A blank value or "inherit", in any case, becomes "Inter", and any other family name is
    /// returned untouched.
    /// </summary>
    private static string FallbackFont(string? value)
    {
        return string.IsNullOrWhiteSpace(value) || string.Equals(value, "inherit", StringComparison.OrdinalIgnoreCase)
            ? "Inter"
            : value;
    }
}
