/*
 * Normalizes verse text by first stripping leading paragraph marks with a regex, then making one
 * character pass that drops invisible characters and collapses whitespace runs into single spaces.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace TelriRix.Infrastructure.Services;

internal static class ScriptureTextSanitizer
{
    private static readonly Regex LeadingParagraphMarkersRegex = new(
        @"^[\s\p{Cc}\p{Cf}\u00A0\u2000-\u200F\u2028\u2029\u202F\u205F\u3000]*[¶⁋]+\s*",
        RegexOptions.Compiled);

    public static string CleanVerseText(string input)
    {
        if (string.IsNullOrWhiteSpace(input))
        {
            return string.Empty;
        }

        var stripped = LeadingParagraphMarkersRegex.Replace(input, string.Empty);
        var builder = new StringBuilder(stripped.Length);
        // Starting as true drops any leading whitespace, so "\t\ta  b" becomes "a b".
        var previousWasSpace = true;

        foreach (var ch in stripped)
        {
            // Tabs and newlines survive this filter because they count as whitespace, and the next
            // check turns them into spaces.
            if (ch is '\u00AD' or '\u200B' or '\u200C' or '\u200D' or '\uFEFF' || (char.IsControl(ch) && !char.IsWhiteSpace(ch)))
            {
                continue;
            }

            if (char.IsWhiteSpace(ch) || ch == '\u00A0')
            {
                if (!previousWasSpace)
                {
                    builder.Append(' ');
                    previousWasSpace = true;
                }

                continue;
            }

            builder.Append(ch);
            previousWasSpace = false;
        }

        // Only one trailing space can exist here, because runs were already collapsed.
        if (builder.Length > 0 && builder[^1] == ' ')
        {
            builder.Length--;
        }

        return builder.ToString();
    }
}
