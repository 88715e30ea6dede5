/*
 * Records holding the result of resolving a typed scripture reference: a primary match, ordered
 * and suggested alternatives, and labelled suggestion targets.
 */
namespace TelriRix.Desktop.ViewModels;

using TelriRix.Application.Scripture;

public sealed record SisterBookSuggestionItem(string Label, string BookId, int Chapter, int Verse);

public sealed record DirectReferenceResolution(
    ParsedReference Primary,
    IReadOnlyList<ParsedReference> OrderedRefs,
    IReadOnlyList<ParsedReference> SuggestionRefs,
    bool HasExplicitVerseIntent,
    int TargetVerse);
