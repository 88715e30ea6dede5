/*
 * Backs the usage modal: opening it loads the current user's usage dashboard for the selected
 * range, and choosing another range loads it again. Each load replaces Metrics and the totals, or
 * shows a fixed error message when no user is signed in or the query fails. The derived flags are
 * kept in step through the generated change hooks and the collection's CollectionChanged event.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using TelriRix.Application.DTOs;
using TelriRix.Application.Interfaces;

namespace TelriRix.Desktop.ViewModels.Usage;

public partial class UsageModalViewModel : ObservableObject
{
    private readonly IUsageSummaryQueryService _usageSummaryQueryService;
    private readonly ICurrentUserService _currentUserService;
    private readonly ILogger<UsageModalViewModel> _logger;

    [ObservableProperty]
    private bool _isOpen;

    [ObservableProperty]
    private UsageRange _selectedRange = UsageRange.Last30Days;

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private string _errorMessage = string.Empty;

    [ObservableProperty]
    private DateTime _generatedAtUtc;

    [ObservableProperty]
    private double _totalUnits;

    /// <summary>
    /// RefreshAsync refills this collection in place rather than replacing it, so bindings keep the
    /// same instance.
    /// </summary>
    public ObservableCollection<UsageMetricDto> Metrics { get; } = [];

    public UsageModalViewModel(
        IUsageSummaryQueryService usageSummaryQueryService,
        ICurrentUserService currentUserService,
        ILogger<UsageModalViewModel> logger)
    {
        _usageSummaryQueryService = usageSummaryQueryService;
        _currentUserService = currentUserService;
        _logger = logger;

        // Clear and each Add raise CollectionChanged, so HasMetrics is announced again after every
        // step of a refill.
        Metrics.CollectionChanged += (_, _) => OnPropertyChanged(nameof(HasMetrics));
    }

    public bool HasMetrics => Metrics.Count > 0;

    public bool HasError => !string.IsNullOrWhiteSpace(ErrorMessage);

    public bool IsTodaySelected => SelectedRange == UsageRange.Today;

    public bool IsLast7DaysSelected => SelectedRange == UsageRange.Last7Days;

    public bool IsLast30DaysSelected => SelectedRange == UsageRange.Last30Days;

    public bool IsAllTimeSelected => SelectedRange == UsageRange.AllTime;

    [RelayCommand]
    private async Task OpenAsync()
    {
        IsOpen = true;
        // The modal is marked open before loading starts.
        await RefreshAsync();
    }

    [RelayCommand]
    private void Close()
    {
        IsOpen = false;
    }

    [RelayCommand]
    private async Task SelectRangeAsync(UsageRange range)
    {
        // Choosing the range that is already selected does nothing, which avoids a redundant
        // query.
        if (SelectedRange == range)
        {
            return;
        }

        // Set before refreshing so the query uses the new range and the selection flags update at
        // once.
        SelectedRange = range;
        await RefreshAsync();
    }

    [RelayCommand]
    private async Task RefreshAsync()
    {
        IsLoading = true;
        // Cleared up front so a stale error does not remain while loading; the change also raises
        // HasError again.
        ErrorMessage = string.Empty;

        try
        {
            var userId = await _currentUserService.GetUserIdAsync();
            if (string.IsNullOrWhiteSpace(userId))
            {
                Metrics.Clear();
                TotalUnits = 0;
                ErrorMessage = "Sign in required to view usage metrics.";
                // The finally block still runs on this early return, so IsLoading is reset.
                return;
            }

            var dashboard = await _usageSummaryQueryService.GetDashboardAsync(userId, SelectedRange);

            Metrics.Clear();
            foreach (var metric in dashboard.Metrics)
            {
                Metrics.Add(metric);
            }

            GeneratedAtUtc = dashboard.GeneratedAtUtc;
            TotalUnits = dashboard.TotalUnits;
        }
        catch (Exception ex)
        {
            // GeneratedAtUtc keeps its previous value on failure; only the metrics and the total
            // are reset.
            _logger.LogError(ex, "Failed to load desktop usage dashboard.");
            Metrics.Clear();
            TotalUnits = 0;
            ErrorMessage = "Unable to load usage metrics right now.";
        }
        finally
        {
            IsLoading = false;
        }
    }

    partial void OnSelectedRangeChanged(UsageRange value)
    {
        OnPropertyChanged(nameof(IsTodaySelected));
        OnPropertyChanged(nameof(IsLast7DaysSelected));
        OnPropertyChanged(nameof(IsLast30DaysSelected));
        OnPropertyChanged(nameof(IsAllTimeSelected));
    }

    partial void OnErrorMessageChanged(string value)
    {
        OnPropertyChanged(nameof(HasError));
    }
}
