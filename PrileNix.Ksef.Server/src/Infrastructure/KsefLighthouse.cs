using PrileNix.Ksef.Contracts;

namespace PrileNix.Ksef.Server.Infrastructure;

/// <summary>
/// Distilled view of one probe against <see cref="KsefOptions.LighthouseUrl"/>:
/// <see cref="Availability"/>, plus the KSeF <c>Status.Message</c> codes from
/// the response body.
/// </summary>
public sealed record KsefLighthouse(
    KsefAvailability          Availability,
    IReadOnlyList<KsefStatusMessageDto> Messages);
