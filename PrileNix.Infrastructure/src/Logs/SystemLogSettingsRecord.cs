namespace PrileNix.Infrastructure.Logs;

/// <summary>The settings of the system log in the database, as a single row.</summary>
public sealed class SystemLogSettingsRecord
{
    /// <summary>
    /// The default of 1 makes every record address the same single row.
    /// </summary>
    public int Id { get; set; } = 1;
    public string Json { get; set; } = "{}";
    public DateTimeOffset UpdatedAt { get; set; }
    public string? UpdatedBy { get; set; }
}
