/*
 * Exposes maintenance-mode and broadcast state as read-only properties, plus an active
 * announcement, and declares async methods to initialize, enable or disable maintenance, change
 * its message, and set or clear the broadcast.
 */
using System.Threading.Tasks;
using TelriRix.Application.DTOs;

namespace TelriRix.Application.Interfaces;

public interface IMaintenanceModeService
{
    bool IsEnabled { get; }
    string? MaintenanceMessage { get; }
    string? BroadcastTitle { get; }
    string? BroadcastMessage { get; }

    DesktopAnnouncementDto? ActiveAnnouncement { get; }

    Task InitializeAsync();
    Task EnableAsync(string? message = null);
    Task DisableAsync();
    Task UpdateMessageAsync(string message);
    Task SetBroadcastAsync(string? title, string? message);
    Task ClearBroadcastAsync();
}
