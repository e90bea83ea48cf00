using System.Collections.Generic;

namespace PrileNix.Contracts.Updates;

/// <summary>Start a trial on a staging port against copies of the named databases.</summary>
public sealed class StartUpdateTrialRequest
{
    public string PackageHash { get; set; } = "";
    public List<string> Databases { get; set; } = new();
    public int? Port { get; set; }
    /// <summary>
    /// A body that omits Days gets 30, because the property initializer runs before deserialization
    /// assigns members.
    /// </summary>
    public int Days { get; set; } = 30;
}

/// <summary>Apply the validated code to the production site.</summary>
public sealed class UpdateProductionRequest
{
    public string PackageHash { get; set; } = "";
}
