using TelriRix.Application.DTOs;
using System.Threading;
using System.Threading.Tasks;

namespace TelriRix.Application.Interfaces;

/// <summary>
/// Settings are cached per user, and ResetUserCache clears all users at once.
/// </summary>
public interface IUserSettingsService
{
    // Lê do cache local; se vazio/expirado, vai ao banco e repopula. Nunca falha pra caller —
    // cache/banco indisponíveis degradam para defaults.
    Task<UserSettingsDto> GetSettingsAsync(string userId, CancellationToken ct = default);

    // Write-through: grava no banco primeiro, depois atualiza o cache local. Nunca lança
    // exceção — se o banco falhar, loga e mantém a última cópia válida no cache.
    Task SaveSettingsAsync(string userId, UserSettingsDto settings, CancellationToken ct = default);

    // Fluxo rápido: grava apenas a versão Bíblica (extraído do SaveSettingsAsync).
    Task SaveBibleVersionIdAsync(string userId, string bibleVersionId, CancellationToken ct = default);

    // Limpa o cache de TODOS os usuários — chamado no switch de tenant/conta, exatamente
    // onde UserSessionService.ClearCacheForAllUsers() já é chamado.
    void ResetUserCache();
}
