/*
 * Maps the one row of the system database that holds the state of this installation: its identity,
 * licence, maintenance window, tool path, publisher and heartbeat status, mail settings and splash
 * animation.
 */
namespace PrileNix.Infrastructure.Installation;

/// <summary>The single row of the system database describing this installation.</summary>
public sealed class InstallationRecord
{
    /// <summary>
    /// Readers and writers select the row by this id, and a new record gets it by default.
    /// </summary>
    public const int SingleId = 1;

    public int Id { get; set; } = SingleId;

    public Guid InstallationId { get; set; }

    public DateTimeOffset CreatedAt { get; set; }

    public string? LicenseContent { get; set; }

    public DateTimeOffset? LicenseInstalledAt { get; set; }

    public string? LicenseInstalledBy { get; set; }

    /// <summary>
    /// MaintenanceService reports a window only when both MaintenanceFrom and MaintenanceUntil are
    /// set.
    /// </summary>
    public DateTimeOffset? MaintenanceFrom { get; set; }

    public DateTimeOffset? MaintenanceUntil { get; set; }

    public string? MaintenanceNote { get; set; }

    public string? MaintenanceBy { get; set; }

    public string? PgToolsPath { get; set; }

    public string? TokenKey { get; set; }

    public string? PublisherServer { get; set; }

    public string? PublisherToken { get; set; }

    public DateTimeOffset? PublisherConnectedAt { get; set; }

    public DateTimeOffset? PublisherCheckedAt { get; set; }

    public DateTimeOffset? PublisherSucceededAt { get; set; }

    public string? PublisherError { get; set; }

    public bool HeartbeatEnabled { get; set; }

    public DateTimeOffset? HeartbeatSentAt { get; set; }

    public string? HeartbeatError { get; set; }

    public string? MailHost { get; set; }

    /// <summary>
    /// Matches the in-memory defaults of InstallationMail: port 587 with StartTls on.
    /// </summary>
    public int MailPort { get; set; } = 587;

    public bool MailStartTls { get; set; } = true;

    public string? MailFrom { get; set; }

    public string? MailFromName { get; set; }

    /// <summary>
    /// InstallationMail writes both values as data protection output, not as clear text.
    /// </summary>
    public string? MailUserName { get; set; }

    public string? MailPassword { get; set; }

    public string? SplashAnimation { get; set; }
}
