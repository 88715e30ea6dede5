/*
 * Carries a named service's health status and message for reporting.
 */
namespace TelriRix.Application.DTOs;

public enum ServiceHealthStatus
{
    Unknown,
    Healthy,
    Degraded,
    Failing
}

public record ServiceHealthDto(
    string Name,
    ServiceHealthStatus Status,
    string Message);
