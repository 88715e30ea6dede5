/*
 * Renders the stage's reference and version labels, builds a signature string for main-text
 * fitting, and runs animated transitions between content states. Each transition kind keeps its
 * own cancellation source in a field. Starting a transition cancels the previous source, stores
 * the new one, then launches the async run without awaiting it. When a run ends, its finally block
 * restores opacity and transforms. Only the run whose source is still stored disposes and clears
 * that field, so a cancelled older run cannot discard a newer one's source. Trail transitions are
 * started from the content transition and resume the trail line loop only when they finish
 * uncancelled.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using TelriRix.Desktop.Models;

namespace TelriRix.Desktop.Controls;

/// <summary>
/// Custom stage renderer that renders verse/caption text
/// using native Avalonia controls.
/// </summary>
public partial class StageCanvas : UserControl
{
    /// <summary>
    /// Builds a key from every input that affects how the main text fits, so two calls with equal
    /// inputs give the same string. Doubles are formatted with two decimals, so widths 1280.004 and
    /// 1280.001 both become "1280.00" and count as unchanged.
    /// </summary>
    private string BuildMainTextFitSignature(
        StageCanvasState state,
        double availableWidth,
        double maxMainHeight,
        double referenceHeight,
        double versionHeight,
        double themeMainFont)
    {
        // Null strings become empty so the joined key keeps the same field positions whichever
        // values are missing.
        return string.Join(
        "|",
        state.Text ?? string.Empty,
        state.Reference ?? string.Empty,
        state.Version ?? string.Empty,
        state.DisplayType ?? string.Empty,
        state.MainTextFontFamily ?? string.Empty,
        state.MainTextFontStyle ?? string.Empty,
        state.MainTextFontWeight,
        state.MainTextAlign ?? string.Empty,
        state.MainTextLineSpacing.ToString("F2"),
        state.MainTextPaddingTop,
        state.MainTextPaddingRight,
        state.MainTextPaddingBottom,
        state.MainTextPaddingLeft,
        state.MainTextMarginTop,
        state.MainTextMarginRight,
        state.MainTextMarginBottom,
        state.MainTextMarginLeft,
        state.MainTextStripFullWidth,
        state.MainTextStripBorderWidth,
        state.ReferenceFontSize,
        state.ReferenceLineSpacing.ToString("F2"),
        state.ReferencePaddingTop,
        state.ReferencePaddingRight,
        state.ReferencePaddingBottom,
        state.ReferencePaddingLeft,
        state.ReferenceMarginTop,
        state.ReferenceMarginRight,
        state.ReferenceMarginBottom,
        state.ReferenceMarginLeft,
        state.ReferenceStripFullWidth,
        state.ReferencePosition ?? string.Empty,
        state.ShowVerseNumber,
        state.WrapLongLyricsLines,
        state.IsThemeThumbnail,
        state.VersionFontSize,
        state.PaddingLeft,
        state.PaddingTop,
        state.PaddingRight,
        state.PaddingBottom,
        availableWidth.ToString("F2"),
        maxMainHeight.ToString("F2"),
        referenceHeight.ToString("F2"),
        versionHeight.ToString("F2"),
        themeMainFont.ToString("F2"));
    }

    #region Reference & Version Rendering

    /// <summary>
    /// Picks the reference text, chooses the container above or below the main text, and styles
    /// both containers so either one is ready when it is shown.
    /// </summary>
    private void UpdateReferenceText(StageCanvasState state)
    {
        // Bible Verse Representation: For verses, combine reference and version
        // e.g. "John 3:16 (NIV)"
        var textOut = state.Reference;
        // Only verses fold the version into the reference, and only when both parts are non-blank;
        // otherwise the bare reference is used.
        if (string.Equals(state.DisplayType, "verse", System.StringComparison.OrdinalIgnoreCase) &&
            !string.IsNullOrWhiteSpace(state.Reference) &&
            !string.IsNullOrWhiteSpace(state.Version))
        {
            textOut = $"{state.Reference} ({state.Version})";
        }

        // A disabled reference or blank text hides both containers, because isAbove and isBelow
        // both stay false.
        var hasText = state.ReferenceEnabled && !string.IsNullOrWhiteSpace(textOut);
        var isAbove = hasText && string.Equals(state.ReferencePosition, "above", System.StringComparison.OrdinalIgnoreCase);
        // Any position other than "above", including null or unknown values, places the reference
        // below.
        var isBelow = hasText && !isAbove;

        PART_RefAboveContainer.IsVisible = isAbove;
        PART_RefBelowContainer.IsVisible = isBelow;

        // Both text blocks get the same text even though at most one is visible, so changing the
        // position only toggles visibility.
        var transformedText = ApplyTextTransform(textOut ?? string.Empty, state.ReferenceTextTransform);
        PART_RefAboveText.Text = transformedText;
        PART_RefBelowText.Text = transformedText;

        ApplyReferenceStyle(PART_RefAboveContainer, PART_RefAboveText, state);
        ApplyReferenceStyle(PART_RefBelowContainer, PART_RefBelowText, state);
    }

    /// <summary>
    /// Applies colour, font, shadow, padding, margin, strip width and strip background to one
    /// reference container and its text block.
    /// </summary>
    private void ApplyReferenceStyle(Border container, TextBlock textBlock, StageCanvasState state)
    {
        // Unparseable or missing colours fall back to the default passed to ParseColor.
        textBlock.Foreground = new SolidColorBrush(ParseColor(state.ReferenceColorHex, "#FFD700"));
        // Font size is held to 10–260, and line height is that size times the spacing held to
        // 0.8–2.5; for example, size 40 with spacing 3.0 gives 40 × 2.5 = 100.
        textBlock.FontSize = System.Math.Clamp(state.ReferenceFontSize, 10, 260);
        textBlock.LineHeight = System.Math.Max(0, textBlock.FontSize * System.Math.Clamp(state.ReferenceLineSpacing, 0.8, 2.5));
        textBlock.FontWeight = ToFontWeight(state.ReferenceFontWeight);
        textBlock.FontFamily = new FontFamily(FallbackFont(state.ReferenceFontFamily));
        textBlock.FontStyle = ToFontStyle(state.ReferenceFontStyle);
        textBlock.TextDecorations = ToTextDecorations(state.ReferenceTextDecoration);
        textBlock.TextAlignment = ToTextAlignment(state.ReferenceTextAlign);
        textBlock.Effect = BuildShadowEffect(
            state.ReferenceShadowEnabled,
            state.ReferenceShadowColorHex,
            state.ReferenceShadowBlur,
            state.ReferenceShadowDepth,
            state.ReferenceShadowDirection);

        // Text padding
        textBlock.Margin = new Thickness(
            state.ReferencePaddingLeft,
            state.ReferencePaddingTop,
            state.ReferencePaddingRight,
            state.ReferencePaddingBottom);

        // Container Margins
        container.Margin = new Thickness(
            state.ReferenceMarginLeft,
            state.ReferenceMarginTop,
            state.ReferenceMarginRight,
            state.ReferenceMarginBottom);

        // Strip width and background are applied after the container margin is set, and the
        // margins are also passed in explicitly.
        ApplyStripWidth(
            container, state.ReferenceStripFullWidth, 
            state.ReferenceMarginLeft, state.ReferenceMarginRight, 
            state.ReferenceTextAlign, state);

        ApplyStripBackground(
            container,
            state.ReferenceStripStyle,
            state.ReferenceStripPrimaryHex,
            state.ReferenceStripSecondaryHex,
            state.ReferenceStripGradientType,
            state.ReferenceStripGradientDirection,
            state.ReferenceStripRadius,
            state.ReferenceStripRadiusUnlinked,
            state.ReferenceStripRadiusTopLeft,
            state.ReferenceStripRadiusTopRight,
            state.ReferenceStripRadiusBottomRight,
            state.ReferenceStripRadiusBottomLeft,
            state.ReferenceStripBorderWidth,
            state.ReferenceStripBorderHex);
    }

    /// <summary>
    /// Returns the text unchanged unless the transform is "uppercase" (case-insensitive); a null
    /// transform also leaves it unchanged.
    /// </summary>
    private static string ApplyTextTransform(string text, string transform)
    {
        // Null or empty text is returned as is, so the caller's null check still decides what is
        // shown.
        if (string.IsNullOrEmpty(text))
        {
            return text;
        }

        if (!string.Equals(transform, "uppercase", System.StringComparison.OrdinalIgnoreCase))
        {
            return text;
        }

        // Uppercasing uses the current culture, so the result can differ between system locales.
        return text.ToUpper(System.Globalization.CultureInfo.CurrentCulture);
    }

    #endregion

    #region Version Rendering

    /// <summary>
    /// Shows the version as its own label for non-verse content; for verses it is hidden because
    /// UpdateReferenceText already folds it into the reference line.
    /// </summary>
    private void UpdateVersionText(StageCanvasState state)
    {
        // In verse mode, a blank reference means the version appears on neither label.
        if (string.Equals(state.DisplayType, "verse", System.StringComparison.OrdinalIgnoreCase))
        {
            PART_VersionContainer.IsVisible = false;
            PART_VersionText.Text = string.Empty;
            return;
        }

        // Styling below runs even when the version is blank and hidden, so the label is ready once
        // text arrives.
        var hasText = !string.IsNullOrWhiteSpace(state.Version);
        PART_VersionContainer.IsVisible = hasText;
        PART_VersionText.Text = state.Version ?? string.Empty;
        
        // Version font size is held to 10–220, a lower ceiling than the reference's 260.
        PART_VersionText.Foreground = new SolidColorBrush(ParseColor(state.VersionColorHex, "#D1D5DB"));
        PART_VersionText.FontSize = System.Math.Clamp(state.VersionFontSize, 10, 220);
        PART_VersionText.FontWeight = ToFontWeight(state.VersionFontWeight);
        PART_VersionText.FontFamily = new FontFamily(FallbackFont(state.VersionFontFamily));
        PART_VersionText.FontStyle = ToFontStyle(state.VersionFontStyle);
        PART_VersionText.TextDecorations = ToTextDecorations(state.VersionTextDecoration);
        PART_VersionText.TextAlignment = ToTextAlignment(state.VersionAlign);
        PART_VersionText.LineHeight = System.Math.Max(0, PART_VersionText.FontSize * System.Math.Clamp(state.ReferenceLineSpacing, 0.8, 2.5));
        PART_VersionText.Effect = BuildShadowEffect(
            state.VersionShadowEnabled,
            state.VersionShadowColorHex,
            state.VersionShadowBlur,
            state.VersionShadowDepth,
            state.VersionShadowDirection);

        PART_VersionText.Margin = new Thickness(state.ReferencePaddingLeft, 8, state.ReferencePaddingRight, 0);

        // The version label never gets a strip background; any earlier background is cleared.
        PART_VersionContainer.Background = null;
    }

    #endregion

    #region Transitions

    /// <summary>
    /// Replaces any running content transition with a new one that owns a fresh cancellation
    /// source.
    /// </summary>
    private void StartContentTransition(StageCanvasState nextState, string preset, bool isTrailMode)
    {
        // Cancelling first stops an earlier run before it reaches its content swap, so stale state
        // is not applied over the new state.
        CancelAnimation(ref _contentTransitionCts);
        var cts = new CancellationTokenSource();
        _contentTransitionCts = cts;
        RefreshAnimationFlag();
        // The task is discarded on purpose; errors other than cancellation are not observed here.
        _ = RunContentTransitionAsync(nextState, preset, isTrailMode, cts, cts.Token);
    }

    /// <summary>
    /// Fades or slides the content stack out, swaps in the new state while it is hidden, then
    /// brings it back in. Trail mode skips this and hands off to the trail transition.
    /// </summary>
    private async Task RunContentTransitionAsync(
        StageCanvasState nextState,
        string preset,
        bool isTrailMode,
        CancellationTokenSource cts,
        CancellationToken ct)
    {
        try
        {
            // In trail mode the content is applied at once, with no fade of the content stack, and
            // only the trail lines animate.
            if (isTrailMode)
            {
                ApplyContentState(nextState);
                StartTrailTransition(_lastRenderedState, nextState);
                return;
            }

            // NormalizePreset gets "crossfade" as its fallback; a preset not matched below takes
            // the default branch and is applied with no animation.
            var normalizedPreset = NormalizePreset(preset, "crossfade");
            // Duration and intensity are both held to 50–200 before they scale the base timings
            // and distances.
            var durationScale = System.Math.Clamp(nextState.ContentAnimationDurationMs, 50, 200);
            var intensity = System.Math.Clamp(nextState.ContentAnimationIntensity, 50, 200);

            switch (normalizedPreset)
            {
                case "crossfade":
                    // Each animated preset has two halves, and the content swap happens at the
                    // midpoint while the stack is hidden or dimmed.
                    await AnimateDoubleAsync(v => PART_ContentStack.Opacity = v, 1, 0, ScaleDuration(100, durationScale), ct);
                    // Checking cancellation here stops a superseded run from applying its now
                    // outdated state.
                    if (ct.IsCancellationRequested) return;
                    
                    ApplyContentState(nextState);
                    ApplyStripAnimations(nextState, true);

                    await AnimateDoubleAsync(v => PART_ContentStack.Opacity = v, 0, 1, ScaleDuration(150, durationScale), ct);
                    break;

                case "fade-through":
                    // The dim level falls as intensity rises: intensity 100 gives 1 − 0.85 = 0.15,
                    // intensity 50 gives 0.575, and intensity 200 gives −0.7, clamped to 0.05.
                    var fadeFloor = System.Math.Clamp(1 - (0.85 * (intensity / 100d)), 0.05, 0.6);
                    await AnimateDoubleAsync(v => PART_ContentStack.Opacity = v, 1, fadeFloor, ScaleDuration(100, durationScale), ct);
                    if (ct.IsCancellationRequested) return;
                    
                    ApplyContentState(nextState);
                    ApplyStripAnimations(nextState, true);

                    await AnimateDoubleAsync(v => PART_ContentStack.Opacity = v, fadeFloor, 1, ScaleDuration(120, durationScale), ct);
                    break;

                // Old content moves left by the scaled distance while fading out. New content then
                // jumps to the same distance on the right and slides back to zero, so it enters
                // from the right.
                case "slide-left":
                {
                    var slideLeft = new TranslateTransform();
                    var slideLeftDistance = ScaleByIntensity(42, intensity);
                    PART_ContentStack.RenderTransform = slideLeft;
                    await Task.WhenAll(
                        AnimateDoubleAsync(v => PART_ContentStack.Opacity = v, 1, 0, ScaleDuration(130, durationScale), ct),
                        AnimateDoubleAsync(v => slideLeft.X = v, 0, -slideLeftDistance, ScaleDuration(130, durationScale), ct));
                    if (ct.IsCancellationRequested) return;

                    ApplyContentState(nextState);
                    ApplyStripAnimations(nextState, true);
                    // The offset is set directly before fading in, so the new content starts off
                    // to the right at zero opacity instead of at the exit position.
                    slideLeft.X = slideLeftDistance;
                    PART_ContentStack.Opacity = 0;
                    await Task.WhenAll(
                        AnimateDoubleAsync(v => PART_ContentStack.Opacity = v, 0, 1, ScaleDuration(130, durationScale), ct),
                        AnimateDoubleAsync(v => slideLeft.X = v, slideLeftDistance, 0, ScaleDuration(130, durationScale), ct));
                    break;
                }

                // Same pattern as slide-left on the Y axis: content exits upward and the new
                // content rises in from below.
                case "slide-up":
                {
                    var slideUp = new TranslateTransform();
                    var slideUpDistance = ScaleByIntensity(30, intensity);
                    PART_ContentStack.RenderTransform = slideUp;
                    await Task.WhenAll(
                        AnimateDoubleAsync(v => PART_ContentStack.Opacity = v, 1, 0, ScaleDuration(130, durationScale), ct),
                        AnimateDoubleAsync(v => slideUp.Y = v, 0, -slideUpDistance, ScaleDuration(130, durationScale), ct));
                    if (ct.IsCancellationRequested) return;

                    ApplyContentState(nextState);
                    ApplyStripAnimations(nextState, true);
                    slideUp.Y = slideUpDistance;
                    PART_ContentStack.Opacity = 0;
                    await Task.WhenAll(
                        AnimateDoubleAsync(v => PART_ContentStack.Opacity = v, 0, 1, ScaleDuration(130, durationScale), ct),
                        AnimateDoubleAsync(v => slideUp.Y = v, slideUpDistance, 0, ScaleDuration(130, durationScale), ct));
                    break;
                }

                // Unrecognised presets switch instantly with no animation.
                default:
                    ApplyContentState(nextState);
                    ApplyStripAnimations(nextState, true);
                    break;
            }
        }
        catch (OperationCanceledException)
        {
            // Cancelled by a newer transition request
        }
        finally
        {
            // Restored even on cancellation, so an interrupted run cannot leave the content
            // invisible or shifted.
            PART_ContentStack.Opacity = 1;
            PART_ContentStack.RenderTransform = null;
            // Only the run that still owns the field disposes and clears it; a cancelled run has
            // already been replaced by a newer source.
            if (ReferenceEquals(_contentTransitionCts, cts))
            {
                _contentTransitionCts?.Dispose();
                _contentTransitionCts = null;
            }
            RefreshAnimationFlag();
        }
    }

    /// <summary>
    /// Stops the trail line loop and starts a trail transition with its own cancellation source,
    /// using the same replace-and-own pattern as content transitions.
    /// </summary>
    private void StartTrailTransition(StageCanvasState? previousState, StageCanvasState nextState)
    {
        // Stop loop before starting transition
        StopTrailLineLoop(false);

        // Any running trail transition is cancelled so two runs never drive the same line
        // transforms.
        CancelAnimation(ref _trailTransitionCts);
        var cts = new CancellationTokenSource();
        _trailTransitionCts = cts;
        RefreshAnimationFlag();
        _ = RunTrailTransitionAsync(previousState, nextState, cts, cts.Token);
    }

    /// <summary>
    /// Moves the previous, current and next trail lines from their old slots into their new ones.
    /// Each line's translate and scale transform is animated back to rest, and the loop restarts
    /// afterwards.
    /// </summary>
    private async Task RunTrailTransitionAsync(
        StageCanvasState? previousState,
        StageCanvasState nextState,
        CancellationTokenSource cts,
        CancellationToken ct)
    {
        try
        {
            // New text is set first so the measured bounds below belong to the lines being shown.
            UpdateTrailText(nextState);
            // Ensure container is visible for transition
            PART_TrailContainer.Opacity = 1;
            PART_TrailContainer.RenderTransform = null;
            PART_TrailStack.RenderTransform = null;
            // With wrapped lyrics, adjacent lines rest at TrailAdjacentVisualScale and the current
            // line at full size; without wrapping, all three rest at 1.0.
            var animateWrappedScale = ShouldWrapLyricsLines(nextState);
            var (prevScale, prevTransform) = SetTrailMotionTransform(PART_TrailPreviousText, animateWrappedScale ? TrailAdjacentVisualScale : 1.0);
            var (currentScale, currentTransform) = SetTrailMotionTransform(PART_TrailCurrentText, 1.0);
            var (nextScale, nextTransform) = SetTrailMotionTransform(PART_TrailNextText, animateWrappedScale ? TrailAdjacentVisualScale : 1.0);

            // Under reduced motion the only effect is a short fade of the whole container from
            // 0.84 to full opacity.
            if (ShouldReduceMotion())
            {
                await AnimateDoubleAsync(v => PART_TrailContainer.Opacity = v, 0.84, 1.0, 140, ct);
                return;
            }

            // The direction sign picks the branch below: positive, negative or zero.
            var direction = GetTrailDirection(previousState, nextState);

            // Give controls one layout frame so old/current/new bounds are measurable.
            await Dispatcher.UIThread.InvokeAsync(static () => { }, DispatcherPriority.Render);

            // Slot distances are the measured vertical gaps between line centres; zero means not
            // measurable and is replaced by the fallback.
            var previousDistance = ComputeTrailSlotDistance(PART_TrailPreviousText, PART_TrailCurrentText);
            var nextDistance = ComputeTrailSlotDistance(PART_TrailCurrentText, PART_TrailNextText);
            // Fallback is the font size plus 16, at least 18: font 48 gives 64, and font 0 gives
            // 18.
            var fallbackDistance = System.Math.Max(18.0, PART_TrailCurrentText.FontSize + 16.0);
            previousDistance = previousDistance > 0 ? previousDistance : fallbackDistance;
            nextDistance = nextDistance > 0 ? nextDistance : fallbackDistance;
            // The entering line starts from the larger of the two gaps, so it begins at least one
            // full slot away.
            var departingLift = System.Math.Max(previousDistance, nextDistance);

            // Moving forward, each line starts one slot lower, where its text sat before. The
            // previous line starts in the current slot, near full opacity and size. The current
            // line starts in the old next slot, dimmed. The new next line starts hidden below.
            if (direction > 0)
            {
                prevTransform.Y = previousDistance;
                currentTransform.Y = nextDistance;
                nextTransform.Y = departingLift;
                if (animateWrappedScale)
                {
                    SetScale(prevScale, 1.0);
                    SetScale(currentScale, TrailAdjacentVisualScale);
                    SetScale(nextScale, TrailAdjacentVisualScale);
                }
                PART_TrailPreviousText.Opacity = 0.96;
                PART_TrailCurrentText.Opacity = 0.68;
                PART_TrailNextText.Opacity = 0;
            }
            else if (direction < 0)
            {
                // Moving backward mirrors the forward case: lines start one slot higher and the
                // new previous line enters hidden from above.
                prevTransform.Y = -departingLift;
                currentTransform.Y = -previousDistance;
                nextTransform.Y = -nextDistance;
                if (animateWrappedScale)
                {
                    SetScale(prevScale, TrailAdjacentVisualScale);
                    SetScale(currentScale, TrailAdjacentVisualScale);
                    SetScale(nextScale, 1.0);
                }
                PART_TrailPreviousText.Opacity = 0;
                PART_TrailCurrentText.Opacity = 0.68;
                PART_TrailNextText.Opacity = 0.96;
            }
            else
            {
                // With no direction, all lines start 35% of the lift lower and dimmed, then rise
                // gently into place.
                prevTransform.Y = departingLift * 0.35;
                currentTransform.Y = departingLift * 0.35;
                nextTransform.Y = departingLift * 0.35;
                PART_TrailPreviousText.Opacity = 0.22;
                PART_TrailCurrentText.Opacity = 0.74;
                PART_TrailNextText.Opacity = 0.2;
            }

            // All opacities, offsets and scales animate together to rest. The current line's
            // offset and opacity take slightly longer (305 ms and 280 ms) than its neighbours'
            // (285 ms and 260 ms).
            await Task.WhenAll(
                AnimateDoubleAsync(v => PART_TrailPreviousText.Opacity = v, PART_TrailPreviousText.Opacity, 1.0, 260, ct),
                AnimateDoubleAsync(v => PART_TrailCurrentText.Opacity = v, PART_TrailCurrentText.Opacity, 1.0, 280, ct),
                AnimateDoubleAsync(v => PART_TrailNextText.Opacity = v, PART_TrailNextText.Opacity, 1.0, 260, ct),
                AnimateDoubleAsync(v => prevTransform.Y = v, prevTransform.Y, 0.0, 285, ct),
                AnimateDoubleAsync(v => currentTransform.Y = v, currentTransform.Y, 0.0, 305, ct),
                AnimateDoubleAsync(v => nextTransform.Y = v, nextTransform.Y, 0.0, 285, ct),
                AnimateTrailScaleAsync(prevScale, prevScale.ScaleX, animateWrappedScale ? TrailAdjacentVisualScale : 1.0, 305, ct),
                AnimateTrailScaleAsync(currentScale, currentScale.ScaleX, 1.0, 305, ct),
                AnimateTrailScaleAsync(nextScale, nextScale.ScaleX, animateWrappedScale ? TrailAdjacentVisualScale : 1.0, 305, ct));
        }
        catch (OperationCanceledException)
        {
            // Cancelled by a newer transition request
        }
        finally
        {
            // Cleanup runs on every exit, so a cancelled run leaves no partial offsets, opacities
            // or scales.
            PART_TrailContainer.Opacity = 1;
            PART_TrailContainer.RenderTransform = null;
            PART_TrailStack.RenderTransform = null;
            PART_TrailPreviousText.RenderTransform = null;
            PART_TrailCurrentText.RenderTransform = null;
            PART_TrailNextText.RenderTransform = null;
            // Rest scale is applied again after the per-line transforms are cleared, using the
            // wrap setting of the state just shown.
            ApplyTrailAdjacentRestScale(ShouldWrapLyricsLines(nextState));
            PART_TrailPreviousText.Opacity = 1;
            PART_TrailCurrentText.Opacity = 1;
            PART_TrailNextText.Opacity = 1;
            // Only the owning, uncancelled run restarts the line loop; a superseded run leaves
            // looping to the newer transition.
            if (ReferenceEquals(_trailTransitionCts, cts))
            {
                _trailTransitionCts?.Dispose();
                _trailTransitionCts = null;

                // Resume continuous looping if transition completed successfully
                if (!ct.IsCancellationRequested)
                {
                    ConfigureTrailLineLoop(nextState);
                }
            }
            RefreshAnimationFlag();
        }
    }

    /// <summary>
    /// Returns the vertical distance between two controls' centres in trail-stack coordinates, or 0
    /// when it cannot be measured.
    /// </summary>
    private double ComputeTrailSlotDistance(Control from, Control to)
    {
        // A zero height means the control has not been laid out yet, so no real distance exists.
        if (from.Bounds.Height <= 0 || to.Bounds.Height <= 0)
        {
            return 0;
        }

        var fromCenter = from.TranslatePoint(new Point(0, from.Bounds.Height / 2), PART_TrailStack);
        var toCenter = to.TranslatePoint(new Point(0, to.Bounds.Height / 2), PART_TrailStack);
        // TranslatePoint gives null when the controls share no visual ancestor with the trail
        // stack.
        if (fromCenter is null || toCenter is null)
        {
            return 0;
        }

        // The absolute value makes the order of the arguments irrelevant: centres at 40 and 110
        // give 70 either way.
        return System.Math.Abs(toCenter.Value.Y - fromCenter.Value.Y);
    }

    #endregion
}
