using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using PrileNix.Domain;

namespace PrileNix.Infrastructure.Installation;

/// <summary>
/// Binding of <see cref="TenancyOptions"/>: the mode, the root domain of the cloud and the public address parts.
/// </summary>
public sealed class TenancyOptions
{
    public const string Section = "Tenancy";

    public TenancyMode Mode { get; set; }

    /// <summary>The root domain for the company addresses – required in the cloud.</summary>
    public string? Domain { get; set; }

    public string PublicScheme { get; set; } = "https";

    /// <summary>When it is filled, the addresses carry it unless it is the standard port of the scheme.</summary>
    public int? PublicPort { get; set; }
}

/// <summary>Pinning of the host to a company in the cloud.</summary>
public sealed record TenantSite(bool Cloud, string? Address);

/// <summary>
/// Binding the host name to a company: resolves the company address from the host name,
/// validates company addresses and builds the company URL.
/// </summary>
public sealed partial class Tenancy
{
    /// <summary>Company addresses that no tenant can take – our service names in DNS.</summary>
    public static readonly IReadOnlySet<string> Reserved = new HashSet<string>(StringComparer.Ordinal)
    {
        "www", "api", "app", "admin", "operator", "panel",
        "mail", "smtp", "imap", "pop", "ftp", "portal",
        "b2b", "static", "cdn", "help", "pomoc", "status", "docs",
        "login", "auth",
        "public", "test", "demo", "support", "serwis",
    };

    private readonly TenancyOptions _options;

    public Tenancy(TenancyOptions options)
    {
        _options = options;
        // Example: " Example.COM. " becomes "example.com", so host names compare without trimming
        // or case handling.
        Domain = (options.Domain ?? "").Trim().Trim('.').ToLowerInvariant();

        if (options.Mode == TenancyMode.Cloud && Domain.Length == 0)
        {
            throw new InvalidOperationException("Tenancy:Domain is required in the cloud mode (Tenancy:Mode = Cloud).");
        }
    }

    public static Tenancy FromConfiguration(IConfiguration configuration) =>
        new(configuration.GetSection(TenancyOptions.Section).Get<TenancyOptions>() ?? new TenancyOptions());

    public bool IsCloud => _options.Mode == TenancyMode.Cloud;

    public string? Domain { get; }

    /// <summary>The tenant on the host name of the request – the address is null when it is not a company address.</summary>
    public TenantSite Resolve(HostString host)
    {
        if (!IsCloud)
        {
            return new TenantSite(Cloud: false, null);
        }

        var name = host.Host.Trim().TrimEnd('.').ToLowerInvariant();
        var suffix = "." + Domain;

        if (!name.EndsWith(suffix, StringComparison.Ordinal))
        {
            // For example the bare IP – is not a company address; the front without tenant
            return new TenantSite(Cloud: true, null);
        }

        var address = name[..^suffix.Length];
        return new TenantSite(Cloud: true, address.Contains('.', StringComparison.Ordinal) || address == "www" ? null : address);
    }

    /// <summary>The normalized company address – empty is an error at once in the cloud.</summary>
    public string Normalize(string? address)
    {
        var value = (address ?? "").Trim().ToLowerInvariant();

        // Outside the cloud an empty address yields null instead of an error.
        if (value.Length == 0)
        {
            if (IsCloud)
            {
                throw new DomainException("company_address_required");
            }

            // The local host has no company address
            return null!;
        }

        // Only a single lowercase DNS label of 1 to 63 characters passes, with no leading or
        // trailing hyphen.
        if (!AddressPattern().IsMatch(value))
        {
            throw new DomainException("company_address_invalid");
        }

        // The value is already lowercase, so the ordinal lookup matches every case variant.
        if (Reserved.Contains(value))
        {
            throw new DomainException("company_address_reserved", value);
        }

        return value;
    }

    /// <summary>The full URL of the company – the standard port of the scheme is left out.</summary>
    public string CompanyUrl(string address, HttpRequest? request = null)
    {
        // A request wins over the configured values; without an explicit port in its Host header,
        // no port is shown.
        var scheme = request?.Scheme ?? _options.PublicScheme;
        var port = request is not null ? request.Host.Port : _options.PublicPort;
        var host = $"{address}.{Domain}";

        return port is null || (scheme == "https" && port == 443) || (scheme == "http" && port == 80)
            ? $"{scheme}://{host}"
            : $"{scheme}://{host}:{port}";
    }

    // The sixty-three characters of a DNS tag: [a-z0-9]([a-z0-9-]{0,61}[a-z0-9])?
    [GeneratedRegex("^[a-z0-9]([a-z0-9-]{0,61}[a-z0-9])?$")]
    private static partial Regex AddressPattern();
}
