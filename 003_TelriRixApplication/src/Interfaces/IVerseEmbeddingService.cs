namespace TelriRix.Application.Interfaces;

/// <summary>
/// Busca semântica sobre os versículos da Bíblia — acha versículos relevantes para uma
/// frase por SIGNIFICADO (não por palavras parecidas). Ex: "pastor" → Salmos 23.
/// Usado como ÚLTIMO recurso no pipeline de detecção, depois do reconhecimento local
/// e do Gemini. Roda 100% LOCAL, sem internet após o download único do modelo.
/// </summary>
public interface IVerseEmbeddingService
{
    /// <summary>
    /// Prepara o serviço: carrega o modelo e gera/carrega os vetores de TODOS os
    /// versículos. Na primeira execução, baixa o modelo e gera os
    /// vetores; nas seguintes, carrega do cache (rápido). Idempotente.
    /// </summary>
    Task InitializeAsync(IProgress<EmbeddingProgress>? progress = null);

    /// <summary>
    /// Busca os versículos mais relevantes para um tema/frase.
    /// Retorna até <paramref name="maxResults"/> versículos com similaridade ≥
    /// <paramref name="minScore"/>, do mais relevante para o menos.
    /// Retorna lista vazia se o serviço não estiver pronto.
    /// </summary>
    Task<IReadOnlyList<VerseMatch>> SearchAsync(string query, int maxResults = 5, float minScore = 0.3f);

    /// <summary>Indica se o serviço está pronto para buscar.</summary>
    bool IsReady { get; }
}
