using System.Text.Json.Serialization;

namespace PrileNix.Contracts.Licensing;

/// <summary>
/// License payload. Wire-shared format: server (DesktopLicenses.CrmApi) signs,
/// installation in customer's network reads and verifies.
/// Anything added here must be optional (default value, nullable) so we can
/// extend without breaking version 1 deployments.
/// </summary>
public sealed record LicenseData
{
    /// <summary>
    /// Raise only when the payload format changes incompatibly. Readers built for version 1 see any
    /// new number through Version.
    /// </summary>
    public const int CurrentVersion = 1;

    /// <summary>
    /// A payload without a Version property still reads as CurrentVersion, because the initializer
    /// runs before System.Text.Json sets any properties.
    /// </summary>
    public int Version { get; init; } = CurrentVersion;
    /// <summary>Unique ID of this license (lookup key for revocation list).</summary>
    public Guid Id { get; init; }
    /// <summary>Installation this license applies to ("" / Guid.Empty = any).</summary>
    public Guid InstallationId { get; init; }
    /// <summary>
    /// Defaults to an empty string, so a payload that leaves out CustomerName reads as "" rather
    /// than null.
    /// </summary>
    public string CustomerName { get; init; } = "";
    public string? CustomerTaxId { get; init; }
    public LicenseModel Model { get; init; }
    public LicenseKind Kind { get; init; }
    /// <summary>Plugin IDs (matched against PluginManifest.Id). Empty = defaults.</summary>
    public IReadOnlyList<string> Plugins { get; init; } = Array.Empty<string>();
    /// <summary>Null = unlimited.</summary>
    public int? MaxUsers { get; init; }
    /// <summary>Null = unlimited (paid model). Free is capped at 1.</summary>
    public int? MaxDatabases { get; init; }
    public DateTimeOffset IssuedAt { get; init; }
    /// <summary>Null = LifetimePerpetual (no expiration).</summary>
    public DateOnly? ExpiresOn { get; init; }
    /// <summary>Days after expiration during which the product still starts (read-only).</summary>
    public int GraceDays { get; init; } = 14;
    /// <summary>Distribution channel: "marketplace-hostinger" or null/"" = direct.</summary>
    public string? Channel { get; init; }
    /// <summary>Customer key for online license validation (e.g. Hostinger order key).</summary>
    public string? CustomerKey { get; init; }
    /// <summary>Internal license — hidden from UI.</summary>
    public bool Internal { get; init; }
}
