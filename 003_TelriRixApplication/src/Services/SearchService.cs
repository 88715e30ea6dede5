/*
 * Resolves a text query to Bible verses and reports them through two events rather than a return
 * value. The query is first checked for explicit scripture references. If any are found, usage is
 * recorded, every reference is fetched concurrently and each verse found is raised on its own
 * through OnVerseFound. Otherwise usage is recorded as a semantic search, embedding matches are
 * fetched again in the requested version, and the matches that load are raised together through
 * OnInferredVersesFound. Failures in usage tracking are logged and do not stop the search.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using TelriRix.Application.Interfaces;
using TelriRix.Application.Scripture;
using TelriRix.Domain.Entities;

namespace TelriRix.Application.Services
{
    /// <summary>
    /// Handles search queries: either parses a scripture reference and fetches verses via IBibleService,
    /// or falls back to semantic search via IVerseEmbeddingService.
    /// </summary>
    public class SearchService : ISearchService
    {
        private readonly IScriptureDetectionService _scriptureDetection;
        private readonly IBibleService _bibleService;
        private readonly IVerseEmbeddingService _verseSearch;
        private readonly IUsageService _usageService;
        private readonly ICurrentUserService _currentUserService;
        private readonly ILogger<SearchService> _logger;

        /// <summary>
        /// Raised once per verse that resolves on the reference path, in the order the references
        /// were detected.
        /// </summary>
        public event Action<BibleVerse>? OnVerseFound;
        /// <summary>
        /// Raised at most once per search, only on the semantic path and only when at least one
        /// matched verse could be loaded.
        /// </summary>
        public event Action<IReadOnlyList<VerseMatch>>? OnInferredVersesFound;

        public SearchService(
            IScriptureDetectionService scriptureDetection,
            IBibleService bibleService,
            IVerseEmbeddingService verseSearch,
            IUsageService usageService,
            ICurrentUserService currentUserService,
            ILogger<SearchService> logger)
        {
            _scriptureDetection = scriptureDetection;
            _bibleService = bibleService;
            _verseSearch = verseSearch;
            _usageService = usageService;
            _currentUserService = currentUserService;
            _logger = logger;
        }

        public async Task SearchAsync(string query, string? versionId = null)
        {
            // Null, empty or whitespace queries return at once, with no usage tracked and no event
            // raised.
            if (string.IsNullOrWhiteSpace(query))
                return;

            var trimmed = query.Trim();
            // Any non-empty result selects the reference path; the semantic path runs only when no
            // reference is detected.
            var refs = _scriptureDetection.GetReferencesForInput(trimmed, false);
            if (refs.Count > 0)
            {
                // Track reference lookup usage
                var currentUserId = await _currentUserService.GetUserIdAsync();
                // Users without an id skip tracking but still get results; the amount recorded is
                // the reference count, so two detected references record 2.
                if (currentUserId != null)
                {
                    try
                    {
                        await _usageService.TrackUsageAsync(currentUserId, UsageType.ReferenceLookup, refs.Count, null);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "[Search] Error tracking usage");
                    }
                }

                // Parallelize fetching verses for faster results
                var refsArray = refs.ToArray();
                var fetchTasks = refsArray.Select(parsed =>
                    _bibleService.GetVerseAsync(parsed.Book.Id, parsed.Chapter, parsed.Verse, versionId)).ToArray();

                // Task.WhenAll keeps the order of fetchTasks, so verses[i] pairs with
                // refsArray[i]; if any fetch throws, the await throws and no verse from this query
                // is raised.
                var verses = await Task.WhenAll(fetchTasks);

                for (int i = 0; i < refsArray.Length; i++)
                {
                    var parsed = refsArray[i];
                    var verse = verses[i];
                    if (verse != null)
                    {
                        // Confidence comes from the reference parser, not the lookup, and
                        // VersionId falls back to the requested version when the service returns
                        // none.
                        var verseResult = new BibleVerse
                        {
                            Reference = verse.Reference,
                            Text = verse.Text,
                            Confidence = parsed.Confidence,
                            Timestamp = DateTime.UtcNow,
                            IsInferred = false,
                            BookId = verse.BookId,
                            Chapter = verse.Chapter,
                            Verse = verse.Verse,
                            VersionId = verse.VersionId ?? versionId,
                            VersionLabel = verse.VersionLabel
                        };
                        OnVerseFound?.Invoke(verseResult);
                    }
                    else
                    {
                        // A missing verse is only logged at debug level; the other references are
                        // still raised.
                        _logger.LogDebug("[Search] Verse not found: {Book} {Ch}:{V}", parsed.Book.Name, parsed.Chapter, parsed.Verse);
                    }
                }
                // Returning here keeps reference queries out of semantic search, even when every
                // lookup returned null.
                return;
            }

            // Track semantic search usage
            var userIdForSearch = await _currentUserService.GetUserIdAsync();
            if (userIdForSearch != null)
            {
                try
                {
                    // Semantic search records a fixed amount of 1, whatever the number of matches.
                    await _usageService.TrackUsageAsync(userIdForSearch, UsageType.SemanticSearch, 1d, null);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "[Search] Error tracking usage");
                }
            }

            var matches = await _verseSearch.SearchAsync(trimmed, 5, 0.3f);
            if (matches.Count > 0)
            {
                var list = matches.ToList();
                // Matches with a blank BookId get a completed null task instead of a lookup, which
                // keeps each index aligned with list so verses[i] still belongs to list[i].
                var fetchTasks = list.Select(m =>
                    string.IsNullOrWhiteSpace(m.Verse.BookId)
                        ? Task.FromResult<BibleVerse?>(null)
                        : _bibleService.GetVerseAsync(m.Verse.BookId, m.Verse.Chapter, m.Verse.Verse, versionId)).ToArray();

                var verses = await Task.WhenAll(fetchTasks);
                var mapped = new List<VerseMatch>(list.Count);
                for (int i = 0; i < list.Count; i++)
                {
                    var verse = verses[i];
                    if (verse != null)
                    {
                        var m = list[i];
                        // The match score becomes the confidence, and IsInferred is true so
                        // subscribers can tell these results from typed references.
                        var updatedVerse = new BibleVerse
                        {
                            Reference = verse.Reference,
                            Text = verse.Text,
                            Confidence = m.Score,
                            Timestamp = DateTime.UtcNow,
                            IsInferred = true,
                            BookId = verse.BookId,
                            Chapter = verse.Chapter,
                            Verse = verse.Verse,
                            VersionId = verse.VersionId ?? versionId,
                            VersionLabel = verse.VersionLabel
                        };
                        mapped.Add(new VerseMatch(updatedVerse, m.Score));
                    }
                }
                // With five matches, two of which have a blank BookId, the event carries three
                // items; if none load, it is not raised.
                if (mapped.Count > 0)
                    OnInferredVersesFound?.Invoke(mapped);
            }
        }
    }
}
