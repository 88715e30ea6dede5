/*
 * Tidies a transcript into a quote with no outside service. It collapses whitespace, drops one
 * leading filler word with an optional comma, ensures end punctuation, and titles the quote with
 * its first six words.
 */
using System.Text.RegularExpressions;
using TelriRix.Application.Interfaces;

namespace TelriRix.Desktop.Services;

public sealed class OfflineQuoteRefinementService : IQuoteRefinementService
{
    public Task<(string Title, string Text)?> RefineAsync(string transcriptText, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(transcriptText))
            return Task.FromResult<(string, string)?>(null);

        var refined = transcriptText.Trim();
        refined = Regex.Replace(refined, @"\s+", " ");
        refined = Regex.Replace(refined, @"^(so|well|you know|basically|actually)\s*,?\s*", "", RegexOptions.IgnoreCase);
        if (refined.Length == 0)
            return Task.FromResult<(string, string)?>(null);

        if (!Regex.IsMatch(refined, @"[.!?]$"))
            refined += ".";

        // For example, "we walk by faith and not by sight." gives the title "we walk by faith and
        // not". A title over 48 characters is cut and ends with "...".
        var words = refined.Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(6).ToArray();
        var title = string.Join(" ", words).Trim();
        if (title.Length > 48)
            title = title[..48].TrimEnd() + "...";
        if (string.IsNullOrWhiteSpace(title))
            title = "Quote";

        return Task.FromResult<(string, string)?>((title, refined));
    }
}
