namespace PrileNix.Infrastructure.Jobs;

/// <summary>Job scheduling configuration section.</summary>
public sealed class JobOptions
{
    public const string Section = "Jobs";
    public bool Enabled { get; set; } = true;
    public int PollSeconds { get; set; } = 15;
    /// <summary>Limit of parallel runs on this host.</summary>
    public int MaxConcurrentRuns { get; set; } = 4;
    /// <summary>
    /// Used whenever a schedule or request gives no zone. It is resolved through
    /// FindSystemTimeZoneById.
    /// </summary>
    public string DefaultTimeZone { get; set; } = "Europe/Warsaw";
    public int HeartbeatSeconds { get; set; } = 20;
    public int StaleAfterSeconds { get; set; } = 120;
}
