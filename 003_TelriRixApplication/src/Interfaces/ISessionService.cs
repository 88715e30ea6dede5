using TelriRix.Application.DTOs;
using TelriRix.Domain.Entities;

namespace TelriRix.Application.Interfaces;

public interface ISessionService
{
    // Criação
    Task<Guid> CreateSessionAsync(string userId, string sttProvider, string title);

    // Snapshot automático (30s) — upsert por SessionId
    Task SaveSnapshotAsync(
        Guid sessionId,
        string userId,
        List<TranscriptSegment> segments,
        List<BibleVerse> verses,
        List<Quote> quotes,
        List<PendingItemDto> pendingItems,
        List<string> pinnedApprovedKeys,
        int draftQuoteCount = 0);

    // Encerramento
    Task EndSessionAsync(Guid sessionId, string userId);
    /// <summary>
    /// Reopens an ended session for the same user, which is the opposite of EndSessionAsync.
    /// </summary>
    Task ReopenSessionAsync(Guid sessionId, string userId);

    // Consulta
    Task<SessionSummaryDto?> GetOpenSessionAsync(string userId);
    /// <summary>
    /// Returns the most recent session, which may already be ended, unlike GetOpenSessionAsync.
    /// </summary>
    Task<SessionSummaryDto?> GetLastSessionAsync(string userId);
    Task<SessionDetailDto?> GetSessionAsync(Guid sessionId, string userId);
    /// <summary>
    /// Pages the user's sessions with caller-chosen page and pageSize.
    /// </summary>
    Task<List<SessionSummaryDto>> GetUserSessionsAsync(string userId, int page, int pageSize);

    // Mutações
    Task UpdateTitleAsync(Guid sessionId, string userId, string title);
    /// <summary>
    /// Every mutation and query is scoped by userId, so one user cannot reach another's session by
    /// its id alone.
    /// </summary>
    Task DeleteSessionAsync(Guid sessionId, string userId);

    // Exportação TXT (GRATUITO — só lê EP-1.2; não consome IA nem exige plano pago)
    Task<string> ExportAsTextAsync(Guid sessionId, string userId);

    // Resumo do sermão (sob demanda, nunca automático). SEMPRE primeiro retorna o resumo EXISTENTE
    // se já houver — não consome quota. Quota (1/dia, PaidFeature.SermonSummary, interdependência
    // reforçada com QuoteClip) SÓ é consumida pela própria geração da IA, dentro desta chamada,
    // nunca numa etapa separada "antes de saber se é cache hit". Três saídas possíveis:
    //   - cache existente          → devolve o resumo sem consumir nada
    //   - geração da IA bem-sucedida → consome +1 só agora e devolve o resumo novo
    //   - IA falhou (timeout/erro)  → não consome, devolve a sessão ainda sem resumo
    Task<SessionDetailDto?> GenerateSermonSummaryAsync(Guid sessionId, string userId, bool regenerate = false, CancellationToken ct = default);

    // Job — fecha sessões ATIVAS sem snapshot há mais de maxAge; sessões já encerradas não são afetadas
    Task CloseStaleSessionsAsync(TimeSpan maxAge);
}
