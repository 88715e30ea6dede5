using TelriRix.Domain.Entities;

namespace TelriRix.Application.Interfaces;

/// <summary>
/// Every read takes an optional versionId, and a null value falls back to the active translation.
/// </summary>
public interface IBibleService
{
    /// <summary>
    /// Garante que a base de dados e os dados recentes estão presentes.
    /// </summary>
    Task InitializeAsync();

    /// <summary>
    /// Busca um versículo. Se versionId for nulo, usa a tradução ativa.
    /// </summary>
    Task<BibleVerse> GetVerseAsync(string book, int chapter, int verse, string? versionId = null);

    /// <summary>
    /// Busca múltiplos versículos por intervalo.
    /// </summary>
    Task<IReadOnlyList<BibleVerse>> GetVersesAsync(string book, int chapter, int startVerse, int endVerse, string? versionId = null);

    /// <summary>
    /// Returns a whole chapter, using the same version rule as the single-verse lookups.
    /// </summary>
    Task<IReadOnlyList<BibleVerse>> GetChapterAsync(string book, int chapter, string? versionId = null);
    
    /// <summary>
    /// Busca TODOS os versículos de uma versão (necessário para busca semântica).
    /// </summary>
    Task<IReadOnlyList<BibleVerse>> GetAllVersesAsync(string? versionId = null);
}
