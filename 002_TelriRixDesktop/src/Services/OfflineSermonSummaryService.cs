using System.Text.RegularExpressions;
using TelriRix.Application.Interfaces;

namespace TelriRix.Desktop.Services;

/// <summary>
/// The summary made on the desktop when the cloud's is not to be had: the transcript's opening
/// sentence, its three sentences richest in words, and the scripture references spoken in it.
/// </summary>
public class OfflineSermonSummaryService(IScriptureDetectionService scriptureDetection) : ISermonSummaryService
{
    public Task<(string Text, string? Model)?> GenerateAsync(string transcriptText, CancellationToken ct = default)
    {
        var sentences = Regex.Split(transcriptText, @"(?<=[.!?])\s+|\n+")
            .Select(s => s.Trim())
            .Where(s => s.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (sentences.Count == 0)
            return Task.FromResult<(string Text, string? Model)?>(null);

        var keyPoints = sentences.Skip(1)
            .OrderByDescending(s => Regex.Matches(s, @"\w{4,}").Select(m => m.Value.ToLowerInvariant()).Distinct().Count())
            .Take(3)
            .OrderBy(sentences.IndexOf)
            .Select(s => "- " + s);
        var references = scriptureDetection.GetReferencesForInput(transcriptText)
            .Select(r => r.Verse > 0 ? $"{r.Book.Name} {r.Chapter}:{r.Verse}" : $"{r.Book.Name} {r.Chapter}")
            .Distinct()
            .ToList();

        var text = $"{sentences[0]}\n\nKey points:\n{string.Join("\n", keyPoints)}";
        if (references.Count > 0)
            text += $"\n\nScriptures: {string.Join(", ", references)}";
        return Task.FromResult<(string Text, string? Model)?>((text, "offline"));
    }
}
