using TelriRix.Application.DTOs;

namespace TelriRix.Application.Interfaces;

/// <summary>
/// Facade de busca de letras de música — só busca/importa. NÃO toca no motor de detecção
/// de escritura nem processa texto sagrado.
/// 
/// Há DOIS caminhos de execução, propositalmente separados:
///   - <see cref="SearchAsync"/>    → caminho GRATUITO. Consome a cota do usuário, mas
///     NUNCA pode custar dinheiro.
///   - <see cref="FormatAsync"/>    → caminho PAGO. Fica isolado até o LLM entrar
///     (etapa futura); consome a cota chamada B.
/// Esta etapa (38A/38B) só implementa o caminho gratuito. O ILyricsService não decide
/// sozinho qual caminho rodar — chamar FormatAsync hoje lança
/// LyricsFormattingUnavailableException imediatamente, sem chamar rede e sem descontar cota.
/// </summary>
public interface ILyricsService
{
    /// <summary>
    /// Free path: it consumes the user's quota but must never trigger a paid call.
    /// </summary>
    Task<LyricsSearchResultDto> SearchAsync(string query, CancellationToken ct = default);

    /// <summary>Caminho pago — stub até o LLM ser integrado.</summary>
    Task<LyricsSearchResultDto> FormatAsync(string rawLyrics, string? title = null, string? artist = null, CancellationToken ct = default);
}
