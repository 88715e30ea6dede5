namespace TelriRix.Application.DTOs;

/// <summary>What a stage background is drawn from.</summary>
public enum StageBackgroundMode
{
    None,
    Solid,
    Gradient,
    Image,
    Video,
    YouTube,
    ChromaGreen,
    StageBackground
}

/// <summary>The kind of content a stage theme is made for; serialised by name.</summary>
public enum StageThemeContentType
{
    Verse,
    Quote,
    Lyrics,
    Song,
    QuoteSlide,
    LyricsSlide
}
