using TelriRix.Application.DTOs;

namespace TelriRix.Application.Interfaces;

/// <summary>
/// Busca letras de músicas EXCLUSIVAMENTE em origens gratuitas e diretamente
/// acessíveis (sem custo por consulta, sem chave de API paga). Hoje, esse caminho
/// é o scraping do LetrasMus, através da versão gratuita do Jina Reader.
/// Este é o ÚNICO caminho gratuito — o caminho de formatação com modelo de linguagem
/// (Gemini) NÃO é implementado aqui, por custo.
/// </summary>
public interface ILyricsFetchService
{
    /// <summary>
    /// Executa uma busca sob demanda (consome a cota do usuário). Retorna
    /// <see cref="RawLyricsDto.NotFound"/> quando não acha nada.
    /// </summary>
    Task<RawLyricsDto> FetchAsync(string query, CancellationToken ct = default);
}
