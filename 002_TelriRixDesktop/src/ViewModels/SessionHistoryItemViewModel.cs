using CommunityToolkit.Mvvm.ComponentModel;
using TelriRix.Application.DTOs;

namespace TelriRix.Desktop.ViewModels;

/// <summary>
/// Per-session ViewModel for the "Saved Sessions" section. Wraps a
/// <see cref="SessionSummaryDto"/> with loading state for the detail and
/// summary endpoints, plus an expanded flag that drives the inline "View"
/// behavior.
/// </summary>
public partial class SessionHistoryItemViewModel(SessionSummaryDto summary) : ObservableObject
{
	[ObservableProperty] private SessionSummaryDto _summary = summary;
	[ObservableProperty] private SessionDetailDto? _detail;
	[ObservableProperty] private bool _isExpanded;
	[ObservableProperty] private bool _isBusy;
	[ObservableProperty] private bool _isSummaryBusy;
	[ObservableProperty] private string _errorMessage = string.Empty;

	/// <summary>True when detail has been populated.</summary>
	public bool HasDetail => Detail is not null;

	/// <summary>True when a sermon summary has been generated for this session.</summary>
	public bool HasSummary => !string.IsNullOrWhiteSpace(Detail?.SermonSummary?.Text);

	/// <summary>Button text toggles between Summarize/Regenerate based on existing summary.</summary>
	public string SummaryButtonLabel => HasSummary ? "Regenerate" : "Summarize";

	/// <summary>True when an error message is set.</summary>
	public bool HasError => !string.IsNullOrWhiteSpace(ErrorMessage);

	/// <summary>
	/// Short transcript preview: first two segments with remaining count.
	/// Empty when no segments are loaded.
	/// </summary>
	public string TranscriptPreview => BuildTranscriptPreview();

	/// <summary>
	/// Short bullet list of top verses (first three) with "+N more" suffix.
	/// </summary>
	public string VersePreview => BuildVersePreview();

	/// <summary>
	/// Short bullet list of top quotes (first three) with "+N more" suffix.
	/// </summary>
	public string QuotePreview => BuildQuotePreview();

	/// <summary>Raw summary markdown when present; empty otherwise.</summary>
	public string SummaryPreview => Detail?.SermonSummary?.Text?.Trim() ?? string.Empty;

	/// <summary>
	/// Every computed property reads Detail, so each must be raised here or bound views keep
	/// showing the previous session's previews.
	/// </summary>
	partial void OnDetailChanged(SessionDetailDto? value)
	{
		OnPropertyChanged(nameof(HasDetail));
		OnPropertyChanged(nameof(HasSummary));
		OnPropertyChanged(nameof(SummaryButtonLabel));
		OnPropertyChanged(nameof(TranscriptPreview));
		OnPropertyChanged(nameof(VersePreview));
		OnPropertyChanged(nameof(QuotePreview));
		OnPropertyChanged(nameof(SummaryPreview));
	}

	/// <summary>
	/// HasError is derived from ErrorMessage and has no change notification of its own.
	/// </summary>
	partial void OnErrorMessageChanged(string value)
	{
		OnPropertyChanged(nameof(HasError));
	}

	private string BuildTranscriptPreview()
	{
		// A null Detail (not yet loaded) and an empty list both give an empty preview.
		if (Detail?.Segments is null || Detail.Segments.Count == 0)
		{
			return string.Empty;
		}

		// Blank segments are dropped before counting, so the "more" count covers only segments
		// with text: 5 segments with 1 blank shows 2 and "(2 more segments)".
		var segments = Detail.Segments.Where(s => !string.IsNullOrWhiteSpace(s.Text)).ToList();
		var first2 = string.Join(" ", segments.Take(2).Select(s => s.Text.Trim()));

		if (segments.Count > 2)
		{
			first2 += $" …({segments.Count - 2} more segments)";
		}

		return first2;
	}

	private string BuildVersePreview()
	{
		if (Detail?.Verses is null || Detail.Verses.Count == 0)
		{
			return string.Empty;
		}

		// Only the first three verses are shown; a null verse text yields an empty second line
		// rather than an exception.
		var lines = Detail.Verses.Take(3).Select(v => $"• {v.Reference}{Environment.NewLine}  {v.Text?.Trim()}");
		var text = string.Join(Environment.NewLine + Environment.NewLine, lines);

		// With 7 verses, three are listed followed by "…and 4 more".
		if (Detail.Verses.Count > 3)
		{
			text += $"{Environment.NewLine}  …and {Detail.Verses.Count - 3} more";
		}

		return text;
	}

	private string BuildQuotePreview()
	{
		if (Detail?.Quotes is null || Detail.Quotes.Count == 0)
		{
			return string.Empty;
		}

		var lines = Detail.Quotes.Take(3).Select(q =>
		{
			// An untitled quote is labeled "Quote" so the bullet line is never blank.
			var titl = string.IsNullOrWhiteSpace(q.Title) ? "Quote" : q.Title.Trim();
			return $"• {titl}{Environment.NewLine}  {q.Text?.Trim()}";
		});

		var text = string.Join(Environment.NewLine + Environment.NewLine, lines);

		// The remainder count uses the full quote list, including the three already listed.
		if (Detail.Quotes.Count > 3)
		{
			text += $"{Environment.NewLine}  …and {Detail.Quotes.Count - 3} more";
		}

		return text;
	}
}
