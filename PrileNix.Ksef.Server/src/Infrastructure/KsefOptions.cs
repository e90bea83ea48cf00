namespace PrileNix.Ksef.Server.Infrastructure;

/// <summary>
/// Host-provided KSeF environment settings, bound from the
/// <see cref="Section"/> configuration section. NIP, URL itp.
/// pochodzą z deploymentu — nie mają prawa siedzieć hardcoded
/// w sharedzie.
/// </summary>
public sealed class KsefOptions
{
    /// <summary>
    /// Configuration section these options bind from. Renaming it moves every setting to a
    /// different key, so existing deployment configuration would stop binding and leave the
    /// defaults: the "test" environment and null addresses.
    /// </summary>
    public const string Section = "Ksef";

    /// <summary>
    /// Polish KSeF environment identifier. Default is <c>"test"</c> for host safety.
    /// </summary>
    public string Environment { get; set; } = "test";

    /// <summary>NIP podatnika.</summary>
    public string? Nip       { get; set; }

    /// <summary>
    /// KSeF API base URL.
    /// </summary>
    public string? ApiUrl    { get; set; }

    /// <summary>
    /// KSeF QR portal URL.
    /// </summary>
    public string? QrUrl     { get; set; }

    /// <summary>
    /// URL probed for KSeF availability (see <see cref="KsefLighthouse"/>).
    /// </summary>
    public string? LighthouseUrl { get; set; }

    /// <summary>
    /// Whether to pause on the availability probe's result; unset when not configured.
    /// </summary>
    public bool? PauseOnLighthouse { get; set; }
}
