/*
 * Checks TranscriptCommandParser against a fixed list of three versions. It covers version
 * switches named by abbreviation, full name or spelled-out letters; the rule that only a
 * navigational verse phrase is a command; verse numbers read from words or digits; and next or
 * previous verse as +1 or -1.
 */
using TelriRix.Application.DTOs;
using TelriRix.Application.Scripture;

namespace TelriRix.Tests.Application;

public class TranscriptCommandParserTests
{
    private static readonly BibleVersionDto[] Versions =
    [
        new() { Id = "eng_kjv", Name = "King James Version", Abbreviation = "KJV", IsLocal = true },
        new() { Id = "nkjv", Name = "New King James Version", Abbreviation = "NKJV" },
        new() { Id = "esv", Name = "English Standard Version", Abbreviation = "ESV" }
    ];

    [Theory]
    [InlineData("switch to NKJV", "nkjv")]
    [InlineData("let's change the translation to the new king james version", "nkjv")]
    [InlineData("use e ess vee", "esv")]
    public void A_spoken_version_command_names_an_installed_version(string text, string expectedId)
    {
        Assert.True(TranscriptCommandParser.TryFindBibleVersionCommand(text, Versions, out var version));
        Assert.Equal(expectedId, version!.Id);
    }

    [Theory]
    [InlineData("For God so loved the world")]
    [InlineData("switch to the message")]
    [InlineData("switch to NKJV please")]
    public void A_line_that_names_no_installed_version_is_no_command(string text)
    {
        Assert.False(TranscriptCommandParser.TryFindBibleVersionCommand(text, Versions, out var version));
        Assert.Null(version);
    }

    [Theory]
    [InlineData("go to verse five", true)]
    [InlineData("and verses three to five", true)]
    [InlineData("when we come to verse five we will see grace", false)]
    [InlineData("the love of God is patient", false)]
    public void Only_a_navigational_verse_phrase_is_a_command(string text, bool expected)
    {
        Assert.Equal(expected, TranscriptCommandParser.IsNavigationalVerseCommandUtterance(text));
    }

    [Theory]
    [InlineData("jump to verse twenty one", 21)]
    [InlineData("from verse two to verse 5", 5)]
    [InlineData("verse eight please", 8)]
    [InlineData("turn with me to the gospel", null)]
    public void The_requested_verse_is_read_from_words_or_digits(string text, int? expected)
    {
        Assert.Equal(expected, TranscriptCommandParser.TryExtractRequestedVerseFromCommand(text));
    }

    [Theory]
    [InlineData("next verse please", 1)]
    [InlineData("back to the previous verse", -1)]
    [InlineData("the next chapter", null)]
    public void Next_and_previous_verse_give_a_direction(string text, int? expected)
    {
        Assert.Equal(expected, TranscriptCommandParser.TryParseRelativeVerseDirection(text));
    }
}
