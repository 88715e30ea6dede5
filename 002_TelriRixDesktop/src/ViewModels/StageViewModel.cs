/*
 * Turns JSON stage updates from IStageSync into the StageCanvasState that the stage display binds
 * to. Each update is parsed on the UI thread. Its theme is merged over the style left by the
 * previous update, and the result is layered over a base background built from the user's
 * settings. A "clear" message blanks the content and resets the carried style. Dispose
 * unsubscribes from the sync source.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Avalonia.Threading;
using System;
using System.Text.Json;
using System.Threading.Tasks;
using TelriRix.Application.DTOs;
using TelriRix.Application.Interfaces;
using TelriRix.Desktop.Models;

namespace TelriRix.Desktop.ViewModels;

public partial class StageViewModel : ObservableObject, IDisposable
{
    private readonly IStageSync _stageSync;
    private readonly IUserSettingsService _settingsService;
    private readonly ICurrentUserService _currentUserService;
    /// <summary>
    /// This is the theme style carried between updates, so a payload without a "theme" reuses the
    /// last one. After a clear it goes back to the song default.
    /// </summary>
    private StageCanvasState _lastStyle = StageCanvasStateMapper.DefaultFor(StageThemeContentType.Song);
    /// <summary>
    /// This is the base background put under every canvas state. It stays Empty until
    /// LoadEmptyStyleAsync finishes.
    /// </summary>
    private StageCanvasState _emptyStyle = StageCanvasState.Empty;

    [ObservableProperty]
    private StageCanvasState _stageCanvasState = StageCanvasState.Empty;

    public StageViewModel(IStageSync stageSync, IUserSettingsService settingsService, ICurrentUserService currentUserService)
    {
        _stageSync = stageSync;
        _settingsService = settingsService;
        _currentUserService = currentUserService;
        _stageSync.StageUpdateReceived += OnStageUpdate;
        // The load is not awaited, so updates that arrive first are layered over the Empty base.
        // Any failure inside it is swallowed.
        _ = LoadEmptyStyleAsync();
    }

    private async Task LoadEmptyStyleAsync()
    {
        try
        {
            var userId = await GetRequiredUserIdAsync();
            var settings = await _settingsService.GetSettingsAsync(userId) ?? new UserSettingsDto();
            _emptyStyle = StageCanvasStateMapper.EmptyBackgroundFromSettings(settings);
            // The canvas is rebuilt only if it still shows "empty", so content pushed while the
            // settings were loading is not overwritten.
            if (string.Equals(StageCanvasState.DisplayType, "empty", StringComparison.OrdinalIgnoreCase))
            {
                StageCanvasState = BuildEmptyCanvasState(_emptyStyle);
            }
        }
        catch
        {
            // Keep the default empty style when settings cannot be loaded.
        }
    }

    private void OnStageUpdate(string json)
    {
        // Parsing, reading _lastStyle and assigning StageCanvasState all happen inside the posted
        // callback on the UI thread, wherever IStageSync raises the event.
        Dispatcher.UIThread.Post(() =>
        {
            try
            {
                using var document = JsonDocument.Parse(json);
                var node = document.RootElement;
                var contentType = node.TryGetProperty("type", out var t) ? t.GetString() : null;

                // For a clear, the payload's theme is merged over the last style only for this
                // blank frame. _lastStyle is then reset, so the next content does not inherit the
                // old theme.
                if (string.Equals(contentType, "clear", StringComparison.OrdinalIgnoreCase))
                {
                    var restored = _lastStyle;
                    if (node.TryGetProperty("theme", out var themeEl))
                        restored = StageCanvasStateMapper.FromThemePayload(themeEl, restored);

                    _lastStyle = StageCanvasStateMapper.DefaultFor(StageThemeContentType.Song);
                    StageCanvasState = BuildEmptyCanvasState(restored);
                    return;
                }

                // FromThemePayload receives the carried style as its starting point, so the
                // payload's theme is merged over the previous style.
                StageCanvasState themeStyle = _lastStyle;
                if (node.TryGetProperty("theme", out var theme))
                    themeStyle = StageCanvasStateMapper.FromThemePayload(theme, themeStyle);

                // "title" is used only when "reference" is absent. A "reference" that is JSON null
                // gives null without falling back, and a non-string value throws into the catch.
                var reference = node.TryGetProperty("reference", out var refEl)
                    ? refEl.GetString()
                    : (node.TryGetProperty("title", out var titleEl) ? titleEl.GetString() : null);
                string? text = node.TryGetProperty("text", out var textEl) ? textEl.GetString() : null;
                string? version = node.TryGetProperty("version", out var versionEl) ? versionEl.GetString() : null;
                string? lyricsRenderModeFromRoot = node.TryGetProperty("lyricsRenderMode", out var lyricsEl)
                    ? lyricsEl.GetString()
                    : null;

                string? prev = null;
                string? current = null;
                string? next = null;
                // A "trail" value that is not an object is ignored. Its three lines then fall back
                // to the theme's trail values below.
                if (node.TryGetProperty("trail", out var trailEl) && trailEl.ValueKind == JsonValueKind.Object)
                {
                    prev = trailEl.TryGetProperty("prev", out var prevEl) ? prevEl.GetString() : null;
                    current = trailEl.TryGetProperty("current", out var curEl) ? curEl.GetString() : null;
                    next = trailEl.TryGetProperty("next", out var nxtEl) ? nxtEl.GetString() : null;
                }

                // A missing type becomes "empty", and casing is normalized, so "Song" becomes
                // "song".
                var normalizedContent = (contentType ?? "empty").ToLowerInvariant();

                // The content is applied onto the theme style first, and _emptyStyle is then
                // layered in as the base background.
                StageCanvasState = StageCanvasStateMapper.WithBaseBackground(
                    StageCanvasStateMapper.WithContent(
                        themeStyle,
                        normalizedContent,
                        text,
                        reference,
                        version,
                        lyricsRenderModeFromRoot ?? themeStyle.LyricsRenderMode,
                        prev ?? themeStyle.TrailPreviousLine,
                        current ?? themeStyle.TrailCurrentLine,
                        next ?? themeStyle.TrailNextLine),
                    _emptyStyle);
                // Only the theme style is kept, not the text, so the next update reuses the look
                // but not the content. A payload that fails parsing leaves both the canvas and
                // _lastStyle unchanged.
                _lastStyle = themeStyle;
            }
            catch
            {
                // Ignore transient malformed payloads and continue listening for next updates.
            }
        });
    }

    /// <summary>
    /// Callbacks already posted to the UI thread can still run after this.
    /// </summary>
    public void Dispose()
    {
        _stageSync.StageUpdateReceived -= OnStageUpdate;
    }

    /// <summary>
    /// The exception thrown here is swallowed by the catch in LoadEmptyStyleAsync.
    /// </summary>
    private async Task<string> GetRequiredUserIdAsync()
    {
        var currentUserId = await _currentUserService.GetUserIdAsync();
        if (!string.IsNullOrWhiteSpace(currentUserId))
        {
            return currentUserId;
        }

        throw new InvalidOperationException("Unable to resolve current user identity for stage settings access.");
    }

    /// <summary>
    /// The style's fonts and layout are kept, while its text, reference and its own background
    /// image and overlay are cleared. Setting BackgroundMode to "None" leaves only the base
    /// background from _emptyStyle.
    /// </summary>
    private StageCanvasState BuildEmptyCanvasState(StageCanvasState style)
    {
        return StageCanvasStateMapper.WithBaseBackground(style with
        {
            DisplayType = "empty",
            Text = null,
            Reference = null,
            Version = null,
            ReferenceEnabled = false,
            BackgroundMode = "None",
            BackgroundImageUrl = null,
            BackgroundOverlayEnabled = false
        }, _emptyStyle);
    }
}
