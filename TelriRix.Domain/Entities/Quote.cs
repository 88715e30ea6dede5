namespace TelriRix.Domain.Entities;

/// <summary>A sermon quote with its title; stored as JSON inside sessions.</summary>
public record Quote
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public string Title { get; init; } = string.Empty;
    public string Text { get; init; } = string.Empty;
    public DateTime Timestamp { get; init; } = DateTime.UtcNow;
    public bool IsCollapsed { get; init; }
}
