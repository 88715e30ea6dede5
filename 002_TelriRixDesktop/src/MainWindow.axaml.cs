/*
 * Runs the main window's interactive behaviour: the onboarding tour overlay, Enter-key handling in
 * the sign-in fields, a modal for editing a transcript selection, window-wide keyboard shortcuts,
 * the clipboard copy buttons, and the close and dispose sequence. Most of it reads from and drives
 * the LiveCastViewModel held in DataContext, and each handler returns without effect when that
 * view model is absent. The tour layout resolves a target control's rectangle, then places four
 * mask borders around it, a highlight border on it and a card beside it. The transcript modal and
 * its buttons share a busy flag that decides which buttons are enabled. OnClosing may stop a close
 * to ask about unsaved session changes, and OnClosed then disposes the view model and the service
 * scope.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Threading;
using TelriRix.Desktop.Controls;
using TelriRix.Desktop.Services;
using TelriRix.Desktop.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using TelriRix.Application.Services;
using Material.Icons;

namespace TelriRix.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// Cuts a see-through hole over the current tour target by placing four masks around it, rather
    /// than one mask with a cut-out. The highlight border outlines the hole and the card is placed
    /// next to it, so every rectangle here is in window coordinates and is compared against Bounds.
    /// </summary>
    private void UpdateOnboardingLayout()
    {
        if (DataContext is not LiveCastViewModel vm)
            return;

        var topMask = this.FindControl<Border>("OnboardingMaskTop");
        var leftMask = this.FindControl<Border>("OnboardingMaskLeft");
        var rightMask = this.FindControl<Border>("OnboardingMaskRight");
        var bottomMask = this.FindControl<Border>("OnboardingMaskBottom");
        var highlightBorder = this.FindControl<Border>("OnboardingHighlightBorder");
        var cardBorder = this.FindControl<Border>("OnboardingCard");

        // If any of the six named overlay parts is missing, the layout is left exactly as it was.
        if (topMask is null || leftMask is null || rightMask is null || bottomMask is null || highlightBorder is null || cardBorder is null)
            return;

        // A hidden tour collapses every mask to zero size and parks the card at -10000 on both
        // axes, off-screen, instead of changing its visibility.
        if (!vm.IsOnboardingTourVisible)
        {
            SetCanvasRect(topMask, 0, 0, 0, 0);
            SetCanvasRect(leftMask, 0, 0, 0, 0);
            SetCanvasRect(rightMask, 0, 0, 0, 0);
            SetCanvasRect(bottomMask, 0, 0, 0, 0);
            highlightBorder.Width = 0;
            highlightBorder.Height = 0;
            Canvas.SetLeft(cardBorder, -10000);
            Canvas.SetTop(cardBorder, -10000);
            return;
        }

        // An unresolved target falls back to a centred 320x200 box; for a 1000x800 window that box
        // is (340, 300, 320, 200).
        var targetBounds = ResolveOnboardingTargetBounds(vm.CurrentOnboardingTargetKey)
            ?? new Rect((Bounds.Width * 0.5) - 160, (Bounds.Height * 0.5) - 100, 320, 200);

        // The origin moves 8 up and left while the size grows by OnboardingCardPadding, so the
        // hole starts 8 before the target and ends OnboardingCardPadding minus 8 past its right
        // and bottom edges.
        var inflated = new Rect(
            targetBounds.X - 8,
            targetBounds.Y - 8,
            targetBounds.Width + OnboardingCardPadding,
            targetBounds.Height + OnboardingCardPadding);

        // Each edge is clamped into the window on its own, so a target partly off-screen still
        // gives a valid hole; an inflated X of -5 becomes 0.
        var hLeft = Math.Clamp(inflated.X, 0, Bounds.Width);
        var vTop = Math.Clamp(inflated.Y, 0, Bounds.Height);
        var hRight = Math.Clamp(inflated.Right, 0, Bounds.Width);
        var vBottom = Math.Clamp(inflated.Bottom, 0, Bounds.Height);

        // After clamping, right can equal left (for example when the whole target lies to the
        // right of the window), so the width is floored at 0 rather than going negative.
        var hWidth = Math.Max(0, hRight - hLeft);
        var vHeight = Math.Max(0, vBottom - vTop);
        var effectiveHighlightRect = new Rect(hLeft, vTop, hWidth, vHeight);

        // Top and bottom strips span the full width, while the left and right strips cover only
        // the hole's height, so the four never overlap. For a 1000x800 window and a hole at (100,
        // 50, 300, 60): top is 1000x50, bottom starts at y 110 with height 690, left is 100x60 at
        // y 50, and right starts at x 400 with width 600.
        SetCanvasRect(topMask, 0, 0, Bounds.Width, effectiveHighlightRect.Top);
        SetCanvasRect(bottomMask, 0, effectiveHighlightRect.Bottom, Bounds.Width, Math.Max(0, Bounds.Height - effectiveHighlightRect.Bottom));
        SetCanvasRect(leftMask, 0, effectiveHighlightRect.Top, effectiveHighlightRect.Left, effectiveHighlightRect.Height);
        SetCanvasRect(rightMask, effectiveHighlightRect.Right, effectiveHighlightRect.Top, Math.Max(0, Bounds.Width - effectiveHighlightRect.Right), effectiveHighlightRect.Height);

        highlightBorder.Width = effectiveHighlightRect.Width;
        highlightBorder.Height = effectiveHighlightRect.Height;
        Canvas.SetLeft(highlightBorder, effectiveHighlightRect.X);
        Canvas.SetTop(highlightBorder, effectiveHighlightRect.Y);

        // Width is read from the declared Width, and height from the measured Bounds because it
        // follows the content. An unset Width (NaN) or a zero height before the first layout fails
        // the > 0 test, so 360 and 190 are used instead.
        var cardWidth = cardBorder.Width > 0 ? cardBorder.Width : 360;
        var cardHeight = cardBorder.Bounds.Height > 0 ? cardBorder.Bounds.Height : 190;

        var rightPlacementX = effectiveHighlightRect.Right + OnboardingCardPadding;
        var leftPlacementX = effectiveHighlightRect.Left - cardWidth - OnboardingCardPadding;

        // Tries the right side of the hole first, if it fits inside the right margin. Next it
        // tries the left side, if that keeps at least OnboardingCardPadding from the left edge.
        // Otherwise the card is centred horizontally. The Math.Max on the upper bound keeps
        // Math.Clamp from throwing when the window is narrower than the card plus both margins.
        var cardX = rightPlacementX + cardWidth <= Bounds.Width - OnboardingCardPadding
            ? rightPlacementX
            : leftPlacementX >= OnboardingCardPadding
                ? leftPlacementX
                : Math.Clamp((Bounds.Width - cardWidth) * 0.5, OnboardingCardPadding, Math.Max(OnboardingCardPadding, Bounds.Width - cardWidth - OnboardingCardPadding));

        // The card's top lines up with the hole's top, pushed down or up only as far as needed to
        // stay within the padded window; the same Math.Max guard covers short windows.
        var cardY = Math.Clamp(
            effectiveHighlightRect.Top,
            OnboardingCardPadding,
            Math.Max(OnboardingCardPadding, Bounds.Height - cardHeight - OnboardingCardPadding));

        Canvas.SetLeft(cardBorder, cardX);
        Canvas.SetTop(cardBorder, cardY);
    }

    /// <summary>
    /// Sizes below 0 are floored at 0, but the position is used as given, so masks may start at a
    /// hole edge with zero width.
    /// </summary>
    private static void SetCanvasRect(Control control, double x, double y, double width, double height)
    {
        control.Width = Math.Max(0, width);
        control.Height = Math.Max(0, height);
        Canvas.SetLeft(control, x);
        Canvas.SetTop(control, y);
    }

    /// <summary>
    /// Maps a tour key to a control and returns its rectangle in window coordinates. The key is
    /// trimmed and lowercased first, so " History " matches "history". The result is null for a
    /// blank or unknown key, a missing control, or a panel that returns no target, and in each of
    /// those cases the caller uses its centred fallback box.
    /// </summary>
    private Rect? ResolveOnboardingTargetBounds(string? targetKey)
    {
        if (string.IsNullOrWhiteSpace(targetKey))
            return null;

        Control? target = targetKey.Trim().ToLowerInvariant() switch
        {
            "display-output" => DisplayOutputFlyoutButton,
            "keyboard-shortcuts" => KeyboardShortcutsButton,
            "history" => HistoryButton,
            "new-session" => NewSessionButton,
            "theme-editor" => ThemeEditorButton,
            "settings" => SettingsButton,
            "transcript-panel" => this.FindControl<Control>("TranscriptPanel"),
            "bible-panel" => this.FindControl<Control>("BiblePanel"),
            "output-panel" => this.FindControl<OutputPanel>("OutputPanelControl"),
            "start-listening" => this.FindControl<LiveTranscriptPanel>("TranscriptPanel")?.GetTourTarget("start-listening"),
            "breathe" => this.FindControl<LiveTranscriptPanel>("TranscriptPanel")?.GetTourTarget("breathe"),
            "auto-search" => this.FindControl<LiveTranscriptPanel>("TranscriptPanel")?.GetTourTarget("auto-search"),
            "auto-present" => this.FindControl<BibleBrowserPanel>("BiblePanel")?.GetTourTarget("auto-present"),
            "reference-search-input" => this.FindControl<BibleBrowserPanel>("BiblePanel")?.GetTourTarget("reference-search-input"),
            "semantic-context-search-input" => this.FindControl<BibleBrowserPanel>("BiblePanel")?.GetTourTarget("semantic-context-search-input"),
            "content-tab-bible" => this.FindControl<BibleBrowserPanel>("BiblePanel")?.GetTourTarget("content-tab-bible"),
            "content-tab-quotes" => this.FindControl<BibleBrowserPanel>("BiblePanel")?.GetTourTarget("content-tab-quotes"),
            "content-tab-lyrics" => this.FindControl<BibleBrowserPanel>("BiblePanel")?.GetTourTarget("content-tab-lyrics"),
            "account-menu" => AccountMenuButton,
            _ => null
        };

        // A hidden or disabled target is treated the same as a missing one, so the tour never
        // outlines a control the user cannot act on.
        if (target is null || !target.IsVisible || !target.IsEnabled)
            return null;

        // TranslatePoint gives null when the target has no visual path to this window; only the
        // position is translated, and the size comes from the target's own Bounds.
        var topLeft = target.TranslatePoint(new Point(0, 0), this);
        if (topLeft is null)
            return null;

        return new Rect(topLeft.Value, target.Bounds.Size);
    }

    /// <summary>
    /// When the password field is shown, Enter moves focus to it instead of submitting anything. In
    /// forgot-password mode, Enter sends the reset request. In every other case the key is left
    /// unhandled, and a busy auth flow ignores Enter entirely.
    /// </summary>
    private void OnAuthEmailKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
            return;

        if (DataContext is not LiveCastViewModel vm || vm.IsAuthBusy)
            return;

        if (this.FindControl<TextBox>("AuthPasswordBox") is { } passwordBox
            && vm.IsAuthPasswordVisible)
        {
            passwordBox.Focus();
            e.Handled = true;
            return;
        }

        if (vm.IsAuthModeForgot)
        {
            vm.ForgotPasswordCommand.Execute(null);
            e.Handled = true;
        }
    }

    /// <summary>
    /// Runs whichever command matches the current auth mode, and marks Enter handled even when no
    /// mode matches, so the key never reaches the window shortcuts.
    /// </summary>
    private void OnAuthPasswordKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
            return;

        if (DataContext is not LiveCastViewModel vm || vm.IsAuthBusy)
            return;

        if (vm.IsAuthModeLogin)
        {
            vm.LoginCommand.Execute(null);
        }
        else if (vm.IsAuthModeSignup)
        {
            vm.RegisterCommand.Execute(null);
        }
        else if (vm.IsAuthModeReset)
        {
            vm.ResetPasswordCommand.Execute(null);
        }

        e.Handled = true;
    }

    /// <summary>
    /// Nothing opens when the transcript selection is blank or the overlay parts are missing. The
    /// busy flag is reset so that the buttons reflect the newly loaded text.
    /// </summary>
    private void OpenTranscriptEditModalFromSelection()
    {
        var transcriptPanel = this.FindControl<LiveTranscriptPanel>("TranscriptPanel");
        var selectedText = transcriptPanel?.GetSelectedText();
        if (string.IsNullOrWhiteSpace(selectedText))
            return;

        var overlay = this.FindControl<Grid>("TranscriptEditOverlay");
        var editor = this.FindControl<TextBox>("TranscriptEditTextBox");

        if (overlay is null || editor is null)
            return;

        editor.Text = selectedText;
        overlay.IsVisible = true;
        _isTranscriptEditBusy = false;
        UpdateTranscriptEditButtons();

        // Focus and select-all are posted at Background priority, so they run after the overlay's
        // visibility change has been processed rather than inside this call.
        Dispatcher.UIThread.Post(() =>
        {
            editor.Focus();
            editor.SelectionStart = 0;
            editor.SelectionEnd = editor.Text?.Length ?? 0;
        }, DispatcherPriority.Background);
    }

    /// <summary>
    /// Every modal action ends here, so closing always clears the busy flag and refreshes the
    /// buttons, whatever the action did.
    /// </summary>
    private void CloseTranscriptEditModal()
    {
        var overlay = this.FindControl<Grid>("TranscriptEditOverlay");
        if (overlay is not null)
        {
            overlay.IsVisible = false;
        }

        _isTranscriptEditBusy = false;
        UpdateTranscriptEditButtons();
    }

    /// <summary>
    /// Returns null for missing or blank text, and that null is the one "nothing to act on" signal
    /// the modal handlers check.
    /// </summary>
    private string? GetTranscriptEditText()
    {
        var editor = this.FindControl<TextBox>("TranscriptEditTextBox");
        var text = editor?.Text?.Trim();
        return string.IsNullOrWhiteSpace(text) ? null : text;
    }

    /// <summary>
    /// All three buttons need non-blank text and no busy action. The quote button also waits out
    /// any refinement already running, and a missing view model counts as not running because of
    /// the != true test.
    /// </summary>
    private void UpdateTranscriptEditButtons()
    {
        var vm = DataContext as LiveCastViewModel;
        var hasText = !string.IsNullOrWhiteSpace(GetTranscriptEditText());

        var searchButton = this.FindControl<Button>("TranscriptEditSearchBtn");
        if (searchButton is not null)
            searchButton.IsEnabled = hasText && !_isTranscriptEditBusy;

        var copyButton = this.FindControl<Button>("TranscriptEditCopyBtn");
        if (copyButton is not null)
            copyButton.IsEnabled = hasText && !_isTranscriptEditBusy;

        var quoteButton = this.FindControl<Button>("TranscriptEditQuoteBtn");
        if (quoteButton is not null)
            quoteButton.IsEnabled = hasText && !_isTranscriptEditBusy && vm?.IsQuoteRefinementInProgress != true;
    }

    private void OnTranscriptEditTextChanged(object? sender, TextChangedEventArgs e)
    {
        UpdateTranscriptEditButtons();
    }

    /// <summary>
    /// A press on the backdrop closes the modal. The card handler below marks its own presses
    /// handled, so when the card sits inside the backdrop, clicks on it do not also reach this
    /// handler.
    /// </summary>
    private void OnTranscriptEditBackdropPressed(object? sender, PointerPressedEventArgs e)
    {
        CloseTranscriptEditModal();
        e.Handled = true;
    }

    private void OnTranscriptEditCardPressed(object? sender, PointerPressedEventArgs e)
    {
        e.Handled = true;
    }

    private void OnTranscriptEditClose(object? sender, RoutedEventArgs e)
    {
        CloseTranscriptEditModal();
        e.Handled = true;
    }

    /// <summary>
    /// Without semantic search resources, the handler starts the resource setup prompt, sets a
    /// status message and leaves the modal open with the text intact. Otherwise it loads the text
    /// as the search query, runs the search and closes the modal.
    /// </summary>
    private async void OnTranscriptEditSearch(object? sender, RoutedEventArgs e)
    {
        var text = GetTranscriptEditText();
        if (text is null || DataContext is not LiveCastViewModel vm)
            return;

        if (!vm.CanUseSemanticSearch)
        {
            await vm.PromptResourceSetupForSemanticSearchAsync();
            vm.StatusMessage = "Semantic search needs local resources. Use Resource setup to download them.";
            return;
        }

        _isTranscriptEditBusy = true;
        UpdateTranscriptEditButtons();
        vm.SearchQuery = text;
        vm.SearchCommand.Execute(null);
        CloseTranscriptEditModal();
    }

    /// <summary>
    /// Copies the trimmed text. A clipboard failure is logged and shows no toast. Once text exists,
    /// the modal closes even when no clipboard was found.
    /// </summary>
    private async void OnTranscriptEditCopy(object? sender, RoutedEventArgs e)
    {
        var text = GetTranscriptEditText();
        if (text is null)
            return;

        var clipboard = ResolveClipboard();
        if (clipboard is not null)
        {
            try
            {
                await clipboard.SetTextAsync(text);
                ShowCopyToast("Transcript segment copied");
            }
            catch (Exception ex)
            {
                DebugLogFileWriter.AppendException(ex, nameof(OnTranscriptEditCopy));
            }
        }

        CloseTranscriptEditModal();
    }

    /// <summary>
    /// The text is passed as the command parameter. If a refinement is already running, the handler
    /// returns and leaves the modal open.
    /// </summary>
    private async void OnTranscriptEditQuote(object? sender, RoutedEventArgs e)
    {
        var text = GetTranscriptEditText();
        if (text is null || DataContext is not LiveCastViewModel vm)
            return;

        if (!vm.CanUseQuoteRefinement)
        {
            await vm.PromptResourceSetupForQuoteRefinementAsync();
            vm.StatusMessage = "Quote refinement is unavailable offline until local runtime is installed.";
            return;
        }

        if (vm.IsQuoteRefinementInProgress)
            return;

        _isTranscriptEditBusy = true;
        UpdateTranscriptEditButtons();

        vm.CreateQuoteFromTextCommand.Execute(text);
        CloseTranscriptEditModal();
    }

    /// <summary>
    /// Handles the window-wide shortcuts. Events already handled elsewhere, or arriving without a
    /// view model, go straight to base. Control and Meta both count as the shortcut modifier. Most
    /// shortcuts step aside while a TextBox has focus, so normal typing and text-editing keys keep
    /// working.
    /// </summary>
    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.Handled)
        {
            base.OnKeyDown(e);
            return;
        }

        if (DataContext is not LiveCastViewModel vm)
        {
            base.OnKeyDown(e);
            return;
        }

        var mods = e.KeyModifiers;
        var key = e.Key;

        var ctrl = (mods & (KeyModifiers.Control | KeyModifiers.Meta)) != 0;
        var textInputFocused = IsTextInputFocused();

        // Two plain Enters within 500 ms send the selected verse to the stage. Resetting the
        // timestamp to MinValue makes a third Enter start a new pair: Enter at 0 ms records, at
        // 300 ms it sends, and at 600 ms it records again. A single Enter is swallowed with no
        // action.
        if (key is Key.Enter or Key.Return && mods == KeyModifiers.None && !textInputFocused)
        {
            var now = DateTime.UtcNow;
            if ((now - _lastPlainEnterAtUtc).TotalMilliseconds <= 500)
            {
                if (vm.SelectedVerse is not null)
                    vm.SendToStageCommand.Execute(vm.SelectedVerse.Model);

                _lastPlainEnterAtUtc = DateTime.MinValue;
            }
            else
            {
                _lastPlainEnterAtUtc = now;
            }

            e.Handled = true;
            return;
        }

        // Ctrl+F is the one shortcut handled even while a text box has focus.
        if (key == Key.F && ctrl)
        {
            this.FindControl<BibleBrowserPanel>("BiblePanel")?.FocusSearchInput();
            e.Handled = true;
            return;
        }

        if (key == Key.S && ctrl)
        {
            if (textInputFocused)
            {
                base.OnKeyDown(e);
                return;
            }

            // Without resources, the setup prompt is started and the status is set instead of
            // searching. With resources but a blank transcript selection, the key is still marked
            // handled and nothing else happens.
            if (!vm.CanUseSemanticSearch)
            {
                vm.PromptResourceSetupForSemanticSearchAsync();
                vm.StatusMessage = "Semantic search needs local resources. Use Resource setup to download them.";
                e.Handled = true;
                return;
            }

            var transcriptPanel = this.FindControl<LiveTranscriptPanel>("TranscriptPanel");
            var selectedText = transcriptPanel?.GetSelectedText();
            if (!string.IsNullOrWhiteSpace(selectedText))
            {
                vm.SearchQuery = selectedText;
                vm.SearchCommand.Execute(null);
                var biblePanel = this.FindControl<BibleBrowserPanel>("BiblePanel");
                biblePanel?.FocusSearchInput();
            }
            e.Handled = true;
            return;
        }

        if (key == Key.E && ctrl)
        {
            if (textInputFocused)
            {
                base.OnKeyDown(e);
                return;
            }

            vm.BeginEditStagedCommand.Execute(null);
            e.Handled = true;
            return;
        }

        if (key == Key.X && ctrl)
        {
            if (textInputFocused)
            {
                base.OnKeyDown(e);
                return;
            }

            vm.ClearStageCommand.Execute(null);
            e.Handled = true;
            return;
        }

        if (key == Key.Left && ctrl)
        {
            if (textInputFocused)
            {
                base.OnKeyDown(e);
                return;
            }

            vm.NavigateStageVerseCommand.Execute(-1);
            e.Handled = true;
            return;
        }

        if (key == Key.Right && ctrl)
        {
            if (textInputFocused)
            {
                base.OnKeyDown(e);
                return;
            }

            vm.NavigateStageVerseCommand.Execute(1);
            e.Handled = true;
            return;
        }

        if (key == Key.I && ctrl)
        {
            if (textInputFocused)
            {
                base.OnKeyDown(e);
                return;
            }

            OpenTranscriptEditModalFromSelection();
            e.Handled = true;
            return;
        }

        // Outside a text box, Ctrl+C copies the transcript selection or the staged content. Inside
        // one, the key falls through to base, so the text box's own copy still runs.
        if (key == Key.C && ctrl)
        {
            if (!textInputFocused)
            {
                _ = CopySelectedTranscriptOrStagedAsync(vm);
                e.Handled = true;
                return;
            }
        }

        // Top-row and numpad digits without modifiers map to 0 to 9 by subtracting the first key,
        // which relies on those Key values being consecutive.
        int verseDigit = -1;
        if (key >= Key.D0 && key <= Key.D9 && mods == KeyModifiers.None)
            verseDigit = key - Key.D0;
        else if (key >= Key.NumPad0 && key <= Key.NumPad9 && mods == KeyModifiers.None)
            verseDigit = key - Key.NumPad0;

        if (verseDigit >= 0)
        {
            // Digits typed into a text box, or pressed while the lyrics tab has an active song,
            // are left for other handlers.
            if (TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement() is TextBox)
            {
                base.OnKeyDown(e);
                return;
            }

            if (vm.IsLyricsTabActive && vm.HasActiveLyricsSong)
            {
                base.OnKeyDown(e);
                return;
            }

            HandleVerseDigit(verseDigit);
            e.Handled = true;
            return;
        }

        base.OnKeyDown(e);
    }

    /// <summary>
    /// Only a focused TextBox counts as text input; other focusable controls do not block the
    /// shortcuts.
    /// </summary>
    private bool IsTextInputFocused()
    {
        var focused = TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement();
        return focused is TextBox;
    }

    /// <summary>
    /// Builds multi-digit verse numbers from digits typed within 600 ms of each other. Each digit
    /// jumps at once, so typing 1 then 2 jumps to 1 and then to 12. The timer restarts after each
    /// digit, and its tick clears the pending number once input pauses.
    /// </summary>
    private void HandleVerseDigit(int digit)
    {
        // The timer is created once, on first use. Its tick both stops it and resets the pending
        // number, so the next digit starts fresh.
        if (_verseDigitTimer is null)
        {
            _verseDigitTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(600)
            };

            _verseDigitTimer.Tick += (_, _) =>
            {
                _verseDigitTimer.Stop();
                _pendingVerseNumber = 0;
            };
        }

        // A running timer means the previous digit's 600 ms window is still open, so the new digit
        // is appended instead of starting over.
        if (_verseDigitTimer.IsEnabled)
        {
            _pendingVerseNumber = _pendingVerseNumber * 10 + digit;
            _verseDigitTimer.Stop();
        }
        else
        {
            _pendingVerseNumber = digit;
        }

        if (DataContext is LiveCastViewModel vm)
            vm.JumpToVerseCommand.Execute(_pendingVerseNumber);

        _verseDigitTimer.Start();
    }

    /// <summary>
    /// A transcript selection takes priority over the staged verse. The clipboard is tried from the
    /// window first, then from the top level, and a missing clipboard or failed write sets a status
    /// message. With no selection and nothing staged, nothing happens.
    /// </summary>
    private async Task CopySelectedTranscriptOrStagedAsync(LiveCastViewModel vm)
    {
        var transcriptPanel = this.FindControl<LiveTranscriptPanel>("TranscriptPanel");
        var selectedText = transcriptPanel?.GetSelectedText();

        if (!string.IsNullOrWhiteSpace(selectedText))
        {
            var clipboard = ResolveClipboard() ?? TryResolveTopLevelClipboard();
            if (clipboard is not null)
            {
                try
                {
                    await clipboard.SetTextAsync(selectedText);
                    ShowCopyToast("Transcript copied");
                }
                catch
                {
                    vm.StatusMessage = "Could not copy to clipboard.";
                }
            }
            else
            {
                vm.StatusMessage = "Could not copy to clipboard.";
            }
            return;
        }

        if (vm.StagedVerse is not null)
        {
            vm.CopyPresentCommand.Execute(null);
        }
    }

    /// <summary>
    /// The button's Tag, if it is a string, is passed as the command parameter. The toast repeats
    /// the view model's status only when it starts with one of the three copy phrases, ignoring
    /// case; otherwise it shows "Recap copied".
    /// </summary>
    private async void OnCopySessionSummaryClicked(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not LiveCastViewModel vm)
            return;

        await vm.CopySessionSummaryCommand.ExecuteAsync((sender as Button)?.Tag as string);
        var message = vm.StatusMessage;
        var copyMessage = message.StartsWith("AI session summary copied to clipboard", StringComparison.OrdinalIgnoreCase)
                          || message.StartsWith("Summary copied for sharing", StringComparison.OrdinalIgnoreCase)
                          || message.StartsWith("Recap copied", StringComparison.OrdinalIgnoreCase)
            ? message
            : "Recap copied";

        ShowCopyToast(copyMessage);
    }

    /// <summary>
    /// Blank support info, or no clipboard, returns silently; write failures are logged rather than
    /// shown.
    /// </summary>
    private async void OnCopySupportInfoClicked(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not LiveCastViewModel vm || string.IsNullOrWhiteSpace(vm.SupportInfoText))
            return;

        var clipboard = ResolveClipboard();
        if (clipboard is null)
        {
            return;
        }

        try
        {
            await clipboard.SetTextAsync(vm.SupportInfoText);
            ShowCopyToast("Support info copied");
        }
        catch (Exception ex)
        {
            DebugLogFileWriter.AppendException(ex, nameof(OnCopySupportInfoClicked));
        }
    }

    /// <summary>
    /// Copies the string held in the clicked button's Tag; a non-string or blank Tag does nothing.
    /// </summary>
    private async void OnCopySupportValueClicked(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button button || button.Tag is not string value || string.IsNullOrWhiteSpace(value))
            return;

        var clipboard = ResolveClipboard();
        if (clipboard is null)
        {
            return;
        }

        try
        {
            await clipboard.SetTextAsync(value);
            ShowCopyToast("Fingerprint copied");
        }
        catch (Exception ex)
        {
            DebugLogFileWriter.AppendException(ex, nameof(OnCopySupportValueClicked));
        }
    }

    /// <summary>
    /// The toast label is chosen from the copied value after trimming and lowercasing. The two
    /// known prefixes pick room code or URL, any value containing "://" also counts as a URL, and
    /// anything else gets the generic label.
    /// </summary>
    internal async void OnCopyRemoteValueClicked(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button button || button.Tag is not string value || string.IsNullOrWhiteSpace(value))
            return;

        var clipboard = ResolveClipboard();
        if (clipboard is null)
        {
            return;
        }

        try
        {
            await clipboard.SetTextAsync(value);
            var normalized = value.Trim().ToLowerInvariant();

            if (normalized.StartsWith("room code copied", StringComparison.OrdinalIgnoreCase))
                ShowCopyToast("Room code copied");
            else if (normalized.StartsWith("remote url copied", StringComparison.OrdinalIgnoreCase) || normalized.Contains("://"))
                ShowCopyToast("Remote URL copied");
            else
                ShowCopyToast("Remote value copied");
        }
        catch (Exception ex)
        {
            DebugLogFileWriter.AppendException(ex, nameof(OnCopyRemoteValueClicked));
        }
    }

    /// <summary>
    /// A Tag that is not a SessionHistoryItemViewModel is passed to the command as null.
    /// </summary>
    private async void OnDownloadSessionSummaryClicked(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not LiveCastViewModel vm)
            return;

        await vm.DownloadSessionSummaryCommand.ExecuteAsync((sender as Button)?.Tag as SessionHistoryItemViewModel);
    }

    /// <summary>
    /// Takes the logger from the scope before the scope is disposed. Handlers are detached before
    /// the view model is disposed. Each disposal sits in its own try, so a failure disposing the
    /// view model still lets the scope be disposed, and base.OnClosed runs last in every case.
    /// </summary>
    protected override void OnClosed(EventArgs e)
    {
        var logger = _scope?.ServiceProvider.GetService<ILogger<MainWindow>>();

        try
        {
            DetachViewModelHandlers();

            if (DataContext is IDisposable disposableViewModel)
                disposableViewModel.Dispose();
        }
        catch (Exception ex)
        {
            if (logger is not null)
                logger.LogError(ex, "Error while disposing main window data context");
        }

        try
        {
            _scope?.Dispose();
        }
        catch (Exception ex)
        {
            if (logger is not null)
                logger.LogError(ex, "Error while disposing main window service scope");
        }

        base.OnClosed(e);
    }

    /// <summary>
    /// Asks about unsaved session changes before closing. Either flag skips the prompt:
    /// _allowCloseWithoutPrompt for the follow-up close, and _closingWithPrompt while the dialog is
    /// up.
    /// </summary>
    protected override async void OnClosing(WindowClosingEventArgs e)
    {
        if (_allowCloseWithoutPrompt || _closingWithPrompt)
        {
            base.OnClosing(e);
            return;
        }

        if (DataContext is not LiveCastViewModel vm || !vm.HasDirtySessionChanges)
        {
            base.OnClosing(e);
            return;
        }

        // Cancel has to be set before the first await, because the window reads it when this async
        // void method returns at that await.
        e.Cancel = true;
        _closingWithPrompt = true;

        try
        {
            var selection = await ShowUnsavedSessionDialogAsync();
            // Cancel returns with e.Cancel already set, so the window stays open. A selection
            // other than cancel, save or discard goes on to close without saving or discarding.
            if (selection == "cancel")
                return;

            if (selection == "save")
            {
                try
                {
                    await vm.SaveDirtySessionSnapshotAsync();
                }
                catch (Exception ex)
                {
                    // If saving fails, the error is logged and shown in the status, and the window
                    // stays open so the session is not lost.
                    _scope?.ServiceProvider.GetService<ILogger<MainWindow>>()?
                        .LogError(ex, "Failed to save dirty session snapshot before app close");
                    vm.StatusMessage = "Failed to save session before closing.";
                    return;
                }
            }
            else if (selection == "discard")
            {
                vm.DiscardDirtySessionChangesOnShutdown();
            }

            // Set before Close() so the re-entrant OnClosing call passes straight to base instead
            // of prompting again. A cancel, or a failed save, returns before this point and leaves
            // the window open. The close is posted because the dialog is still closing here: closed
            // now, this window would find the dialog still open and the app would not end.
            _allowCloseWithoutPrompt = true;
            Dispatcher.UIThread.Post(Close);
        }
        finally
        {
            // The flag is cleared on every path, so a later close attempt prompts again.
            _closingWithPrompt = false;
        }
    }
}
