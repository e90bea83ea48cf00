/*
 * Records describing scheduled jobs and their parameters, a mutable request for saving a job's
 * schedule, and a cron preview result with its validity and upcoming times.
 */
using PrileNix.Contracts.Settings;

namespace PrileNix.Contracts.Jobs;

public sealed record JobDto(
    string Key,
    string TitleKey,
    string DefaultCron,
    string Cron,
    string TimeZone,
    bool Enabled,
    DateTimeOffset? NextRunAt,
    JobRunDto? LastRun,
    int TimeoutSeconds,
    bool AllowConcurrent,
    int Retries,
    IReadOnlyList<ParameterDefinitionDto> Parameters,
    IReadOnlyDictionary<string, string> ParameterValues);

public sealed class SaveJobScheduleRequest
{
    public string Cron { get; set; } = "";
    public string TimeZone { get; set; } = "";
    /// <summary>
    /// Starts as true, so a request that never sets this value asks for an enabled job.
    /// </summary>
    public bool Enabled { get; set; } = true;
    public Dictionary<string, string> Parameters { get; set; } = new();
}

public sealed record CronPreviewResponse(bool Valid, IReadOnlyList<DateTimeOffset> Next);
