using TelriRix.Application.Interfaces;

namespace TelriRix.Desktop.Services;

/// <summary>
/// In-process IStageSync for the desktop app.
/// Dashboard and stage share the same process — events go directly via memory, no network.
/// </summary>
public sealed class InProcessStageSync : IStageSync
{
    public event Action<string>? StageUpdateReceived;
    public event Action<string>? SessionLoadReceived;

    /// <summary>
    /// The channel is ignored because dashboard and stage share one process; every subscriber gets
    /// every update.
    /// </summary>
    public Task SendStageUpdateAsync(string channel, string itemJson)
    {
        StageUpdateReceived?.Invoke(itemJson);
        return Task.CompletedTask;
    }

    /// <summary>
    /// No transcript listeners exist in-process, so this completes at once without raising
    /// anything.
    /// </summary>
    public Task SendTranscriptAsync(object segment) => Task.CompletedTask;

    /// <summary>
    /// Joining is a no-op here; there are no groups to join in memory.
    /// </summary>
    public Task JoinStageGroupAsync(string channel) => Task.CompletedTask;

    /// <summary>
    /// Raised synchronously on the caller's thread, so handlers run before the returned task is
    /// seen.
    /// </summary>
    public Task LoadSessionToDashboardAsync(string channel, string sessionJson)
    {
        SessionLoadReceived?.Invoke(sessionJson);
        return Task.CompletedTask;
    }
}
