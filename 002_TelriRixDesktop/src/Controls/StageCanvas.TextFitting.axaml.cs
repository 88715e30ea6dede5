/*
 * Styles, fills and sizes the stage canvas's main text block and its three-line lyric trail from a
 * StageCanvasState. UpdateMainText and UpdateTrailText copy style settings onto the PART_
 * controls. After a canvas resize, OnCanvasSizeChanged either redraws the trail at once or posts
 * ApplyMainTextAutoFit to the UI dispatcher. That method subtracts the measured reference and
 * version blocks from the padded canvas area, then binary-searches a font size at which the main
 * text fits. The _isApplyingMainTextAutoFit flag blocks re-entry while a size is being applied,
 * and _lastMainTextFitSignature skips a fit whose inputs match the last one applied. All trial
 * measurements use detached TextBlocks that copy the live block's font settings, so the visible
 * control only changes once a size has been chosen.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Media;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using TelriRix.Desktop.Models;

namespace TelriRix.Desktop.Controls;

public partial class StageCanvas : UserControl
{
    /// <summary>
    /// Sets the main text's style, content and visibility from state at the theme's font size,
    /// clamped to 10–260. ApplyMainTextAutoFit may shrink that size later, once layout gives the
    /// canvas its real size.
    /// </summary>
    private void UpdateMainText(StageCanvasState state)
    {
        var displayText = ApplyTextTransform(state.Text ?? string.Empty, state.MainTextTransform);
        // A verse number is only shown for the "verse" display type (case-insensitive) with
        // ShowVerseNumber on. For example, reference "Book 3:16" gives "16".
        var verseNumber = state.ShowVerseNumber
                          && string.Equals(state.DisplayType, "verse", StringComparison.OrdinalIgnoreCase)
            ? TryExtractVerseNumber(state.Reference)
            : null;
        var isLyrics = string.Equals(state.DisplayType, "lyrics", StringComparison.OrdinalIgnoreCase);
        // True only for lyrics with WrapLongLyricsLines on. This same flag also decides which
        // fitting path FitMainTextFont takes.
        var wrapLyrics = ShouldWrapLyricsLines(state);
        var hasVerseNumber = !string.IsNullOrWhiteSpace(verseNumber);

        PART_MainText.Foreground = new SolidColorBrush(ParseColor(state.MainTextColorHex, "#FFFFFF"));
        PART_MainText.FontSize = Math.Clamp(state.MainTextFontSize, 10, 260);
        // Must follow the FontSize assignment, because the line height is a multiple of the
        // clamped size just stored on the control.
        PART_MainText.LineHeight = GetMainTextLineHeight(PART_MainText.FontSize, state.MainTextLineSpacing, hasVerseNumber);
        PART_MainText.FontWeight = ToFontWeight(state.MainTextFontWeight);
        PART_MainText.FontFamily = new FontFamily(FallbackFont(state.MainTextFontFamily));
        PART_MainText.FontStyle = ToFontStyle(state.MainTextFontStyle);
        PART_MainText.TextDecorations = ToTextDecorations(state.MainTextTextDecoration);
        PART_MainText.TextAlignment = ToTextAlignment(state.MainTextAlign);
        // Lyrics follow the wrap setting, and every other display type always wraps. Unwrapped
        // lyrics keep one source line per rendered line, and auto-fit shrinks the font until the
        // longest line fits instead.
        PART_MainText.TextWrapping = isLyrics
            ? (wrapLyrics ? TextWrapping.Wrap : TextWrapping.NoWrap)
            : TextWrapping.Wrap;
        PART_MainText.TextTrimming = TextTrimming.None;
        PART_MainText.Effect = BuildShadowEffect(
            state.MainTextShadowEnabled,
            state.MainTextShadowColorHex,
            state.MainTextShadowBlur,
            state.MainTextShadowDepth,
            state.MainTextShadowDirection);
        // The padding values become the text block's own margin, and the margin values go on the
        // container below. MainTextFits and MainTextFitsNoWrap subtract both sets when they
        // compute room.
        PART_MainText.Margin = new Thickness(
            state.MainTextPaddingLeft,
            state.MainTextPaddingTop,
            state.MainTextPaddingRight,
            state.MainTextPaddingBottom);

        PART_MainContainer.Margin = new Thickness(
            state.MainTextMarginLeft,
            state.MainTextMarginTop,
            state.MainTextMarginRight,
            state.MainTextMarginBottom);

        // Full-width strips are sized from GetAvailableContentWidth, which reads the canvas
        // Bounds, so the strip width is only as current as the last layout.
        ApplyStripWidth(
            PART_MainContainer,
            state.MainTextStripFullWidth,
            state.MainTextMarginLeft,
            state.MainTextMarginRight,
            state.ContentAnchorX,
            state);

        // Runs after FontSize is set, because the verse-number run's size is derived from
        // PART_MainText.FontSize.
        ApplyMainTextContent(displayText, verseNumber);

        ApplyStripBackground(
            PART_MainContainer,
            state.MainTextStripStyle,
            state.MainTextStripPrimaryHex,
            state.MainTextStripSecondaryHex,
            state.MainTextStripGradientType,
            state.MainTextStripGradientDirection,
            state.MainTextStripRadius,
            state.MainTextStripRadiusUnlinked,
            state.MainTextStripRadiusTopLeft,
            state.MainTextStripRadiusTopRight,
            state.MainTextStripRadiusBottomRight,
            state.MainTextStripRadiusBottomLeft,
            state.MainTextStripBorderWidth,
            state.MainTextStripBorderHex);

        // Visibility tests the raw state.Text, not the transformed text. A hidden container also
        // makes ApplyMainTextAutoFit return without fitting.
        PART_MainContainer.IsVisible = !IsTrailMode(state)
                                       && !string.IsNullOrWhiteSpace(state.Text);
    }

    /// <summary>
    /// Clamps the spacing factor to 0.8–2.5 and adds 0.08 when a verse number is inline. Example:
    /// size 60, spacing 1.2, with a verse number gives 60 × 1.28 = 76.8.
    /// </summary>
    private static double GetMainTextLineHeight(double fontSize, double lineSpacingFactor, bool hasVerseNumber)
    {
        var factor = Math.Clamp(lineSpacingFactor, 0.8, 2.5);
        var verseBump = hasVerseNumber ? 0.08 : 0.0;
        return Math.Max(0, fontSize * (factor + verseBump));
    }

    /// <summary>
    /// Repeats UpdateMainText's verse test from state alone, so fitting code can compute the same
    /// line height without keeping verseNumber around.
    /// </summary>
    private static bool HasInlineVerseNumber(StageCanvasState state)
    {
        return state.ShowVerseNumber
               && string.Equals(state.DisplayType, "verse", StringComparison.OrdinalIgnoreCase)
               && !string.IsNullOrWhiteSpace(TryExtractVerseNumber(state.Reference));
    }

    /// <summary>
    /// Blank text or no verse number clears Inlines and sets plain Text. Otherwise Text gets the
    /// combined string, and Inlines carry three runs: the superscript number, a space, and the body
    /// text at the block's own size.
    /// </summary>
    private void ApplyMainTextContent(string baseText, string? verseNumber)
    {
        if (string.IsNullOrWhiteSpace(baseText) || string.IsNullOrWhiteSpace(verseNumber))
        {
            PART_MainText.Inlines = null;
            PART_MainText.Text = baseText;
            return;
        }

        PART_MainText.Text = $"{verseNumber} {baseText}";

        // The number is drawn at 30% of the main size, with a floor of 6. A size of 100 gives 30,
        // and a size of 15 gives 6 instead of 4.5.
        var verseFontSize = Math.Max(PART_MainText.FontSize * 0.30, 6);
        PART_MainText.Inlines = new InlineCollection
        {
            new Run(verseNumber)
            {
                FontSize = verseFontSize,
                BaselineAlignment = BaselineAlignment.Superscript
            },
            new Run(" "),
            new Run(baseText)
        };
    }

    /// <summary>
    /// Returns the run of digits right after the last colon, trimmed. "Book 3:16-18" gives "16".
    /// "Book 3", "Book 3:" and "Book 3: a" all give null.
    /// </summary>
    private static string? TryExtractVerseNumber(string? reference)
    {
        if (string.IsNullOrWhiteSpace(reference))
        {
            return null;
        }

        var colonIndex = reference.LastIndexOf(':');
        if (colonIndex < 0 || colonIndex == reference.Length - 1)
        {
            return null;
        }

        var suffix = reference[(colonIndex + 1)..].Trim();
        if (string.IsNullOrWhiteSpace(suffix))
        {
            return null;
        }

        var i = 0;
        while (i < suffix.Length && char.IsDigit(suffix[i]))
        {
            i++;
        }

        // i counts the leading digits, so a suffix that begins with a non-digit yields null rather
        // than an empty string.
        return i > 0 ? suffix[..i] : null;
    }

    /// <summary>
    /// Fills the previous, current and next trail lines. The current line falls back to state.Text.
    /// All three use the main text transform and colour, but the font, weight, alignment and
    /// effects here are fixed and ignore the theme's other main-text settings.
    /// </summary>
    private void UpdateTrailText(StageCanvasState state)
    {
        var currentLine = ApplyTextTransform(state.TrailCurrentLine ?? state.Text ?? string.Empty, state.MainTextTransform);
        var previousLine = ApplyTextTransform(state.TrailPreviousLine ?? string.Empty, state.MainTextTransform);
        var nextLine = ApplyTextTransform(state.TrailNextLine ?? string.Empty, state.MainTextTransform);

        var wrapLyrics = ShouldWrapLyricsLines(state);

        PART_TrailPreviousText.Text = previousLine;
        PART_TrailCurrentText.Text = currentLine;
        PART_TrailNextText.Text = nextLine;

        var availableTextWidth = Math.Max(1, GetAvailableContentWidth(state));
        // The trail clamps the theme size to 20–220, a narrower range than the main text uses.
        var themeFont = Math.Clamp(state.MainTextFontSize, 20, 220);
        // With wrapping, the theme size is used as it is. Without it, the current line is fitted
        // to the width. Adjacent lines are scaled by TrailAdjacentVisualScale, kept at least 16
        // and never larger than the current line.
        var currentFontSize = wrapLyrics
            ? themeFont
            : FitTrailCurrentFont(themeFont, currentLine, availableTextWidth);
        var adjacentFontSize = wrapLyrics
            ? currentFontSize
            : Math.Clamp(
                currentFontSize * TrailAdjacentVisualScale,
                16,
                currentFontSize);

        var trailFont = new FontFamily("Inter");
        var trailAlign = TextAlignment.Center;
        PART_TrailPreviousText.FontFamily = trailFont;
        PART_TrailCurrentText.FontFamily = trailFont;
        PART_TrailNextText.FontFamily = trailFont;
        PART_TrailPreviousText.FontSize = adjacentFontSize;
        PART_TrailCurrentText.FontSize = currentFontSize;
        PART_TrailNextText.FontSize = adjacentFontSize;
        PART_TrailPreviousText.FontWeight = FontWeight.Medium;
        PART_TrailCurrentText.FontWeight = FontWeight.SemiBold;
        PART_TrailNextText.FontWeight = FontWeight.Medium;
        PART_TrailPreviousText.TextAlignment = trailAlign;
        PART_TrailCurrentText.TextAlignment = trailAlign;
        PART_TrailNextText.TextAlignment = trailAlign;
        PART_TrailPreviousText.TextWrapping = wrapLyrics ? TextWrapping.Wrap : TextWrapping.NoWrap;
        PART_TrailCurrentText.TextWrapping = wrapLyrics ? TextWrapping.Wrap : TextWrapping.NoWrap;
        PART_TrailNextText.TextWrapping = wrapLyrics ? TextWrapping.Wrap : TextWrapping.NoWrap;
        PART_TrailPreviousText.TextTrimming = wrapLyrics ? TextTrimming.None : TextTrimming.CharacterEllipsis;
        PART_TrailCurrentText.TextTrimming = wrapLyrics ? TextTrimming.None : TextTrimming.CharacterEllipsis;
        PART_TrailNextText.TextTrimming = wrapLyrics ? TextTrimming.None : TextTrimming.CharacterEllipsis;
        PART_TrailPreviousText.TextDecorations = null;
        PART_TrailCurrentText.TextDecorations = null;
        PART_TrailNextText.TextDecorations = null;
        PART_TrailPreviousText.FontStyle = FontStyle.Normal;
        PART_TrailCurrentText.FontStyle = FontStyle.Normal;
        PART_TrailNextText.FontStyle = FontStyle.Normal;

        var baseColor = ParseColor(state.MainTextColorHex, "#FFFFFF");
        var mainBrush = new SolidColorBrush(baseColor);
        // Adjacent lines get 54% of the base alpha, held within 26–255. Opaque 255 gives 137.7,
        // rounded to 138. An alpha of 40 gives 21.6, rounded to 22, then raised to 26.
        var adjacentAlpha = (byte)Math.Clamp((int)Math.Round(baseColor.A * 0.54), 26, 255);
        var adjacentBrush = new SolidColorBrush(Color.FromArgb(adjacentAlpha, baseColor.R, baseColor.G, baseColor.B));
        PART_TrailPreviousText.Foreground = adjacentBrush;
        PART_TrailCurrentText.Foreground = mainBrush;
        PART_TrailNextText.Foreground = adjacentBrush;

        // The same two blur effect instances are reused on every call, with only their radius
        // updated in place.
        var trailBlurRadius = ComputeTrailBlurRadius();
        _trailPreviousBlurEffect.Radius = trailBlurRadius;
        _trailNextBlurEffect.Radius = trailBlurRadius;

        PART_TrailPreviousText.Effect = _trailPreviousBlurEffect;
        PART_TrailCurrentText.Effect = null;
        PART_TrailNextText.Effect = _trailNextBlurEffect;

        PART_TrailPreviousText.Margin = new Thickness(0);
        PART_TrailCurrentText.Margin = new Thickness(0);
        PART_TrailNextText.Margin = new Thickness(0);
        // All three lines get the same fixed width used for fitting, so centring and ellipsis
        // trimming work against the width the font was sized for.
        PART_TrailPreviousText.Width = availableTextWidth;
        PART_TrailCurrentText.Width = availableTextWidth;
        PART_TrailNextText.Width = availableTextWidth;
        PART_TrailPreviousText.HorizontalAlignment = HorizontalAlignment.Stretch;
        PART_TrailCurrentText.HorizontalAlignment = HorizontalAlignment.Stretch;
        PART_TrailNextText.HorizontalAlignment = HorizontalAlignment.Stretch;

        ApplyTrailAdjacentRestScale(wrapLyrics);

        // The trail never shows a strip background or border, and it stays visible even when every
        // line is empty.
        PART_TrailContainer.Background = null;
        PART_TrailContainer.BorderThickness = new Thickness(0);
        PART_TrailContainer.IsVisible = true;
    }

    /// <summary>
    /// Short lines are first enlarged so their width nears TrailTargetWidthFillRatio of the
    /// available width. The growth is limited by TrailMaxUpscaleFactor and 260, and never goes
    /// below the theme size. Example: a measured width of 400 against a target of 800 gives a
    /// factor of 2, so size 80 becomes 160 if the cap allows it.
    /// </summary>
    private double FitTrailCurrentFont(double themeFontSize, string currentLine, double availableWidth)
    {
        if (string.IsNullOrWhiteSpace(currentLine))
        {
            return themeFontSize;
        }

        var best = themeFontSize;
        var measured = MeasureTrailTextNoWrap(PART_TrailCurrentText, currentLine, themeFontSize).Width;
        var targetFill = availableWidth * TrailTargetWidthFillRatio;
        if (measured > 0.5 && measured < targetFill)
        {
            var scaleFactor = targetFill / measured;
            best = Math.Clamp(
                themeFontSize * Math.Clamp(scaleFactor, 1, TrailMaxUpscaleFactor),
                themeFontSize,
                260);
        }

        // Width does not scale exactly with font size, so the enlarged size is checked again
        // before it is returned.
        if (TrailCurrentLineFits(currentLine, best, availableWidth))
        {
            return best;
        }

        var lo = TrailCurrentFontFloor;
        var hi = best;
        var fit = lo;
        // Fourteen halvings narrow the gap between TrailCurrentFontFloor and best to 1/16384 of
        // its start. fit starts at the floor, so the floor is returned even when nothing fits, and
        // ellipsis trimming cuts off the overflow.
        for (var i = 0; i < 14; i++)
        {
            var mid = (lo + hi) / 2.0;
            if (TrailCurrentLineFits(currentLine, mid, availableWidth))
            {
                fit = mid;
                lo = mid;
            }
            else
            {
                hi = mid;
            }
        }

        return Math.Clamp(fit, TrailCurrentFontFloor, best);
    }

    private bool TrailCurrentLineFits(string text, double fontSize, double availableWidth)
    {
        // The 0.5 tolerance absorbs sub-pixel rounding in the measured width.
        return MeasureTrailTextNoWrap(PART_TrailCurrentText, text, fontSize).Width <= availableWidth + 0.5;
    }

    /// <summary>
    /// Measures a throwaway copy with an unlimited size, so the width is the full single-line width
    /// and the live trail block is left unchanged.
    /// </summary>
    private static Size MeasureTrailTextNoWrap(TextBlock source, string text, double fontSize)
    {
        var tb = new TextBlock
        {
            Text = text,
            FontSize = fontSize,
            FontWeight = source.FontWeight,
            FontFamily = source.FontFamily,
            FontStyle = source.FontStyle,
            TextWrapping = TextWrapping.NoWrap,
            TextAlignment = source.TextAlignment,
            TextDecorations = source.TextDecorations
        };
        tb.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        return tb.DesiredSize;
    }

    private static bool ShouldWrapLyricsLines(StageCanvasState state)
    {
        return string.Equals(state.DisplayType, "lyrics", StringComparison.OrdinalIgnoreCase)
               && state.WrapLongLyricsLines;
    }

    /// <summary>
    /// The editor selection overlay is queued on every resize. Fitting is skipped while a fit is
    /// being applied, so a size change raised during that work does not start another fit.
    /// </summary>
    private void OnCanvasSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        QueueEditorSelectionVisualUpdate();
        if (_isApplyingMainTextAutoFit)
        {
            return;
        }

        var state = State ?? StageCanvasState.Empty;
        // Trail layout depends only on width, so it is redone at once here instead of being
        // deferred.
        if (IsTrailMode(state))
        {
            UpdateTrailText(state);
            return;
        }

        ScheduleMainTextAutoFit(state);
    }

    /// <summary>
    /// Theme thumbnails and trail mode never schedule a fit here. The fit is posted at Render
    /// priority with the state captured at this moment, so it runs after the current call returns,
    /// not inside it.
    /// </summary>
    private void ScheduleMainTextAutoFit(StageCanvasState state)
    {
        if (_isApplyingMainTextAutoFit || IsTrailMode(state) || state.IsThemeThumbnail)
        {
            return;
        }

        Dispatcher.UIThread.Post(
            () => ApplyMainTextAutoFit(state),
            DispatcherPriority.Render);
    }

    /// <summary>
    /// Measures the header and version blocks and takes what remains of the padded content height
    /// for the main text. It fits a size, then applies that size, the line height and the verse-run
    /// size. It returns early when the text is hidden or blank, there is no room, or the inputs
    /// match the last fit.
    /// </summary>
    private void ApplyMainTextAutoFit(StageCanvasState state)
    {
        if (_isApplyingMainTextAutoFit || !PART_MainContainer.IsVisible || string.IsNullOrWhiteSpace(PART_MainText.Text))
        {
            return;
        }

        var availableWidth = GetAvailableContentWidth(state);
        var availableHeight = GetAvailableContentHeight(state);
        if (availableWidth <= 0 || availableHeight <= 0)
        {
            return;
        }

        var headerHeight = MeasureVisibleContainerHeight(PART_RefAboveContainer, PART_RefAboveText, availableWidth)
                           + MeasureVisibleContainerHeight(PART_RefBelowContainer, PART_RefBelowText, availableWidth);
        var versionHeight = MeasureVisibleContainerHeight(PART_VersionContainer, PART_VersionText, availableWidth);
        if (state.IsThemeThumbnail)
        {
            // For thumbnails, the header and version together may use at most 34% of the height,
            // scaled down in proportion. Example: height 300 gives a cap of 102. A header of 90
            // and a version of 60 (150 in total) are scaled by 0.68, to 61.2 and 40.8.
            var thumbnailHeaderFooterCap = availableHeight * 0.34;
            var headerVersionHeight = headerHeight + versionHeight;
            if (headerVersionHeight > thumbnailHeaderFooterCap && headerVersionHeight > 0.01)
            {
                var compactionScale = thumbnailHeaderFooterCap / headerVersionHeight;
                headerHeight *= compactionScale;
                versionHeight *= compactionScale;
            }
        }

        var maxMainHeight = Math.Max(0, availableHeight - headerHeight - versionHeight);
        if (maxMainHeight <= 0)
        {
            return;
        }

        // The lower clamp here is 6, while UpdateMainText uses 10. The fitted size can never
        // exceed this theme size.
        var themeFontSize = Math.Clamp(state.MainTextFontSize, 6, 260);
        // The signature is stored only after a fit has been fully applied. An exception thrown
        // during applying leaves the old signature in place, so the next call tries again.
        var fitSignature = BuildMainTextFitSignature(state, availableWidth, maxMainHeight, headerHeight, versionHeight, themeFontSize);
        if (string.Equals(
                _lastMainTextFitSignature,
                fitSignature,
                StringComparison.Ordinal))
        {
            return;
        }

        // finally clears the flag even on failure, so later resizes can fit again, and queues an
        // overlay refresh for the new text bounds.
        _isApplyingMainTextAutoFit = true;
        try
        {
            var lineSpacingFactor = Math.Clamp(state.MainTextLineSpacing, 0.8, 2.5);
            var fittedFont = FitMainTextFont(state, themeFontSize, maxMainHeight, availableWidth, lineSpacingFactor);
            // Changes of 0.1 or less are ignored, so the control does not re-layout over sub-pixel
            // noise.
            if (Math.Abs(PART_MainText.FontSize - fittedFont) > 0.1)
            {
                PART_MainText.FontSize = fittedFont;
            }

            // Line height is a multiple of the font size, so it is recomputed from the size the
            // control now holds.
            PART_MainText.LineHeight = GetMainTextLineHeight(PART_MainText.FontSize, lineSpacingFactor, HasInlineVerseNumber(state));
            // The inline verse number follows the applied main size at the same 30% ratio.
            if (PART_MainText.Inlines is { Count: > 0 } inlines && inlines[0] is Run verseRun)
            {
                verseRun.FontSize = Math.Max(PART_MainText.FontSize * 0.30, 6);
            }
            _lastMainTextFitSignature = fitSignature;
        }
        finally
        {
            _isApplyingMainTextAutoFit = false;
            QueueEditorSelectionVisualUpdate();
        }
    }

    /// <summary>
    /// Unwrapped lyrics go to their own search. Other text keeps the theme size if it fits;
    /// otherwise a 14-step binary search runs between MainTextAutoFitFloor and the theme size. This
    /// search only shrinks the text, unlike the trail fit, and returns the floor when nothing fits.
    /// </summary>
    private double FitMainTextFont(
        StageCanvasState state,
        double themeFontSize,
        double maxMainHeight,
        double availableWidth,
        double lineSpacingFactor)
    {
        if (ShouldContainUnwrappedLyricsLines(state))
        {
            return FitMainTextFontForUnwrappedLyrics(themeFontSize, maxMainHeight, availableWidth, lineSpacingFactor);
        }

        if (MainTextFits(themeFontSize, maxMainHeight, availableWidth, lineSpacingFactor, HasInlineVerseNumber(state)))
        {
            return themeFontSize;
        }

        var lo = MainTextAutoFitFloor;
        var hi = themeFontSize;
        var best = lo;

        for (var i = 0; i < 14; i++)
        {
            var mid = (lo + hi) / 2.0;
            if (MainTextFits(mid, maxMainHeight, availableWidth, lineSpacingFactor, HasInlineVerseNumber(state)))
            {
                best = mid;
                lo = mid;
            }
            else
            {
                hi = mid;
            }
        }

        return Math.Clamp(best, MainTextAutoFitFloor, themeFontSize);
    }

    /// <summary>
    /// Same search as FitMainTextFont, with 16 steps, but each line must fit the width without
    /// wrapping, as well as fit the height.
    /// </summary>
    private double FitMainTextFontForUnwrappedLyrics(
        double themeFontSize,
        double maxMainHeight,
        double availableWidth,
        double lineSpacingFactor)
    {
        if (MainTextFitsNoWrap(themeFontSize, maxMainHeight, availableWidth, lineSpacingFactor))
        {
            return themeFontSize;
        }

        var lo = MainTextAutoFitFloor;
        var hi = themeFontSize;
        var best = lo;

        for (var i = 0; i < 16; i++)
        {
            var mid = (lo + hi) / 2.0;
            if (MainTextFitsNoWrap(mid, maxMainHeight, availableWidth, lineSpacingFactor))
            {
                best = mid;
                lo = mid;
            }
            else
            {
                hi = mid;
            }
        }

        return Math.Clamp(best, MainTextAutoFitFloor, themeFontSize);
    }

    /// <summary>
    /// Mirrors the unwrapped-lyrics case in UpdateMainText, minus trail mode, which fits its own
    /// lines elsewhere.
    /// </summary>
    private static bool ShouldContainUnwrappedLyricsLines(StageCanvasState state)
    {
        return string.Equals(state.DisplayType, "lyrics", StringComparison.OrdinalIgnoreCase)
               && !state.WrapLongLyricsLines
               && !IsTrailMode(state);
    }

    /// <summary>
    /// Tests one size with no wrapping and no verse-number bump in the line height. The width limit
    /// is the available width minus container margin, text margin, border and padding, with a
    /// minimum of 1. Example: 1920 − 80 − 40 − 4 − 0 = 1796. Width must be at least 1 pixel under
    /// that limit, and height may exceed the room by up to 0.5.
    /// </summary>
    private bool MainTextFitsNoWrap(
        double fontSize,
        double maxMainHeight,
        double availableWidth,
        double lineSpacingFactor)
    {
        var mainMargin = PART_MainText.Margin;
        var mainContainerMargin = PART_MainContainer.Margin;
        var mainBorder = PART_MainContainer.BorderThickness;
        var mainPadding = PART_MainContainer.Padding;

        var mainWidthLimit = Math.Max(
            1,
            availableWidth
            - mainContainerMargin.Left
            - mainContainerMargin.Right
            - mainMargin.Left
            - mainMargin.Right
            - mainBorder.Left
            - mainBorder.Right
            - mainPadding.Left
            - mainPadding.Right);

        var lineHeight = Math.Max(0, fontSize * lineSpacingFactor);
        var measured = MeasureTextBlockNoWrap(
            PART_MainText,
            PART_MainText.Text ?? string.Empty,
            fontSize,
            lineHeight);

        var mainHeight = measured.Height
                         + mainContainerMargin.Top
                         + mainContainerMargin.Bottom
                         + mainMargin.Top
                         + mainMargin.Bottom
                         + mainBorder.Top
                         + mainBorder.Bottom
                         + mainPadding.Top
                         + mainPadding.Bottom;

        var mainFitsWidth = measured.Width <= (mainWidthLimit - 1.0);
        var mainFitsHeight = mainHeight <= maxMainHeight + 0.5;
        return mainFitsWidth && mainFitsHeight;
    }

    /// <summary>
    /// Like MainTextFitsNoWrap, but measures with the live block's wrapping mode, constrained to
    /// the width limit, and includes the verse-number bump. Width here allows 0.5 of slack instead
    /// of requiring a 1-pixel margin.
    /// </summary>
    private bool MainTextFits(
        double fontSize,
        double maxMainHeight,
        double availableWidth,
        double lineSpacingFactor,
        bool hasVerseNumber)
    {
        var mainMargin = PART_MainText.Margin;
        var mainContainerMargin = PART_MainContainer.Margin;
        var mainBorder = PART_MainContainer.BorderThickness;
        var mainPadding = PART_MainContainer.Padding;

        var mainWidthLimit = Math.Max(
            1,
            availableWidth
            - mainContainerMargin.Left
            - mainContainerMargin.Right
            - mainMargin.Left
            - mainMargin.Right
            - mainBorder.Left
            - mainBorder.Right
            - mainPadding.Left
            - mainPadding.Right);

        var lineHeight = GetMainTextLineHeight(fontSize, lineSpacingFactor, hasVerseNumber);
        var measured = MeasureTextBlock(
            PART_MainText,
            PART_MainText.Text ?? string.Empty,
            fontSize,
            mainWidthLimit,
            lineHeight);

        var mainHeight = measured.Height
                         + mainContainerMargin.Top
                         + mainContainerMargin.Bottom
                         + mainMargin.Top
                         + mainMargin.Bottom
                         + mainBorder.Top
                         + mainBorder.Bottom
                         + mainPadding.Top
                         + mainPadding.Bottom;

        var mainFitsWidth = measured.Width <= mainWidthLimit + 0.5;
        var mainFitsHeight = mainHeight <= maxMainHeight + 0.5;
        return mainFitsWidth && mainFitsHeight;
    }

    /// <summary>
    /// Builds a detached copy with an unlimited size and the given line height, so DesiredSize
    /// reports the widest line unwrapped.
    /// </summary>
    private static Size MeasureTextBlockNoWrap(TextBlock source, string text, double fontSize, double lineHeight)
    {
        var temp = new TextBlock
        {
            Text = text,
            FontSize = fontSize,
            FontWeight = source.FontWeight,
            FontFamily = source.FontFamily,
            FontStyle = source.FontStyle,
            TextWrapping = TextWrapping.NoWrap,
            TextAlignment = source.TextAlignment,
            TextDecorations = source.TextDecorations,
            LineHeight = lineHeight
        };
        temp.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        return temp.DesiredSize;
    }

    /// <summary>
    /// The copy keeps the source's wrapping mode, so maxWidth only wraps text when the source
    /// wraps. A null lineHeight falls back to the source's current line height.
    /// </summary>
    private static Size MeasureTextBlock(TextBlock source, string text, double fontSize, double maxWidth, double? lineHeight = null)
    {
        var temp = new TextBlock
        {
            Text = text,
            FontSize = fontSize,
            FontWeight = source.FontWeight,
            FontFamily = source.FontFamily,
            FontStyle = source.FontStyle,
            TextWrapping = source.TextWrapping,
            TextAlignment = source.TextAlignment,
            TextDecorations = source.TextDecorations,
            LineHeight = lineHeight ?? source.LineHeight
        };
        temp.Measure(new Size(maxWidth, double.PositiveInfinity));
        return temp.DesiredSize;
    }

    /// <summary>
    /// Gives 0 for a hidden container or blank text. Otherwise it measures the text at its current
    /// size, wrapped within the container's inner width, and adds every vertical margin, border and
    /// padding.
    /// </summary>
    private static double MeasureVisibleContainerHeight(Border container, TextBlock textBlock, double availableWidth)
    {
        if (!container.IsVisible || string.IsNullOrWhiteSpace(textBlock.Text))
        {
            return 0;
        }

        var textMargin = textBlock.Margin;
        var containerMargin = container.Margin;
        var border = container.BorderThickness;
        var padding = container.Padding;

        var widthLimit = Math.Max(
            1,
            availableWidth
            - containerMargin.Left
            - containerMargin.Right
            - textMargin.Left
            - textMargin.Right
            - border.Left
            - border.Right
            - padding.Left
            - padding.Right);

        var measured = MeasureTextBlock(textBlock, textBlock.Text ?? string.Empty, textBlock.FontSize, widthLimit);
        return measured.Height
               + containerMargin.Top
               + containerMargin.Bottom
               + textMargin.Top
               + textMargin.Bottom
               + border.Top
               + border.Bottom
               + padding.Top
               + padding.Bottom;
    }

    /// <summary>
    /// Each side's padding is clamped to 0–800 and the result is floored at 0. Example: 1920 − 100
    /// − 100 = 1720.
    /// </summary>
    private double GetAvailableContentWidth(StageCanvasState state)
    {
        var paddingLeft = Math.Clamp(state.PaddingLeft, 0, 800);
        var paddingRight = Math.Clamp(state.PaddingRight, 0, 800);
        var canvasWidth = GetCanvasWidth();
        return Math.Max(0, canvasWidth - paddingLeft - paddingRight);
    }

    private double GetAvailableContentHeight(StageCanvasState state)
    {
        var paddingTop = Math.Clamp(state.PaddingTop, 0, 800);
        var paddingBottom = Math.Clamp(state.PaddingBottom, 0, 800);
        var canvasHeight = GetCanvasHeight();
        return Math.Max(0, canvasHeight - paddingTop - paddingBottom);
    }

    /// <summary>
    /// Before the first layout, Bounds is empty, so the explicit Width is used. If that is unset or
    /// not finite, 1920 is used.
    /// </summary>
    private double GetCanvasWidth()
    {
        var boundsWidth = Bounds.Width;
        if (boundsWidth > 0)
        {
            return boundsWidth;
        }

        return double.IsFinite(Width) && Width > 0 ? Width : 1920;
    }

    /// <summary>
    /// Uses the same fallback order as GetCanvasWidth, with 1080 as the final default.
    /// </summary>
    private double GetCanvasHeight()
    {
        var boundsHeight = Bounds.Height;
        if (boundsHeight > 0)
        {
            return boundsHeight;
        }

        return double.IsFinite(Height) && Height > 0 ? Height : 1080;
    }

    /// <summary>
    /// A strip that is not full width auto-sizes (NaN width) at the anchor's alignment. A
    /// full-width strip takes the available width minus its margins, with negative margins counted
    /// as 0. Example: 1720 with margins 30 and −10 gives 1690.
    /// </summary>
    private void ApplyStripWidth(
        Border container,
        bool fullWidth,
        double marginLeft,
        double marginRight,
        string horizontalAnchor,
        StageCanvasState state)
    {
        if (!fullWidth)
        {
            container.Width = double.NaN;
            container.HorizontalAlignment = ToHorizontalAnchor(horizontalAnchor);
            return;
        }

        var availableWidth = GetAvailableContentWidth(state);
        var marginX = Math.Max(0, marginLeft) + Math.Max(0, marginRight);
        container.Width = Math.Max(0, availableWidth - marginX);
        container.HorizontalAlignment = HorizontalAlignment.Stretch;
    }
}
