/*
 * Serves every IBibleService call through one routing rule. A version the local SQLite service
 * supports, as decided by its SupportsVersionAsync, is answered locally. Any other version goes to
 * the remote API service, and then a non-blank version id is required. Remote chapter reads are
 * turned into a verse-range request, and reading all verses works only for local versions.
 */
using TelriRix.Application.Interfaces;
using TelriRix.Application.Scripture;
using TelriRix.Domain.Entities;

namespace TelriRix.Infrastructure.Services;

public class CompositeBibleService : IBibleService
{
    private readonly SqliteBibleService _localBibleService;
    private readonly ApiBibleService _apiBibleService;

    public CompositeBibleService(SqliteBibleService localBibleService, ApiBibleService apiBibleService)
    {
        _localBibleService = localBibleService;
        _apiBibleService = apiBibleService;
    }

    public Task InitializeAsync()
    {
        // Only the local service is initialized; the remote service gets no setup call here.
        return _localBibleService.InitializeAsync();
    }

    public async Task<BibleVerse?> GetVerseAsync(string book, int chapter, int verse, string? versionId = null)
    {
        // The local service decides what it supports, including whether a null or empty version id
        // counts as local.
        if (await IsLocalVersionAsync(versionId))
        {
            return await _localBibleService.GetVerseAsync(book, chapter, verse, versionId);
        }

        // A blank id that the local service rejects has no remote version to ask for, so the call
        // fails instead of reaching the API.
        if (string.IsNullOrWhiteSpace(versionId))
        {
            throw new InvalidOperationException("Version ID is required for remote Bible lookups.");
        }

        // The API service takes the version id first, unlike the local service's argument order.
        return await _apiBibleService.GetVerseAsync(versionId, book, chapter, verse);
    }

    public async Task<IReadOnlyList<BibleVerse>> GetVersesAsync(string book, int chapter, int startVerse, int endVerse, string? versionId = null)
    {
        if (await IsLocalVersionAsync(versionId))
        {
            return await _localBibleService.GetVersesAsync(book, chapter, startVerse, endVerse, versionId);
        }

        if (string.IsNullOrWhiteSpace(versionId))
        {
            throw new InvalidOperationException("Version ID is required for remote Bible lookups.");
        }

        return await _apiBibleService.GetVersesAsync(versionId, book, chapter, startVerse, endVerse);
    }

    public async Task<IReadOnlyList<BibleVerse>> GetChapterAsync(string book, int chapter, string? versionId = null)
    {
        if (await IsLocalVersionAsync(versionId))
        {
            return await _localBibleService.GetChapterAsync(book, chapter, versionId);
        }

        if (string.IsNullOrWhiteSpace(versionId))
        {
            throw new InvalidOperationException("Version ID is required for remote Bible lookups.");
        }

        // The chapter is fetched as verses 1 to the book's maximum for that chapter. For a book id
        // the index does not know, the upper bound falls back to 200.
        var bookInfo = BibleBookIndex.FindBookById(book);
        var verseEnd = bookInfo?.MaxVerses(chapter) ?? 200;
        return await _apiBibleService.GetVersesAsync(versionId, book, chapter, 1, verseEnd);
    }

    public async Task<IReadOnlyList<BibleVerse>> GetAllVersesAsync(string? versionId = null)
    {
        if (await IsLocalVersionAsync(versionId))
        {
            return await _localBibleService.GetAllVersesAsync(versionId);
        }

        // The remote API is never asked for a whole Bible; non-local versions always throw here.
        throw new InvalidOperationException("GetAllVerses is only available for local version.");
    }

    private Task<bool> IsLocalVersionAsync(string? versionId)
    {
        return _localBibleService.SupportsVersionAsync(versionId);
    }
}
