namespace TelriRix.Domain.Entities;

/// <summary>Kinds of metered usage; stored and sent as integers.</summary>
public enum UsageType
{
    SttSeconds,
    Search,
    SemanticSearch,
    DirectSearch,
    ReferenceLookup,
    SongSearch,
    GenerateLyrics,
    LyricsFormatting,
    LyricsProviderCall,
    QuoteRefine,
    QuoteRefinement,
    SermonSummary,
    RegenerateScene
}
