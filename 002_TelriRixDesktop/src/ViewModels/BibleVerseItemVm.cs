/*
 * Wraps a BibleVerse for data binding and exposes its reference, text and verse number as
 * read-only properties that read straight from it.
 */
namespace TelriRix.Desktop.ViewModels;

using CommunityToolkit.Mvvm.ComponentModel;
using TelriRix.Domain.Entities;

public class BibleVerseItemVm : ObservableObject
{
    private readonly BibleVerse _verse;

    public BibleVerseItemVm(BibleVerse verse)
    {
        _verse = verse;
    }

    /// <summary>
    /// Returns the wrapped entity itself.
    /// </summary>
    public BibleVerse Model => _verse;

    public string Reference => _verse.Reference;
    public string Text => _verse.Text;

    public int Verse => _verse.Verse;
}
