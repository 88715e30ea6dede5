/*
 * Merges semantic and lexical verse candidates, keyed by verse identity, and gives each a blended
 * final score. Hits from both searches get a weighted sum plus bonuses. Lexical-only hits are
 * scaled and, unless they are an exact phrase, capped at 0.72, and semantic-only hits are scaled
 * by 0.9. Candidates whose final score is not positive are dropped.
 */
using TelriRix.Domain.Entities;

namespace TelriRix.Infrastructure.Services;

internal sealed record SemanticVerseCandidate(BibleVerse Verse, float Score);

internal sealed class HybridVerseCandidate
{
    public HybridVerseCandidate(BibleVerse verse)
    {
        Verse = verse;
    }

    public BibleVerse Verse { get; }
    public float? SemanticScore { get; set; }
    public LexicalVerseCandidate? Lexical { get; set; }
    public float FinalScore { get; set; }
    public string Source => SemanticScore.HasValue && Lexical != null
        ? "both"
        : Lexical != null
            ? "keyword"
            : "vector";
}

internal static class LocalHybridVerseRanker
{
    public static List<HybridVerseCandidate> MergeCandidates(
        IReadOnlyList<SemanticVerseCandidate> semanticCandidates,
        IReadOnlyList<LexicalVerseCandidate> lexicalCandidates)
    {
        // Keys compare case-insensitively, so ids or references that differ only in case merge
        // into one candidate.
        var merged = new Dictionary<string, HybridVerseCandidate>(StringComparer.OrdinalIgnoreCase);

        foreach (var semantic in semanticCandidates)
        {
            var key = BuildVerseKey(semantic.Verse);
            // Plain assignment, so a later semantic entry with the same key replaces an earlier
            // one, and a repeated lexical entry likewise overwrites Lexical.
            merged[key] = new HybridVerseCandidate(semantic.Verse)
            {
                SemanticScore = semantic.Score
            };
        }

        foreach (var lexical in lexicalCandidates)
        {
            var key = BuildVerseKey(lexical.Verse);
            if (!merged.TryGetValue(key, out var existing))
            {
                existing = new HybridVerseCandidate(lexical.Verse);
                merged[key] = existing;
            }

            existing.Lexical = lexical;
        }

        foreach (var candidate in merged.Values)
        {
            candidate.FinalScore = ComputeHybridScore(candidate.SemanticScore, candidate.Lexical);
        }

        return merged.Values.Where(c => c.FinalScore > 0).ToList();
    }

    private static float ComputeHybridScore(float? semanticScore, LexicalVerseCandidate? lexical)
    {
        var hasSemantic = semanticScore.HasValue;
        var hasLexical = lexical != null;

        if (hasSemantic && hasLexical)
        {
            var orderBonus = lexical!.ExactPhrase ? 0.08f : lexical.InOrder ? 0.025f : 0f;
            // Example: semantic 0.7 and lexical 0.5 with in-order words give 0.434 + 0.19 + 0.06 +
            // 0.025 = 0.709.
            return Math.Min(1f, semanticScore!.Value * 0.62f + lexical.Score * 0.38f + 0.06f + orderBonus);
        }

        if (hasLexical)
        {
            if (lexical!.ExactPhrase)
            {
                return Math.Min(1f, lexical.Score * 0.98f + 0.02f);
            }

            var score = lexical.Score * 0.86f;
            // Example: an in-order lexical score of 1.0 gives 0.875, which is capped to 0.72,
            // while an exact phrase at 0.9 gives 0.902 above.
            return Math.Min(0.72f, lexical.InOrder ? score + 0.015f : score);
        }

        // Semantic-only hits can reach 0.9, above the 0.72 cap on non-exact keyword-only hits.
        return semanticScore!.Value * 0.9f;
    }

    private static string BuildVerseKey(BibleVerse verse)
    {
        // Structured fields are used only when all three are set. Otherwise reference and text
        // form the key, so the same verse keyed each way would not merge.
        if (!string.IsNullOrWhiteSpace(verse.BookId) && verse.Chapter > 0 && verse.Verse > 0)
        {
            return $"{verse.BookId}:{verse.Chapter}:{verse.Verse}:{verse.VersionId ?? ""}";
        }

        return $"{verse.Reference}:{verse.Text}:{verse.VersionId ?? ""}";
    }
}
