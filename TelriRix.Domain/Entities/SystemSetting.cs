namespace TelriRix.Domain.Entities;

/// <summary>A key and value pair of stored state.</summary>
public class SystemSetting
{
    public string Key { get; set; } = string.Empty;
    public string? Value { get; set; }
}
