using System;
using System.Collections.Generic;

namespace PrileNix.Contracts.Api;

/// <summary>The company's automated backup plan and its current state.</summary>
public sealed record BackupPlanDto(
    bool Enabled,
    string Time,
    string TimeZone,
    bool IncludeFiles,
    int KeepDaily,
    int KeepWeekly,
    bool HasPassword,
    DateTimeOffset? NextRun,
    IReadOnlyList<BackupTargetDto> Targets,
    IReadOnlyList<BackupRunDto> Runs)
{
    /// <summary>The connector's own tool is installed — without it no backup can run.</summary>
    public bool CanBackUp { get; init; }

    /// <summary>The backup tool version in use (e.g. "0.17.3").</summary>
    public string ToolVersion { get; init; }

    /// <summary>The backup keys currently sit beside the data — a second storage location only helps
    /// while this is true.</summary>
    public bool KeysAvailable { get; init; }

    /// <summary>On-disk size of the files included in the backup.</summary>
    public long FilesSize { get; init; }

    /// <summary>A plan time has passed without a backup.</summary>
    public bool Overdue { get; init; }

    /// <summary>The build's license isn't covered (trial or lapsed).</summary>
    public bool Trial { get; init; }
}
