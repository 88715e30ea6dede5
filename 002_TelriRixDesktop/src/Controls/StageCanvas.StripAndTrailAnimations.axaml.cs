/*
 * Drives the stage canvas's timed motion: a horizontal drift-and-glow loop on the current trail
 * line, and entrance plus looping animations on the main and reference strips. Trail and strip
 * loops both tick from 33 ms DispatcherTimers and keep a per-loop phase in fields. Strip entrances
 * run as cancellable async tasks built on AnimateDoubleAsync, which eases a value and pushes each
 * frame through the UI dispatcher. ApplyStripAnimations decides per strip whether to start an
 * entrance, whose completion then hands the strip to ConfigureStripLoop, or to go straight to the
 * loop. Cancellation sources and timers live in fields, and async tasks clear a field only while
 * it still holds their own source.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using Avalonia.Threading;
using TelriRix.Desktop.Models;

namespace TelriRix.Desktop.Controls;

public partial class StageCanvas : UserControl
{
    /// <summary>
    /// Puts the previous and next trail lines at TrailAdjacentVisualScale around their centres, or
    /// returns them to natural size.
    /// </summary>
    private void ApplyTrailAdjacentRestScale(bool shouldScaleAdjacent)
    {
        if (shouldScaleAdjacent)
        {
            SetTrailScaleTransform(PART_TrailPreviousText, TrailAdjacentVisualScale);
            SetTrailScaleTransform(PART_TrailNextText, TrailAdjacentVisualScale);
            return;
        }

        // Clearing the transform also drops any other transform on these lines, not just the
        // scale.
        PART_TrailPreviousText.RenderTransform = null;
        PART_TrailNextText.RenderTransform = null;
    }

    /// <summary>
    /// Builds a scale-then-translate group centred on the text and returns both parts, so a caller
    /// can animate size and offset separately on the same element.
    /// </summary>
    private static (ScaleTransform Scale, TranslateTransform Translate) SetTrailMotionTransform(TextBlock text, double scale)
    {
        var scaleTransform = new ScaleTransform { ScaleX = scale, ScaleY = scale };
        var translateTransform = new TranslateTransform();
        text.RenderTransformOrigin = RelativePoint.Center;
        text.RenderTransform = new TransformGroup
        {
            Children =
            {
                scaleTransform,
                translateTransform
            }
        };
        return (scaleTransform, translateTransform);
    }

    /// <summary>
    /// Replaces any existing transform with a single uniform scale about the centre.
    /// </summary>
    private static void SetTrailScaleTransform(TextBlock text, double scale)
    {
        text.RenderTransformOrigin = RelativePoint.Center;
        text.RenderTransform = new ScaleTransform { ScaleX = scale, ScaleY = scale };
    }

    private static void SetScale(ScaleTransform scaleTransform, double scale)
    {
        scaleTransform.ScaleX = scale;
        scaleTransform.ScaleY = scale;
    }

    /// <summary>
    /// Goes through AnimateDoubleAsync, so it uses the same smoothstep easing and cancellation
    /// behaviour, with X and Y kept equal on every frame.
    /// </summary>
    private static Task AnimateTrailScaleAsync(ScaleTransform scaleTransform, double from, double to, int durationMs, CancellationToken ct)
    {
        return AnimateDoubleAsync(v => SetScale(scaleTransform, v), from, to, durationMs, ct);
    }

    /// <summary>
    /// Starts or keeps the current-line loop. It stops the loop and restores the line's plain look
    /// when trail mode is off, the current line is blank or reduced motion is requested.
    /// </summary>
    private void ConfigureTrailLineLoop(StageCanvasState state)
    {
        if (!IsTrailMode(state) ||
            string.IsNullOrWhiteSpace(PART_TrailCurrentText.Text) ||
            ShouldReduceMotion())
        {
            StopTrailLineLoop(resetVisualState: true);
            return;
        }

        // Attaches the shared transform group and glow before the first tick, so the first frame
        // has something to write into.
        EnsureTrailCurrentLoopTransforms();

        // The timer is created once and reused. Its Tick handler is attached only here, so
        // repeated calls never stack handlers.
        if (_trailLineLoopTimer == null)
        {
            _trailLineLoopTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(33)
            };
            _trailLineLoopTimer.Tick += TrailLineLoopTimer_Tick;
        }

        // A running loop is left alone, so its phase carries on rather than restarting.
        if (!_trailLineLoopTimer.IsEnabled)
        {
            _trailLineLoopTimer.Start();
        }

        RefreshAnimationFlag();
    }

    /// <summary>
    /// Each tick advances the phase and recomputes offset, glow and opacity from sine waves of that
    /// phase.
    /// </summary>
    private void TrailLineLoopTimer_Tick(object? sender, EventArgs e)
    {
        // Covers the container being hidden or the text clearing between configuration calls.
        if (!PART_TrailContainer.IsVisible || string.IsNullOrWhiteSpace(PART_TrailCurrentText.Text))
        {
            StopTrailLineLoop(resetVisualState: true);
            return;
        }

        // Re-ensured every tick because StopTrailLineLoop or other code may have replaced the
        // transform or effect.
        EnsureTrailCurrentLoopTransforms();

        // Example: FontSize 85 gives 85/68 = 1.25, so the phase gains 0.046/1.25 = 0.0368 per
        // tick. Larger text drifts more slowly and sweeps wider. Sizes below about 61 or above
        // about 105 hit the 0.9 and 1.55 clamps.
        var fontScale = Math.Clamp(PART_TrailCurrentText.FontSize / 68.0, 0.9, 1.55);
        _trailLineLoopPhase += 0.046 * (1.0 / fontScale);

        // Offset swings between plus and minus TrailCurrentFontFloor × fontScale.
        var dx = Math.Sin(_trailLineLoopPhase) * (TrailCurrentFontFloor * fontScale);

        // Scale stays at identity. The loop only moves the line sideways, and the group keeps the
        // scale slot.
        _trailCurrentLoopScale.ScaleX = 1.0;
        _trailCurrentLoopScale.ScaleY = 1.0;
        _trailCurrentLoopTranslate.X = dx;
        _trailCurrentLoopTranslate.Y = 0;

        // glow ranges from 0.2 to 1.0. At 1.0, alpha is 88 + 146 = 234 with blur 31. At 0.2, alpha
        // is 117 after the byte cast and blur is 16.6, so the 235 cap is never reached.
        var glow = 0.6 + (Math.Sin(_trailLineLoopPhase * 1.32) * 0.4);
        var glowAlpha = (byte)Math.Clamp(88 + 146 * glow, 0, 235);
        _trailCurrentLoopGlow.Color = Color.FromArgb(glowAlpha, 255, 255, 255);
        _trailCurrentLoopGlow.BlurRadius = 13 + (18 * glow);
        _trailCurrentLoopGlow.ShadowDepth = 0;
        _trailCurrentLoopGlow.Direction = 0;

        // This sine gives 0.85 to 0.99, inside the clamp. The 1.14 and 1.32 multipliers keep
        // opacity and glow drifting out of step with the offset.
        PART_TrailCurrentText.Opacity = Math.Clamp(0.92 + (Math.Sin(_trailLineLoopPhase * 1.14) * 0.07), 0.82, 1.0);
    }

    /// <summary>
    /// Stops the timer and zeroes the phase. With resetVisualState false, the line keeps whatever
    /// transform, glow and opacity the last frame left.
    /// </summary>
    private void StopTrailLineLoop(bool resetVisualState)
    {
        _trailLineLoopTimer?.Stop();
        // The next start begins at sin(0) = 0, so the line starts from its centred position.
        _trailLineLoopPhase = 0;

        if (!resetVisualState)
        {
            RefreshAnimationFlag();
            return;
        }

        PART_TrailCurrentText.RenderTransform = null;
        PART_TrailCurrentText.Effect = null;
        PART_TrailCurrentText.Opacity = 1d;
        RefreshAnimationFlag();
    }

    /// <summary>
    /// Creates the shared transform group and glow once, then reattaches them only when the text
    /// currently holds different instances. Ticks mutate these objects rather than allocating new
    /// ones.
    /// </summary>
    private void EnsureTrailCurrentLoopTransforms()
    {
        // If any one of the three is missing, all three are rebuilt, so the group always holds
        // exactly the scale and translate stored in the fields.
        if (_trailCurrentLoopScale == null || _trailCurrentLoopTranslate == null || _trailCurrentLoopTransform == null)
        {
            _trailCurrentLoopScale = new ScaleTransform { ScaleX = 1.0, ScaleY = 1.0 };
            _trailCurrentLoopTranslate = new TranslateTransform();
            _trailCurrentLoopTransform = new TransformGroup
            {
                Children =
                {
                    _trailCurrentLoopScale,
                    _trailCurrentLoopTranslate
                }
            };
        }

        if (!ReferenceEquals(PART_TrailCurrentText.RenderTransform, _trailCurrentLoopTransform))
        {
            PART_TrailCurrentText.RenderTransformOrigin = RelativePoint.Center;
            PART_TrailCurrentText.RenderTransform = _trailCurrentLoopTransform;
        }

        _trailCurrentLoopGlow ??= new DropShadowDirectionEffect();
        if (!ReferenceEquals(PART_TrailCurrentText.Effect, _trailCurrentLoopGlow))
        {
            PART_TrailCurrentText.Effect = _trailCurrentLoopGlow;
        }
    }

    /// <summary>
    /// Handles the main strip first, then the reference strip. Each one either starts an entrance
    /// that ends by configuring its loop, or cancels any entrance, restores a neutral pose and
    /// configures the loop directly.
    /// </summary>
    private void ApplyStripAnimations(StageCanvasState state, bool contentChanged)
    {
        // A strip whose style is "None" (any case) counts as hidden even when its container is
        // visible.
        var mainVisible = PART_MainContainer.IsVisible && !string.Equals(state.MainTextStripStyle, "None", StringComparison.OrdinalIgnoreCase);
        var referenceContainer = GetVisibleReferenceContainer();
        var referenceVisible = referenceContainer?.IsVisible == true && !string.Equals(state.ReferenceStripStyle, "None", StringComparison.OrdinalIgnoreCase);

        // An entrance replays only when content changed, the strip is shown and its entrance
        // preset is not "none". Otherwise, a state refresh would restart it.
        if (mainVisible && contentChanged && !string.Equals(state.MainTextStripInAnimation, "none", StringComparison.OrdinalIgnoreCase))
        {
                // The loop is halted and any pending delayed start is cancelled, so loop frames
                // cannot overwrite the entrance's opacity and transform.
                _mainStripLoopTimer?.Stop();
                CancelAnimation(ref _mainStripLoopDelayCts);
                StartStripInAnimation(
                    PART_MainContainer,
                    state.MainTextStripInAnimation,
                    isMainStrip: true,
                    ref _mainStripInCts,
                    onCompleted: () => ConfigureStripLoop(
                        PART_MainContainer,
                        state.MainTextStripLoopAnimation,
                        state.MainStripAnimationDurationMs,
                        state.MainStripAnimationIntensity,
                        state.MainStripLoopStartDelayMs,
                        isMainStrip: true,
                        ref _mainStripLoopTimer,
                        ref _mainStripLoopTarget),
                    durationPct: state.MainStripAnimationDurationMs,
                    intensityPct: state.MainStripAnimationIntensity,
                    startDelayMs: state.MainStripInStartDelayMs);
        }
        else
        {
            // Without an entrance, the strip is forced fully opaque and untransformed in case an
            // earlier entrance was cut off mid-way.
            CancelAnimation(ref _mainStripInCts);
            PART_MainContainer.Opacity = 1;
            PART_MainContainer.RenderTransform = null;
            // Passing null when hidden makes ConfigureStripLoop stop the timer and reset the
            // previous target.
            ConfigureStripLoop(
                mainVisible ? PART_MainContainer : null,
                state.MainTextStripLoopAnimation,
                state.MainStripAnimationDurationMs,
                state.MainStripAnimationIntensity,
                state.MainStripLoopStartDelayMs,
                isMainStrip: true,
                ref _mainStripLoopTimer,
                ref _mainStripLoopTarget);
        }

        if (referenceVisible && contentChanged && !string.Equals(state.ReferenceStripInAnimation, "none", StringComparison.OrdinalIgnoreCase))
        {
                // Non-null here because referenceVisible is true only when
                // GetVisibleReferenceContainer returned a container.
                _referenceStripLoopTimer?.Stop();
                CancelAnimation(ref _referenceStripLoopDelayCts);
                StartStripInAnimation(
                    referenceContainer!,
                    state.ReferenceStripInAnimation,
                    isMainStrip: false,
                    ref _referenceStripInCts,
                    onCompleted: () => ConfigureStripLoop(
                        referenceContainer,
                        state.ReferenceStripLoopAnimation,
                        state.ReferenceStripAnimationDurationMs,
                        state.ReferenceStripAnimationIntensity,
                        state.ReferenceStripLoopStartDelayMs,
                        isMainStrip: false,
                        ref _referenceStripLoopTimer,
                        ref _referenceStripLoopTarget),
                    durationPct: state.ReferenceStripAnimationDurationMs,
                    intensityPct: state.ReferenceStripAnimationIntensity,
                    startDelayMs: state.ReferenceStripInStartDelayMs);
            // Returning skips the reset below, which would otherwise wipe the entrance's starting
            // pose.
            return;
        }

        // Both reference containers are reset because either one may have been animated before the
        // visible one changed.
        CancelAnimation(ref _referenceStripInCts);
        PART_RefAboveContainer.Opacity = 1;
        PART_RefBelowContainer.Opacity = 1;
        PART_RefAboveContainer.RenderTransform = null;
        PART_RefBelowContainer.RenderTransform = null;
        ConfigureStripLoop(
            referenceVisible ? referenceContainer : null,
            state.ReferenceStripLoopAnimation,
            state.ReferenceStripAnimationDurationMs,
            state.ReferenceStripAnimationIntensity,
            state.ReferenceStripLoopStartDelayMs,
            isMainStrip: false,
            ref _referenceStripLoopTimer,
            ref _referenceStripLoopTarget);
    }

    /// <summary>
    /// When both are visible, the above container wins.
    /// </summary>
    private Border? GetVisibleReferenceContainer()
    {
        if (PART_RefAboveContainer.IsVisible)
        {
            return PART_RefAboveContainer;
        }

        if (PART_RefBelowContainer.IsVisible)
        {
            return PART_RefBelowContainer;
        }

        return null;
    }

    /// <summary>
    /// Replaces the stored source with a new one before launching, so a later call can cancel this
    /// run through the same field.
    /// </summary>
    private void StartStripInAnimation(
        Border container,
        string preset,
        bool isMainStrip,
        ref CancellationTokenSource? ctsRef,
        Action onCompleted,
        int durationPct,
        int intensityPct,
        int startDelayMs)
    {
        CancelAnimation(ref ctsRef);
        var cts = new CancellationTokenSource();
        ctsRef = cts;
        RefreshAnimationFlag();

        // Fire and forget: errors other than cancellation are not observed here, and completion
        // reaches the caller only through onCompleted.
        _ = RunStripInAnimationAsync(container, preset, isMainStrip, cts, onCompleted, durationPct, intensityPct, startDelayMs, cts.Token);
    }

    /// <summary>
    /// Sets the start pose, waits for the optional delay, animates to full opacity and identity,
    /// and then calls onCompleted. Cancellation skips onCompleted and leaves the pose wherever it
    /// stopped.
    /// </summary>
    private async Task RunStripInAnimationAsync(
        Border container,
        string preset,
        bool isMainStrip,
        CancellationTokenSource cts,
        Action onCompleted,
        int durationPct,
        int intensityPct,
        int startDelayMs,
        CancellationToken ct)
    {
        try
        {
            var normalized = NormalizePreset(preset, "none");
            // Percentages outside 50–200 are clamped. For example, 300 becomes 200 and 10 becomes
            // 50.
            var durationScale = Math.Clamp(durationPct, 50, 200);
            var intensityScale = Math.Clamp(intensityPct, 50, 200);
            // An unrecognised preset shows the strip at once but still calls onCompleted, so its
            // loop starts anyway.
            if (!PrepareStripInStartState(container, normalized, intensityScale))
            {
                container.Opacity = 1;
                container.RenderTransform = null;
                onCompleted();
                return;
            }

            // The start pose is applied before this wait, so the strip stays hidden and offset for
            // the whole delay. Delays are capped at 5 s.
            var normalizedStartDelay = Math.Clamp(startDelayMs, 0, 5000);
            if (normalizedStartDelay > 0)
            {
                await Task.Delay(normalizedStartDelay, ct);
                if (ct.IsCancellationRequested)
                {
                    return;
                }
            }

            // The casts rely on PrepareStripInStartState having set a TranslateTransform for fade
            // and slide presets and a ScaleTransform for pop-in.
            switch (normalized)
            {
                case "fade-up":
                {
                    var distance = ScaleByIntensity(14, intensityScale);
                    var translate = (TranslateTransform)container.RenderTransform!;
                    // Opacity and offset share one eased value. At v = 0.5, the strip is
                    // half-opaque and at half the starting distance.
                    await AnimateDoubleAsync(v =>
                    {
                        container.Opacity = v;
                        translate.Y = distance * (1 - v);
                    }, 0, 1, ScaleDuration(260, durationScale), ct);
                    break;
                }
                case "fade-down":
                {
                    var distance = ScaleByIntensity(14, intensityScale);
                    var translate = (TranslateTransform)container.RenderTransform!;
                    await AnimateDoubleAsync(v =>
                    {
                        container.Opacity = v;
                        translate.Y = -distance * (1 - v);
                    }, 0, 1, ScaleDuration(260, durationScale), ct);
                    break;
                }
                case "slide-left":
                {
                    var distance = ScaleByIntensity(20, intensityScale);
                    var translate = (TranslateTransform)container.RenderTransform!;
                    // Opacity and slide run as two concurrent animations of equal length. If
                    // either is cancelled, WhenAll throws.
                    var t1 = AnimateDoubleAsync(v => container.Opacity = v, 0, 1, ScaleDuration(240, durationScale), ct);
                    var t2 = AnimateDoubleAsync(v => translate.X = v, distance, 0, ScaleDuration(240, durationScale), ct);
                    await Task.WhenAll(t1, t2);
                    break;
                }
                case "slide-right":
                {
                    var distance = ScaleByIntensity(20, intensityScale);
                    var translate = (TranslateTransform)container.RenderTransform!;
                    var t1 = AnimateDoubleAsync(v => container.Opacity = v, 0, 1, ScaleDuration(240, durationScale), ct);
                    var t2 = AnimateDoubleAsync(v => translate.X = v, -distance, 0, ScaleDuration(240, durationScale), ct);
                    await Task.WhenAll(t1, t2);
                    break;
                }
                case "pop-in":
                {
                    // Grows from the reduced start scale, bounded to 0.75–0.98, back to 1 while
                    // fading in.
                    var targetScale = Math.Clamp(1 - ScaleByIntensity(0.06, intensityScale), 0.75, 0.98);
                    var scale = (ScaleTransform)container.RenderTransform!;
                    var t1 = AnimateDoubleAsync(v => container.Opacity = v, 0, 1, ScaleDuration(200, durationScale), ct);
                    var t2 = AnimateDoubleAsync(v =>
                    {
                        scale.ScaleX = v;
                        scale.ScaleY = v;
                    }, targetScale, 1, ScaleDuration(200, durationScale), ct);
                    await Task.WhenAll(t1, t2);
                    break;
                }
                default:
                    container.Opacity = 1;
                    container.RenderTransform = null;
                    onCompleted();
                    return;
            }

            // The final pose is set explicitly rather than left as the last animated frame.
            container.Opacity = 1;
            container.RenderTransform = null;
            onCompleted();
        }
        catch (OperationCanceledException)
        {
            // 新一轮入场已经接管，旧动画静默退出。
        }
        finally
        {
            // A source is disposed only if the field still holds it. A newer run that has already
            // stored its own source must keep it.
            if (isMainStrip && ReferenceEquals(_mainStripInCts, cts))
            {
                _mainStripInCts?.Dispose();
                _mainStripInCts = null;
            }

            if (!isMainStrip && ReferenceEquals(_referenceStripInCts, cts))
            {
                _referenceStripInCts?.Dispose();
                _referenceStripInCts = null;
            }

            RefreshAnimationFlag();
        }
    }

    /// <summary>
    /// Sets the invisible, displaced starting pose for a known preset and returns true. Returns
    /// false, touching nothing, for any other name, including "none".
    /// </summary>
    private static bool PrepareStripInStartState(Border container, string preset, int intensityPct)
    {
        switch (preset)
        {
            case "fade-up":
                container.RenderTransform = new TranslateTransform { Y = ScaleByIntensity(14, intensityPct) };
                container.Opacity = 0;
                return true;
            case "fade-down":
                container.RenderTransform = new TranslateTransform { Y = -ScaleByIntensity(14, intensityPct) };
                container.Opacity = 0;
                return true;
            case "slide-left":
                container.RenderTransform = new TranslateTransform { X = ScaleByIntensity(20, intensityPct) };
                container.Opacity = 0;
                return true;
            case "slide-right":
                container.RenderTransform = new TranslateTransform { X = -ScaleByIntensity(20, intensityPct) };
                container.Opacity = 0;
                return true;
            case "pop-in":
                var scale = Math.Clamp(1 - ScaleByIntensity(0.06, intensityPct), 0.75, 0.98);
                // Pop-in scales about the centre. The translate presets need no origin.
                container.RenderTransformOrigin = RelativePoint.Center;
                container.RenderTransform = new ScaleTransform { ScaleX = scale, ScaleY = scale };
                container.Opacity = 0;
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Reconciles one strip's loop with the requested preset, speed, intensity and target. The Tick
    /// closure captures those values at creation, so any change to them discards the timer and the
    /// next run builds a fresh one.
    /// </summary>
    private void ConfigureStripLoop(
        Border? container,
        string preset,
        int durationPct,
        int intensityPct,
        int startDelayMs,
        bool isMainStrip,
        ref DispatcherTimer? timerRef,
        ref Border? targetRef)
    {
        var normalized = NormalizePreset(preset, "none");
        var clampedDuration = Math.Clamp(durationPct, 50, 200);
        var clampedIntensity = Math.Clamp(intensityPct, 50, 200);
        // isMainStrip selects which set of phase, preset, speed, intensity and delay fields is
        // read and written.
        var currentPreset = isMainStrip ? _mainStripLoopPreset : _referenceStripLoopPreset;

        // A preset change drops the old timer and cancels any pending delayed start.
        if (!string.Equals(currentPreset, normalized, StringComparison.OrdinalIgnoreCase))
        {
            timerRef?.Stop();
            timerRef = null;
            if (isMainStrip)
            {
                CancelAnimation(ref _mainStripLoopDelayCts);
            }
            else
            {
                CancelAnimation(ref _referenceStripLoopDelayCts);
            }
            if (isMainStrip)
            {
                _mainStripLoopPreset = normalized;
            }
            else
            {
                _referenceStripLoopPreset = normalized;
            }
        }

        var currentDuration = isMainStrip ? _mainStripLoopDurationPct : _referenceStripLoopDurationPct;
        var currentIntensity = isMainStrip ? _mainStripLoopIntensityPct : _referenceStripLoopIntensityPct;
        // A speed or intensity change likewise forces a new timer, because the old closure still
        // holds the old values.
        if (currentDuration != clampedDuration || currentIntensity != clampedIntensity)
        {
            timerRef?.Stop();
            timerRef = null;
            if (isMainStrip)
            {
                CancelAnimation(ref _mainStripLoopDelayCts);
            }
            else
            {
                CancelAnimation(ref _referenceStripLoopDelayCts);
            }
            if (isMainStrip)
            {
                _mainStripLoopDurationPct = clampedDuration;
                _mainStripLoopIntensityPct = clampedIntensity;
            }
            else
            {
                _referenceStripLoopDurationPct = clampedDuration;
                _referenceStripLoopIntensityPct = clampedIntensity;
            }
        }

        // On a target change, the old target is restored to a neutral look and the phase restarts
        // at 0.
        if (!ReferenceEquals(targetRef, container))
        {
            timerRef?.Stop();
            timerRef = null;
            if (isMainStrip)
            {
                CancelAnimation(ref _mainStripLoopDelayCts);
            }
            else
            {
                CancelAnimation(ref _referenceStripLoopDelayCts);
            }
            if (targetRef != null)
            {
                ResetLoopVisualState(targetRef);
            }

            targetRef = container;
            if (isMainStrip)
            {
                _mainStripLoopPhase = 0;
            }
            else
            {
                _referenceStripLoopPhase = 0;
            }
        }

        // No target, a hidden target or preset "none" leaves the loop stopped with the target
        // neutral.
        if (container == null || !container.IsVisible || string.Equals(normalized, "none", StringComparison.OrdinalIgnoreCase))
        {
            timerRef?.Stop();
            timerRef = null;
            if (isMainStrip)
            {
                CancelAnimation(ref _mainStripLoopDelayCts);
            }
            else
            {
                CancelAnimation(ref _referenceStripLoopDelayCts);
            }

            if (container != null)
            {
                ResetLoopVisualState(container);
            }

            RefreshAnimationFlag();
            return;
        }

        // Clears leftovers such as an entrance transform. A running timer's next tick reapplies
        // the frame from the unchanged phase.
        ResetLoopVisualState(container);

        // The handler checks visibility on every tick, because the container can be hidden without
        // ConfigureStripLoop being called again.
        if (timerRef == null)
        {
            timerRef = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(33)
            };

            timerRef.Tick += (_, _) =>
            {
                if (!container.IsVisible)
                {
                    ResetLoopVisualState(container);
                    return;
                }

                var p = isMainStrip ? _mainStripLoopPhase : _referenceStripLoopPhase;
                // Higher duration percentages run slower. Swing at 200 % steps 0.11 × 0.5 = 0.055
                // rad per tick, about 114 ticks (~3.8 s) per cycle. At 100 %, it takes about 57
                // ticks (~1.9 s).
                var speedScale = 100.0 / clampedDuration;
                double step;
                switch (normalized)
                {
                    case "swing":
                        step = 0.11 * speedScale;
                        break;
                    case "pulse":
                        step = 0.07 * speedScale;
                        break;
                    case "glow":
                        step = 0.06 * speedScale;
                        break;
                    default:
                        step = 0.08 * speedScale;
                        break;
                }

                p += step;
                if (isMainStrip)
                {
                    _mainStripLoopPhase = p;
                }
                else
                {
                    _referenceStripLoopPhase = p;
                }

                // Intensity goes back to a fraction here, so 150 % becomes 1.5.
                ApplyLoopFrame(container, normalized, p, clampedIntensity / 100.0);
            };
        }

        // A running timer is left untouched. A stopped one starts now, or after a cancellable
        // delay of at most 5 s.
        if (!timerRef.IsEnabled)
        {
            var normalizedStartDelay = Math.Clamp(startDelayMs, 0, 5000);
            if (normalizedStartDelay <= 0)
            {
                timerRef.Start();
            }
            else
            {
                if (isMainStrip)
                {
                    CancelAnimation(ref _mainStripLoopDelayCts);
                    _mainStripLoopDelayCts = new CancellationTokenSource();
                    _ = StartLoopTimerDelayedAsync(timerRef, container, normalizedStartDelay, _mainStripLoopDelayCts);
                }
                else
                {
                    CancelAnimation(ref _referenceStripLoopDelayCts);
                    _referenceStripLoopDelayCts = new CancellationTokenSource();
                    _ = StartLoopTimerDelayedAsync(timerRef, container, normalizedStartDelay, _referenceStripLoopDelayCts);
                }
            }
        }

        RefreshAnimationFlag();
    }

    /// <summary>
    /// Writes one frame of the loop preset for the given phase. Each preset touches only its own
    /// property, and unknown presets reset the container.
    /// </summary>
    private static void ApplyLoopFrame(Border container, string preset, double phase, double intensityScale)
    {
        switch (preset)
        {
            case "breathe":
            {
                // With intensity 1.0, opacity swings 0.76–1.0. With 2.0, the range is 0.64–1.12,
                // so the top is clamped to 1.
                var amp = 0.12 * intensityScale;
                container.Opacity = Math.Clamp(0.88 + Math.Sin(phase) * amp, 0.15, 1);
                break;
            }
            case "pulse":
            {
                // The scale swings by ±3 % × intensity, so 2.0 gives 0.94–1.06. A non-scale
                // transform is replaced on first use.
                var scale = 1 + Math.Sin(phase) * (0.03 * intensityScale);
                var sc = container.RenderTransform as ScaleTransform;
                if (sc == null)
                {
                    sc = new ScaleTransform();
                    container.RenderTransformOrigin = RelativePoint.Center;
                    container.RenderTransform = sc;
                }
                sc.ScaleX = scale;
                sc.ScaleY = scale;
                break;
            }
            case "swing":
            {
                var tr = container.RenderTransform as TranslateTransform ?? new TranslateTransform();
                container.RenderTransform = tr;
                // intensityScale × 100 turns the fraction back into the percentage that
                // ScaleByIntensity takes at every other call site.
                tr.X = Math.Sin(phase) * ScaleByIntensity(TrailCurrentFontFloor, intensityScale * 100);

                // 摆荡时只轻微提亮亮灭段，避免过亮影响阅读
                var peak = Math.Pow(Math.Max(0, Math.Sin(phase * 1.15)), 8d);
                const double peakOpacityDelta = 0.08;
                // Raising the clipped sine to the 8th power leaves a brief brightening spike near
                // each crest and no change elsewhere.
                var peakOpacity = ScaleByIntensity(peakOpacityDelta, intensityScale * 100);
                container.Opacity = Math.Clamp(0.92 + (peak * peakOpacity), 0.15, 1);
                break;
            }
            case "glow":
            {
                // With intensity 1.0, pulse spans 0.5–1.0 and alpha 47–95. With 2.0, it spans
                // 0.5–1.5 and alpha up to 142, under the 150 cap.
                var pulse = 0.5 + (Math.Sin(phase) + 1.0) * 0.25 * intensityScale;
                var alpha = (byte)Math.Clamp((int)(95 * pulse), 0, 150);
                container.Effect = new DropShadowDirectionEffect
                {
                    Color = Color.FromArgb(alpha, 255, 255, 255),
                    BlurRadius = 8 + (8 * pulse),
                    ShadowDepth = 0,
                    Direction = 0
                };
                break;
            }
            // This also covers the default-stepped presets that have no frame of their own.
            default:
                ResetLoopVisualState(container);
                break;
        }
    }

    /// <summary>
    /// Puts a strip back to full opacity with no transform and no effect.
    /// </summary>
    private static void ResetLoopVisualState(Border container)
    {
        container.Opacity = 1;
        container.RenderTransform = null;
        container.Effect = null;
    }

    /// <summary>
    /// Waits out the loop's start delay, then starts the timer on the UI thread. The check is
    /// repeated there because a configuration call or hiding may have happened meanwhile.
    /// </summary>
    private async Task StartLoopTimerDelayedAsync(DispatcherTimer timer, Border target, int delayMs, CancellationTokenSource cts)
    {
        try
        {
            await Task.Delay(delayMs, cts.Token);
            // A hidden target leaves the timer stopped. The next ConfigureStripLoop call decides
            // again.
            if (cts.Token.IsCancellationRequested || !target.IsVisible)
            {
                return;
            }

            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                if (!timer.IsEnabled && target.IsVisible)
                {
                    timer.Start();
                }
            });
        }
        catch (OperationCanceledException)
        {
            // 延迟等待期间切换方案，旧延迟任务静默结束
        }
        finally
        {
            // This method does not know which strip it serves, so it clears whichever field still
            // holds its own source and leaves newer sources alone.
            if (ReferenceEquals(_mainStripLoopDelayCts, cts))
            {
                _mainStripLoopDelayCts?.Dispose();
                _mainStripLoopDelayCts = null;
            }

            if (ReferenceEquals(_referenceStripLoopDelayCts, cts))
            {
                _referenceStripLoopDelayCts?.Dispose();
                _referenceStripLoopDelayCts = null;
            }

            RefreshAnimationFlag();
        }
    }

    /// <summary>
    /// Steps a value from `from` to `to` along a smoothstep curve, pausing about 16 ms between
    /// frames. Elapsed time, not frame count, sets progress, so slow frames skip ahead rather than
    /// stretch the animation.
    /// </summary>
    private static async Task AnimateDoubleAsync(Action<double> setter, double from, double to, int durationMs, CancellationToken ct)
    {
        // A zero or negative duration sets the final value once and returns.
        if (durationMs <= 0)
        {
            await Dispatcher.UIThread.InvokeAsync(() => setter(to));
            return;
        }

        var stopwatch = Stopwatch.StartNew();
        while (!ct.IsCancellationRequested)
        {
            var elapsed = stopwatch.Elapsed.TotalMilliseconds;
            var t = Math.Clamp(elapsed / durationMs, 0, 1);
            // Example: t = 0.25 gives 0.0625 × 2.5 = 0.156 and t = 0.5 gives 0.5, so motion starts
            // and ends slowly.
            var eased = t * t * (3 - 2 * t); // smoothstep
            var value = from + ((to - from) * eased);
            await Dispatcher.UIThread.InvokeAsync(() => setter(value));

            // The final frame always writes exactly `to`, because t is clamped to 1.
            if (t >= 1)
            {
                return;
            }

            await Task.Delay(16, ct);
        }

        // Reached when cancellation is seen at the loop check. Callers get an
        // OperationCanceledException either way, never a silent return.
        ct.ThrowIfCancellationRequested();
    }

    /// <summary>
    /// Returns 1 when the lines shifted forward by one, −1 when they shifted back by one, and 0 for
    /// anything else.
    /// </summary>
    private static int GetTrailDirection(StageCanvasState previous, StageCanvasState next)
    {
        // Nulls become empty so that null and "" compare equal under the ordinal checks.
        var prevCurrent = previous.TrailCurrentLine ?? string.Empty;
        var prevPrevious = previous.TrailPreviousLine ?? string.Empty;
        var prevNext = previous.TrailNextLine ?? string.Empty;
        var nextCurrent = next.TrailCurrentLine ?? string.Empty;
        var nextPrevious = next.TrailPreviousLine ?? string.Empty;
        var nextNext = next.TrailNextLine ?? string.Empty;

        // Example: old (previous A, current B, next C) and new (B, C, D) match here and return 1.
        // A blank old current line is excluded because two blank lines would match without any
        // real shift.
        if (!string.IsNullOrWhiteSpace(prevCurrent) &&
            string.Equals(prevCurrent, nextPrevious, StringComparison.Ordinal) &&
            string.Equals(prevNext, nextCurrent, StringComparison.Ordinal))
        {
            return 1;
        }

        // Example: old (A, B, C) and new (Z, A, B) return −1.
        if (!string.IsNullOrWhiteSpace(prevCurrent) &&
            string.Equals(prevCurrent, nextNext, StringComparison.Ordinal) &&
            string.Equals(prevPrevious, nextCurrent, StringComparison.Ordinal))
        {
            return -1;
        }

        return 0;
    }

}
