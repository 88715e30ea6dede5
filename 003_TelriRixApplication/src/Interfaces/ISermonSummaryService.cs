using System.Threading;
using System.Threading.Tasks;

namespace TelriRix.Application.Interfaces;

/// <summary>
/// Gera um título e um resumo para um sermão a partir do texto completo do transcript.
/// Este serviço lida exclusivamente com TEXTO ("minutar") — nunca com áudio.
///
/// IMPORTANTE — escopo arquitetural: o automatch local determinístico (inferred_scripture /
/// cache semântico local da Etapa 24) NÃO passa por aqui e continua inalterado. Este serviço
/// só entra em ação quando o usuário pede o resumo explicitamente (botão/endpoint dedicado),
/// depois que a sessão termina — nunca durante a captação/priming do áudio ao vivo.
/// </summary>
public interface ISermonSummaryService
{
    /// <summary>
    /// Gera (título, resumo) para o transcript informado.
    /// Retorna <c>null</c> quando o plano do usuário não inclui esta capacidade
    /// (sem reserva extra de cota) ou quando o provedor falha — o chamador deve
    /// degradar para a lógica determinística existente.
    /// </summary>
    Task<(string Title, string? Summary)?> GenerateAsync(string transcriptText, CancellationToken ct = default);
}
