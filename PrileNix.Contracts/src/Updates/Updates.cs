/*
 * Records carrying software-update state: an agent snapshot nests the installed version, a
 * package, a trial and a job, and a status record wraps that snapshot with flags. A small mutable
 * class carries the byte size when a package upload starts.
 */
using System.Collections.Generic;

namespace PrileNix.Contracts.Updates;

public sealed record UpdateTrialDto(string Version, string Status, System.DateTimeOffset StartedAt, System.DateTimeOffset ExpiresAt, string? Url, IReadOnlyList<string> Databases, double CopySeconds, double MigrateSeconds, string? Error, string? PackageHash);
public sealed record UpdateJobDto(System.Guid Id, UpdateAction Action, string RequestedBy, System.DateTimeOffset StartedAt)
{
    /// <summary>
    /// Only the job's identity and start go through the constructor; these init-only members stay
    /// null or default unless an initializer sets them.
    /// </summary>
    public System.DateTimeOffset? FinishedAt { get; init; }
    public UpdateJobStatus Status { get; init; }
    public string? Version { get; init; }
    public string? Step { get; init; }
    public string? Error { get; init; }
    /// <summary>
    /// Defaults to an empty array, so code can enumerate Problems and Log without a null check when
    /// they are not set.
    /// </summary>
    public IReadOnlyList<UpdateProblemDto> Problems { get; init; } = System.Array.Empty<UpdateProblemDto>();
    public IReadOnlyList<string> Log { get; init; } = System.Array.Empty<string>();
}
public sealed record UpdateAgentStateDto(string AgentVersion, System.DateTimeOffset At)
{
    public string? InstalledVersion { get; init; }
    public UpdatePackageDto? Package { get; init; }
    public UpdateTrialDto? Trial { get; init; }
    public UpdateJobDto? Job { get; init; }
    public int DefaultTrialPort { get; init; }
}
public sealed record UpdateStatusDto(string Version, bool IsTrial, bool AgentWorks, bool Busy, UpdateAgentStateDto? Agent);
public sealed class StartPackageUploadRequest { public long Size { get; set; } }
