using System.Threading;
using System.Threading.Tasks;

namespace TelriRix.Application.Interfaces;

/// <summary>
/// Refina um trecho bruto do transcript (com Title/References embutidos/BRK) em um
/// texto citável limpo + título. Cópia da arquitetura de ISermonSummaryService:
/// interface na Application, implementação puramente em texto (Gemini) na Infra.
/// Retorna null ANTI-BS quando a IA não conseguir extrair um texto citável utilizável.
/// </summary>
public interface IQuoteRefinementService
{
    /// <summary>
    /// A null result means no usable quotable text could be extracted, and callers must treat that
    /// as no quote rather than an empty one.
    /// </summary>
    Task<(string Title, string Text)?> RefineAsync(string transcriptText, CancellationToken ct = default);
}
