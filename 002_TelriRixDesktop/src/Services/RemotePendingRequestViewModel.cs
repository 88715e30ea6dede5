/*
 * Wraps a pairing request for binding by copying its id, display name and request time once.
 * RequestedLabel shows the name with the stored time in 24-hour form, such as "Name • 14:05:09".
 */
using CommunityToolkit.Mvvm.ComponentModel;
using TelriRix.Application.DTOs;

namespace TelriRix.Desktop.Services;

public sealed class RemotePendingRequestViewModel : ObservableObject
{
    public RemotePendingRequestViewModel(RemotePairingRequestDto dto)
    {
        RequestId = dto.RequestId;
        DisplayName = dto.DisplayName;
        RequestedAtUtc = dto.RequestedAtUtc;
    }

    public string RequestId { get; }
    public string DisplayName { get; }
    public DateTime RequestedAtUtc { get; }
    public string RequestedLabel => $"{DisplayName} • {RequestedAtUtc:HH:mm:ss}";
}
