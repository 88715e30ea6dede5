/*
 * Data for one desktop toast: its kind, message, icon, four brushes and busy flag. Every property
 * is init-only, with defaults for any that the creator leaves unset.
 */
using Avalonia.Media;
using Material.Icons;

namespace TelriRix.Desktop.Services;

public enum DesktopToastKind
{
    BackgroundTask,
    Warning,
    Info,
    Success,
    Error
}

public sealed class DesktopToastViewModel
{
    /// <summary>
    /// A new Guid per instance unless one is given, so two toasts sharing a Key still have distinct
    /// Ids.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();
    public string? Key { get; init; }
    public DesktopToastKind Kind { get; init; }
    public string Message { get; init; } = string.Empty;
    public MaterialIconKind Icon { get; init; } = MaterialIconKind.AlertCircleOutline;
    public IBrush Background { get; init; } = Brush.Parse("#F20F1520");
    public IBrush BorderBrush { get; init; } = Brush.Parse("#334155");
    public IBrush AccentBrush { get; init; } = Brush.Parse("#93C5FD");
    public IBrush TextBrush { get; init; } = Brush.Parse("#E5E7EB");
    public bool IsBusy { get; init; }
}
