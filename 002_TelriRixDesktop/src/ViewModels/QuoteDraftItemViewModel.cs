/*
 * Keeps editable draft copies of a quote's title and text, and recomputes CanSaveTitleAsDefault
 * whenever the draft title or the default-title reference changes.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using TelriRix.Domain.Entities;

namespace TelriRix.Desktop.ViewModels;

/// <summary>
///     Wraps a draft <see cref="Quote" /> with UI state for editing its title and text.
/// </summary>
public partial class QuoteDraftItemViewModel : ObservableObject
{
    [ObservableProperty] private Quote _quote;

    [ObservableProperty] private bool _isPinned;

    [ObservableProperty] private bool _isEditing;

    [ObservableProperty] private string _draftTitle = string.Empty;

    [ObservableProperty] private string _draftText = string.Empty;

    [ObservableProperty] private string _defaultTitleReference = string.Empty;

    [ObservableProperty] private bool _canSaveTitleAsDefault;

    public QuoteDraftItemViewModel(Quote quote)
    {
        Quote = quote;
        // A non-empty title here raises OnDraftTitleChanged, so the flag is first computed against
        // the still-empty reference.
        DraftTitle = quote.Title;
        DraftText = quote.Text;
    }

    partial void OnDraftTitleChanged(string value)
    {
        UpdateCanSaveTitleAsDefault();
    }

    partial void OnDefaultTitleReferenceChanged(string value)
    {
        UpdateCanSaveTitleAsDefault();
    }

    private void UpdateCanSaveTitleAsDefault()
    {
        var title = (DraftTitle ?? string.Empty).Trim();
        var reference = (DefaultTitleReference ?? string.Empty).Trim();
        // The flag is true only for a non-blank title that differs from the reference. For
        // example, " Amen " against "amen" trims to a case-insensitive match, giving false.
        CanSaveTitleAsDefault = !string.IsNullOrWhiteSpace(title)
                                && !string.Equals(title, reference, StringComparison.OrdinalIgnoreCase);
    }
}
