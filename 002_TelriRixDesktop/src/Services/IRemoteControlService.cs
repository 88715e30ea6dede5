using System.Collections.ObjectModel;
using System.ComponentModel;
using Avalonia.Media.Imaging;
using TelriRix.Application.DTOs;
using TelriRix.Desktop.ViewModels;

namespace TelriRix.Desktop.Services;

/// <summary>
/// Remote control of the live view model from a phone or browser, through the cloud's hub: the
/// session code and link, pairing requests, the paired clients and the state they see.
/// </summary>
public interface IRemoteControlService : INotifyPropertyChanged
{
    bool IsEnabled { get; }
    bool IsConnected { get; }
    string SessionCode { get; }
    string RemoteUrl { get; }
    DateTime? SessionExpiresAtUtc { get; }
    Bitmap? RemoteQrCode { get; }
    ObservableCollection<RemotePendingRequestViewModel> PendingRequests { get; }
    ObservableCollection<RemoteConnectedClientDto> ConnectedClients { get; }
    void Attach(LiveCastViewModel viewModel);
    Task StartAsync(CancellationToken ct = default);
    Task StopAsync(CancellationToken ct = default);
    Task ApproveAsync(string requestId, bool trust = false, CancellationToken ct = default);
    Task RejectAsync(string requestId, CancellationToken ct = default);
    Task PublishSnapshotAsync(CancellationToken ct = default);
}
