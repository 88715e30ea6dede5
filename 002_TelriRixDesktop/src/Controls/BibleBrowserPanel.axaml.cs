using System.Collections.Specialized;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Themes.Fluent;
using Avalonia.VisualTree;
using Microsoft.Extensions.DependencyInjection;
using TelriRix.Application.Scripture;
using TelriRix.Desktop.ViewModels;
using TelriRix.Domain.Entities;

namespace TelriRix.Desktop.Controls;

public partial class BibleBrowserPanel : UserControl
{
    /// <summary>
    /// Code-behind loads the markup and opens a new search's results at their first (the view model
    /// clears the list before it adds them); other behavior comes from bindings to the DataContext
    /// view model.
    /// </summary>
    public BibleBrowserPanel()
    {
        InitializeComponent();

        var results = this.FindControl<ItemsControl>("SearchResultsList")!;
        results.ItemsView.CollectionChanged += (_, e) =>
        {
            if (e.Action == NotifyCollectionChangedAction.Reset)
                results.GetVisualDescendants().OfType<ScrollViewer>().FirstOrDefault()?.ScrollToHome();
        };
    }

    /// <summary>
    /// Returns the control the onboarding tour highlights for a key; keys are trimmed and
    /// lowercased, and an unknown key gives null.
    /// </summary>
    public Control? GetTourTarget(string key)
    {
        if (string.IsNullOrWhiteSpace(key)) return null;

        return key.Trim().ToLowerInvariant() switch
        {
            "bible-panel" => this,
            "reference-search-input" or "semantic-context-search-input" => this.FindControl<TextBox>("BibleSearchInput"),
            "auto-present" => this.FindControl<Button>("AutoPresentButton"),
            "content-tab-bible" => this.FindControl<Button>("BibleTabButton"),
            "content-tab-quotes" => this.FindControl<Button>("QuotesTabButton"),
            "content-tab-lyrics" => this.FindControl<Button>("LyricsTabButton"),
            _ => null
        };
    }

    /// <summary>
    /// Switches to the Bible tab, so the search box is visible, then focuses it with its text
    /// selected for typing over.
    /// </summary>
    public void FocusSearchInput()
    {
        if (DataContext is LiveCastViewModel vm && !vm.IsBibleTabActive)
            vm.SwitchToBibleTabCommand.Execute(null);

        if (this.FindControl<TextBox>("BibleSearchInput") is not { } searchInput) return;

        searchInput.Focus();
        searchInput.SelectAll();
    }

    /// <summary>A book picked from the list opens at its first chapter; the list then shows its placeholder again.</summary>
    private void OnBookPicked(object? sender, SelectionChangedEventArgs e)
    {
        if (sender is not ComboBox { SelectedItem: BibleBookInfo book } picker || DataContext is not LiveCastViewModel vm)
            return;

        vm.NavigateToReferenceCommand.Execute(new BibleVerse { BookId = book.Id, Chapter = 1 });
        picker.SelectedItem = null;
    }
}
