namespace TelriRix.Infrastructure.Services;

/// <summary>
/// Lightweight metadata describing a Bible version that exists in the local SQLite database.
/// </summary>
public sealed record LocalBibleVersionInfo(string Id, string Name, string Abbreviation, string Language);
