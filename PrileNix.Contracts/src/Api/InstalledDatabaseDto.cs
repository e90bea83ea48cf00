using System;

namespace PrileNix.Contracts.Api;

/// <summary>One installed database as returned by the SuperAdmin control plane
/// (<c>GET /api/v1/control/installed-databases</c>).</summary>
public sealed record InstalledDatabaseDto(
    string Key,
    string Name,
    string Server,
    string DatabaseName,
    bool IsTest,
    bool ScheduledJobs,
    bool IsDefault,
    bool Active,
    DateTimeOffset CreatedAt,
    string CreatedBy,
    string? TestEmail = null,
    string? CopyOf = null,
    DateTimeOffset? CopiedAt = null,
    bool? HasUsers = null,
    DateTimeOffset? ArchivedAt = null,
    string? ArchivedBy = null)
{
    /// <summary>Business lock — why the service operator blocked this
    /// owner's access (non-payment, a dispute, contract end), or null when
    /// not blocked.</summary>
    public string? Blocked { get; init; }

    /// <summary>Company address.</summary>
    public string? Address { get; init; }

    /// <summary>The firm's own address (its web site) — shown on the user
    /// sign-on card, where the owner's users open it.</summary>
    public string? Url { get; init; }

    /// <summary>The firm's own planned-maintenance flag: when ON the
    /// firm's users see the maintenance notice on the sign-in screen, with
    /// <see cref="MaintenanceMessage"/>.</summary>
    public bool Maintenance { get; init; }

    /// <summary>The owner's maintenance notice; null when none was set.</summary>
    public string? MaintenanceMessage { get; init; }

    /// <summary>The service operator's Unavailable lock: why the
    /// installer disabled the firm's access (below gives the detail). Null when
    /// the group is available.</summary>
    public string? Unavailable { get; init; }

    /// <summary>The service operator's free-text detail for the Unavailable lock.</summary>
    public string? UnavailableDetail { get; init; }

    /// <summary>Timed service-operator access: until when the account
    /// owner allows the installer to open the firm; a past moment means access
    /// has expired.</summary>
    public DateTimeOffset? ServiceAccessUntil { get; init; }

    /// <summary>Who granted the timed service access.</summary>
    public string? ServiceAccessBy { get; init; }
}
