/*
 * Holds observable startup progress for UI binding: Report shows a step and clears any failure,
 * while Fail shows its message and sets HasFailed.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace TelriRix.Desktop.Services;

public sealed partial class StartupStatusService : ObservableObject
{
    [ObservableProperty]
    private string _title = "Starting VerseRelay";

    [ObservableProperty]
    private string _detail = "Starting...";

    [ObservableProperty]
    private bool _hasFailed;

    public void Report(string detail)
    {
        HasFailed = false;
        Detail = detail;
    }

    public void Fail(string detail)
    {
        HasFailed = true;
        Detail = detail;
    }
}
