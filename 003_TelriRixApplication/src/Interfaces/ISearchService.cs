/*
 * Runs a search for a query, optionally in a given version, and reports results through events,
 * not return values.
 */
using TelriRix.Domain.Entities;

namespace TelriRix.Application.Interfaces;

public interface ISearchService
{
    event Action<BibleVerse>? OnVerseFound;
    event Action<IReadOnlyList<VerseMatch>>? OnInferredVersesFound;
    Task SearchAsync(string query, string? versionId = null);
}
