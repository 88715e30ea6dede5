using TelriRix.Domain.Entities;

namespace TelriRix.Application.Interfaces;

/// <summary>
/// Represents a matched Bible verse paired with a similarity score (0.0–1.0, higher = more similar).
/// </summary>
public record VerseMatch(BibleVerse Verse, float Score);
