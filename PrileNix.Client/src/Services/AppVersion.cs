namespace PrileNix.Client.Services;

using PrileNix.Contracts.Api;

/// <summary>
/// Trial is optional and set only through an initializer.
/// </summary>
public sealed record AppVersion(string Value)
{
    /// <summary>Trial status for the running build.</summary>
    public TrialInfo? Trial { get; init; }
}
