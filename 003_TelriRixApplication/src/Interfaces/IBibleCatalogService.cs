/*
 * Declares how to fetch the list of English Bible versions available, as DTOs, with optional
 * cancellation.
 */
using TelriRix.Application.DTOs;

namespace TelriRix.Application.Interfaces;

public interface IBibleCatalogService
{
    Task<IReadOnlyList<BibleVersionDto>> GetAvailableEnglishVersionsAsync(CancellationToken ct = default);
}
