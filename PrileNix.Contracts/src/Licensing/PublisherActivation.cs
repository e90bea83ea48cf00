namespace PrileNix.Contracts.Licensing;

public sealed record PublisherActivationRequest(
    string ActivationKey,
    Guid InstallationId,
    string Version);

public sealed record PublisherActivationResponse(
    string Token,
    string License);

/// <summary>
/// Carries only the licence, unlike the activation response, which also returns a token.
/// </summary>
public sealed record PublisherLicenseResponse(string License);

/// <summary>Online licencijos (nuotolinio vykdytojo) statusas.</summary>
public sealed record OnlineLicenseStatusDto(
    string? Server,
    bool Connected,
    DateTimeOffset? ConnectedAt,
    DateTimeOffset? LastCheckAt,
    DateTimeOffset? LastSuccessAt,
    string? LastError,
    int? OfflineDays)
{
    /// <summary>True, kai prijungta ir 7 ar daugiau dienų be sėkmingo patikrinimo ARBA tokenas atšauktas
    /// valdytojo.</summary>
    public bool Warn => Connected && (
        (OfflineDays.HasValue && OfflineDays.Value >= 7) ||
        LastError == "publisher_token_revoked");

    /// <summary>Ar įgalintas būsenos siuntimas valdytojui.</summary>
    public bool Heartbeat { get; init; }

    /// <summary>Paskutinis bandymas siųsti būsenos ataskaitą valdytojui.</summary>
    public DateTimeOffset? HeartbeatSentAt { get; init; }

    /// <summary>Paskutinė būsenos ataskaitos klaida.</summary>
    public string? HeartbeatError { get; init; }
}

public sealed class ActivateOnlineLicenseRequest
{
    public string? Server { get; set; }
    /// <summary>
    /// Starts as an empty string, so a body that omits the key leaves it empty rather than null.
    /// </summary>
    public string ActivationKey { get; set; } = "";
}

public sealed class SetHeartbeatRequest
{
    /// <summary>
    /// Defaults to false when the body omits it.
    /// </summary>
    public bool Enabled { get; set; }
}
