namespace TelriRix.Application.Interfaces;

/// <summary>
/// Converte texto em vetor (embedding) — usado pela busca semântica ("por assunto")
/// para achar versículos relevantes para uma frase que NÃO é uma referência literal
/// (ex: "o Senhor é meu pastor" → Salmos 23).
/// Roda 100% LOCAL (ONNX on-device), sem internet após o download único do modelo.
/// </summary>
public interface ITextEmbeddingService
{
    /// <summary>Gera o vetor de um único texto.</summary>
    Task<float[]> EmbedAsync(string text, CancellationToken ct = default);

    /// <summary>Gera vetores de uma lista de textos, em um único lote (mais rápido que chamar Embed em loop).</summary>
    Task<IReadOnlyList<float[]>> EmbedBatchAsync(IReadOnlyList<string> texts, CancellationToken ct = default);

    /// <summary>Dimensão do vetor gerado (ex: 384).</summary>
    int Dimension { get; }
}
