using System.Globalization;
using Microsoft.Extensions.Configuration;
using PrileNix.Contracts.Api;

namespace PrileNix.Infrastructure.Installation;

/// <summary>
/// A trial copy of an update, as the updater (tfc-update) writes it into the settings:
/// <c>Trial:Version</c>, <c>Trial:CopiedAt</c>, <c>Trial:Until</c>. The version alone decides that
/// this host is a trial.
/// </summary>
public static class TrialMode
{
    public static bool IsOn(IConfiguration configuration) => !string.IsNullOrWhiteSpace(configuration["Trial:Version"]);

    /// <summary>The trial for the client's banner, or null outside a trial.</summary>
    public static TrialInfo? Read(IConfiguration configuration) => IsOn(configuration)
        ? new TrialInfo(configuration["Trial:Version"]!,
            DateTimeOffset.TryParse(configuration["Trial:CopiedAt"], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var copiedAt)
                ? copiedAt : null)
        : null;
}
