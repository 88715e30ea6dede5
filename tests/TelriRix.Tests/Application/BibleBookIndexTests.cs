/*
 * Checks BibleBookIndex lookups by spoken or written book name and by id, the 66-book canon and
 * its verse total, the chapter and verse range check, and the sister books of a numbered set.
 */
using TelriRix.Application.Scripture;

namespace TelriRix.Tests.Application;

public class BibleBookIndexTests
{
    [Theory]
    [InlineData("first Corinthians", "1CO")]
    [InlineData("1st  corinthians.", "1CO")]
    [InlineData("Psalm", "PSA")]
    [InlineData("Song of Songs", "SNG")]
    [InlineData("Revelations", "REV")]
    public void Spoken_and_written_book_names_find_their_book(string name, string expectedId)
    {
        // Between them the cases need FindBook to accept ordinal words, doubled spaces, a trailing
        // period, any letter case, singular and plural forms, and alternate titles.
        Assert.Equal(expectedId, BibleBookIndex.FindBook(name)?.Id);
    }

    [Fact]
    public void The_canon_has_66_books_in_order_with_every_verse_counted()
    {
        Assert.Equal(66, BibleBookIndex.AllBooks.Count);
        Assert.Equal("GEN", BibleBookIndex.AllBooks[0].Id);
        Assert.Equal("REV", BibleBookIndex.AllBooks[^1].Id);
        Assert.Equal(31102, BibleBookIndex.AllBooks.Sum(b => b.VerseCounts.Sum()));
    }

    [Fact]
    public void A_reference_is_valid_only_inside_its_chapter()
    {
        // The id is given in lower case, so the lookup by id ignores case.
        var john = BibleBookIndex.FindBookById("jhn")!;
        Assert.True(BibleBookIndex.IsValidReference(john, 3, 36));
        Assert.False(BibleBookIndex.IsValidReference(john, 3, 37));
        Assert.False(BibleBookIndex.IsValidReference(john, 22, 1));
        Assert.False(BibleBookIndex.IsValidReference(john, 3, 0));
        Assert.Equal(176, BibleBookIndex.FindBook("Psalms")!.MaxVerses(119));
        // Jude has one chapter, so chapter 2 has no verse count and MaxVerses gives null.
        Assert.Null(BibleBookIndex.MaxVerses(BibleBookIndex.FindBookById("JUD")!, 2));
    }

    [Fact]
    public void Sister_books_are_the_other_books_of_a_numbered_set()
    {
        var sisters = BibleBookIndex.GetSisterBooks(BibleBookIndex.FindBookById("1JN")!);
        Assert.Equal(["2JN", "3JN"], sisters.Select(b => b.Id));
        Assert.Empty(BibleBookIndex.GetSisterBooks(BibleBookIndex.FindBookById("ROM")!));
    }
}
