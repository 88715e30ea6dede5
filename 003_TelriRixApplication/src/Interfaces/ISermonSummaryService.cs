using System.Threading;
using System.Threading.Tasks;

namespace TelriRix.Application.Interfaces;

/// <summary>
/// Gera um resumo para um sermão a partir do texto completo do transcript.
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
    /// Gera o resumo (e o modelo que o gerou) para o transcript informado.
    /// Retorna <c>null</c> quando o plano do usuário não inclui esta capacidade
    /// (sem reserva extra de cota) ou quando o provedor falha — o chamador deve
    /// degradar para a lógica determinística existente.
    /// </summary>
    Task<(string Text, string? Model)?> GenerateAsync(string transcriptText, CancellationToken ct = default);
}
