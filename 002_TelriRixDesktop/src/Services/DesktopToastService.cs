/*
 * Keeps an observable list of toast view models for the UI to bind to, and changes it only inside
 * actions posted to the Avalonia UI thread. The Show methods build a toast with its kind's icon
 * and brushes, return its id at once, and post the insertion. A toast with a key first evicts any
 * live toasts that share that key. A duration starts a one-shot DispatcherTimer, tracked by toast
 * id. Dismissing by id or key also posts, and it stops and forgets that timer before removing the
 * toast, so a dismissed toast's timer does not fire later.
 */
using System.Collections.ObjectModel;
using Avalonia.Media;
using Avalonia.Threading;
using Material.Icons;

namespace TelriRix.Desktop.Services;

/// <summary>Bottom-center stacked toast notifications (desktop app only).</summary>
public sealed class DesktopToastService
{
    /// <summary>
    /// Applies to every kind except Error, which defaults to 4.6 seconds.
    /// </summary>
    private static readonly TimeSpan DefaultDuration = TimeSpan.FromSeconds(3.2);
    /// <summary>
    /// Read and written only in posted UI-thread actions and DispatcherTimer ticks, so it has no
    /// locking; it holds entries only for toasts whose auto-dismiss is still pending.
    /// </summary>
    private readonly Dictionary<Guid, DispatcherTimer> _dismissTimers = new();

    public ObservableCollection<DesktopToastViewModel> Toasts { get; } = new();

    public Guid ShowInfo(string message, TimeSpan? duration = null, string? key = null) =>
        Show(message, DesktopToastKind.Info, duration ?? DefaultDuration, key);

    public Guid ShowSuccess(string message, TimeSpan? duration = null, string? key = null) =>
        Show(message, DesktopToastKind.Success, duration ?? DefaultDuration, key);

    public Guid ShowWarning(string message, TimeSpan? duration = null, string? key = null) =>
        Show(message, DesktopToastKind.Warning, duration ?? DefaultDuration, key);

    public Guid ShowError(string message, TimeSpan? duration = null, string? key = null) =>
        Show(message, DesktopToastKind.Error, duration ?? TimeSpan.FromSeconds(4.6), key);

    /// <summary>Indeterminate progress toast; replace or dismiss when the operation completes.</summary>
    public Guid ShowProgress(string message, string key) =>
        Show(message, DesktopToastKind.Info, null, key, isBusy: true);

    public void Dismiss(Guid id)
    {
        Dispatcher.UIThread.Post(() => DismissOnUiThread(id));
    }

    public void Dismiss(string key)
    {
        Dispatcher.UIThread.Post(() => DismissKeyOnUiThread(key));
    }

    private Guid Show(
        string message,
        DesktopToastKind kind,
        TimeSpan? duration,
        string? key,
        bool isBusy = false)
    {
        // A blank or whitespace message shows nothing and returns Guid.Empty, which matches no
        // toast if later passed to Dismiss.
        if (string.IsNullOrWhiteSpace(message))
            return Guid.Empty;

        // The toast and its Id are created on the caller's thread, so the Id can be returned
        // before the posted Add has run.
        var toast = CreateToast(message.Trim(), kind, key, isBusy);

        Dispatcher.UIThread.Post(() =>
        {
            // Replacing by key: ShowProgress("Syncing", "sync") followed by ShowSuccess("Done",
            // key: "sync") removes the spinner before the success toast is added.
            if (!string.IsNullOrWhiteSpace(key))
                DismissKeyOnUiThread(key);

            Toasts.Add(toast);
            // A null duration, as with progress toasts, leaves the toast up until Dismiss is
            // called.
            if (duration is { } d)
                StartDismissTimer(toast.Id, d);
        });

        return toast.Id;
    }

    private void StartDismissTimer(Guid id, TimeSpan duration)
    {
        var timer = new DispatcherTimer { Interval = duration };
        // Stopping first makes the timer fire once, and removing the entry before
        // DismissOnUiThread leaves that method nothing to stop.
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            _dismissTimers.Remove(id);
            DismissOnUiThread(id);
        };
        _dismissTimers[id] = timer;
        timer.Start();
    }

    private void DismissOnUiThread(Guid id)
    {
        if (_dismissTimers.Remove(id, out var timer))
            timer.Stop();

        var toast = Toasts.FirstOrDefault(t => t.Id == id);
        if (toast != null)
            Toasts.Remove(toast);
    }

    private void DismissKeyOnUiThread(string key)
    {
        // ToArray snapshots the matches, because DismissOnUiThread removes items from Toasts while
        // the loop runs; keys are compared ordinally and case-sensitively.
        foreach (var toast in Toasts.Where(t => string.Equals(t.Key, key, StringComparison.Ordinal)).ToArray())
            DismissOnUiThread(toast.Id);
    }

    private static DesktopToastViewModel CreateToast(
        string message,
        DesktopToastKind kind,
        string? key,
        bool isBusy)
    {
        // The background strings carry an alpha byte (#AARRGGBB), while the other colours are
        // plain #RRGGBB; any kind not listed, including Info, gets the last style.
        var (icon, bgHex, borderHex, accentHex, textHex) = kind switch
        {
            DesktopToastKind.Success => (
                MaterialIconKind.CheckCircleOutline, "#F212231A", "#2F6B52", "#4ADE80", "#D9FBE8"),
            DesktopToastKind.Warning => (
                MaterialIconKind.AlertCircleOutline, "#F22A2410", "#7A5A1E", "#FBBF24", "#FEF08A"),
            DesktopToastKind.Error => (
                MaterialIconKind.AlertCircleOutline, "#F22D1515", "#6B2020", "#F87171", "#FEE2E2"),
            _ => (
                MaterialIconKind.InformationOutline, "#F20F2027", "#1E4D6B", "#7DD3FC", "#E2E8F0")
        };

        return new DesktopToastViewModel
        {
            Key = key,
            Message = message,
            Kind = kind,
            IsBusy = isBusy,
            Icon = icon,
            Background = Brush.Parse(bgHex),
            BorderBrush = Brush.Parse(borderHex),
            AccentBrush = Brush.Parse(accentHex),
            TextBrush = Brush.Parse(textHex)
        };
    }
}
