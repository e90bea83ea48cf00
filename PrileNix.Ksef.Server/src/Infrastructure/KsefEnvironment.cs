/*
 * Works out which environment (test, demo or production) the server targets, together with its
 * URLs and test switches. It combines the configured KsefOptions with plugin settings stored under
 * "ksef". A test database always selects test. URL and pause overrides from the options apply only
 * when the resolved name equals the configured environment; otherwise the per-environment defaults
 * below are used. The first result is cached in the instance.
 */
using PrileNix.Contracts.Server;
using PrileNix.Ksef.Contracts;
using PrileNix.Ksef.Server.Application;
using Microsoft.Extensions.Options;

namespace PrileNix.Ksef.Server.Infrastructure;

/// <summary>
/// LighthouseOverride holds an availability forced from settings, and GetAsync fills it only
/// outside production.
/// </summary>
public sealed record KsefEndpoint(
    string Name,
    string ApiUrl,
    string QrUrl,
    bool PauseOnLighthouse,
    bool Anonymized = false,
    string? TestNip = null,
    string LighthouseUrl = "https://api-latarnia-test.ksef.mf.gov.pl/",
    KsefAvailability? LighthouseOverride = null);

public sealed class KsefEnvironment(IPluginSettings settings, ICurrentDatabase database, IOptions<KsefOptions> options)
{
    public const string Test = "test";
    public const string Demo = "demo";
    public const string Production = "production";

    public static readonly IReadOnlyList<string> All = [Test, Demo, Production];

    private KsefEndpoint? _endpoint;

    public async Task<KsefEndpoint> GetAsync(CancellationToken cancellationToken)
    {
        // Once resolved, the endpoint is reused for this instance's lifetime, so later settings
        // changes are not seen here.
        if (_endpoint is not null)
        {
            return _endpoint;
        }

        KsefOptions config = options.Value;
        var configured = Normalize(config.Environment);

        var values = await settings.GetAsync("ksef", cancellationToken);
        var name = database.IsTest ? Test : Normalize(values.Text("environment") ?? configured);
        // Both sides are normalized, so configured "prod" and stored " Production " compare equal
        // and the file values still apply.
        var fromFile = name == configured;

        var apiUrl = fromFile && !string.IsNullOrEmpty(config.ApiUrl) ? config.ApiUrl! : ApiUrl(name);
        var qrUrl = fromFile && !string.IsNullOrEmpty(config.QrUrl) ? config.QrUrl! : QrUrl(name);
        // Unless the options set it for the configured environment, pausing on the lighthouse is
        // on only for production.
        var pause = fromFile && config.PauseOnLighthouse.HasValue
            ? config.PauseOnLighthouse.Value
            : name == Production;

        // Anonymizing never applies to production. Elsewhere a test database forces it, otherwise
        // the test_anonymize flag decides, defaulting to true.
        bool anonymized = name != Production && (database.IsTest || values.Flag("test_anonymize", true));
        var testNip = values.Text("test_nip") is { Length: > 0 } nip ? FaXmlBuilder.Digits(nip) : null;
        var lighthouseUrl = fromFile && !string.IsNullOrEmpty(config.LighthouseUrl) ? config.LighthouseUrl! : LighthouseUrl(name);
        // Parse failure, Unknown or the production environment all give null, meaning no forced
        // availability.
        KsefAvailability? lighthouse = name != Production
                        && Enum.TryParse(values.Text("test_lighthouse"), out KsefAvailability forced)
                        && forced != KsefAvailability.Unknown
            ? forced
            : null;
        return _endpoint = new KsefEndpoint(name, apiUrl, qrUrl, pause, anonymized, testNip, lighthouseUrl, lighthouse);
    }

    /// <summary>
    /// Matching trims and lowercases first, so " PROD " gives production; null or any unrecognized
    /// value maps to test.
    /// </summary>
    public static string Normalize(string? environment) => environment?.Trim().ToLowerInvariant() switch
    {
        Production or "prod" => Production,
        Demo => Demo,
        _ => Test,
    };

    public static string ApiUrl(string environment) => Normalize(environment) switch
    {
        Production => "https://api.ksef.mf.gov.pl",
        Demo => "https://api-demo.ksef.mf.gov.pl",
        _ => "https://api-test.ksef.mf.gov.pl",
    };

    public static string LighthouseUrl(string environment) =>
        Normalize(environment) == Production ? "https://api-latarnia.ksef.mf.gov.pl/" : "https://api-latarnia-test.ksef.mf.gov.pl/";

    public static string QrUrl(string environment) => Normalize(environment) switch
    {
        Production => "https://qr.ksef.mf.gov.pl",
        Demo => "https://qr-demo.ksef.mf.gov.pl",
        _ => "https://qr-test.ksef.mf.gov.pl",
    };
}
