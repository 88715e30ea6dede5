using TelriRix.Application.DTOs;
using System.Threading;
using System.Threading.Tasks;

namespace TelriRix.Application.Interfaces;

/// <summary>
/// Read-only quota view for the user and admin dashboards over the chosen range.
/// </summary>
public interface IUsageSummaryQueryService
{
    // FONTE ÚNICA de cota de uso para dashboard (usuário + admin). Onda: UX da barra de
    // progresso+planos — NUNCA reutilizar GetUserUsageSummaryAsync/IUsageService.TrackUsageAsync
    // (escrita) para ler uso; e NÃO usar StatsService.GetActiveUserCountAsync como cota empresa
    // (métrica diferente, janela de 60 minutos, não 5 dias).
    Task<UsageDashboardDto> GetDashboardAsync(string userId, UsageRange range, CancellationToken ct = default);
}
