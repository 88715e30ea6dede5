/*
 * Pairs a verse with its lexical match score, book order and the phrase, order and gap details of
 * that match.
 */
using TelriRix.Domain.Entities;

namespace TelriRix.Infrastructure.Services;

internal sealed record LexicalVerseCandidate(
    BibleVerse Verse,
    float Score,
    int BookOrder,
    bool ExactPhrase,
    bool InOrder,
    int Matches,
    int TotalContentWords,
    int MaxGap);
