/*
 * Items waiting for approval share an abstract base recording when they were added, and each
 * concrete subtype carries either one Bible verse or one quote.
 */
namespace TelriRix.Desktop.ViewModels;

using TelriRix.Domain.Entities;

public abstract record PendingItem(DateTime AddedAt);

public sealed record PendingVerseItem(DateTime AddedAt, BibleVerse Verse) : PendingItem(AddedAt);

public sealed record PendingQuoteItem(DateTime AddedAt, Quote Quote) : PendingItem(AddedAt);

public sealed record ApprovedItemViewModel(
    string TypeLabel,
    string Reference,
    string Text,
    DateTime Timestamp,
    BibleVerse? Verse,
    Quote? Quote,
    bool IsPinned,
    bool IsOnStage);
