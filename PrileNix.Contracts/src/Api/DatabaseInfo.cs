namespace PrileNix.Contracts.Api;

/// <summary>A selectable company database, for the login picker.</summary>
public sealed record DatabaseInfo(string Key, string Name, bool IsTest)
{
    /// <summary>
    /// Request header carrying the picked database, alongside the Cookie below.
    /// </summary>
    public const string Header = "X-PrileNix-Database";

    /// <summary>Cookie carrying the picked database.</summary>
    public const string Cookie = "PrileNix.Database";
}
