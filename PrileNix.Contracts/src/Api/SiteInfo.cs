namespace PrileNix.Contracts.Api;

/// <summary>
/// A database's sign-on card: who you sign in against and whether the email address can be
/// remembered. Public (no credentials).
/// </summary>
public sealed record SiteInfo(
    bool Cloud,
    string Domain,
    DatabaseInfo Company,
    string? Address = null);

/// <summary>The recovery request — the email the user typed on the sign-on form.</summary>
public sealed class RemindAddressRequest
{
    /// <summary>
    /// Null when the form sends no email. Nothing here checks the format, so the address arrives
    /// exactly as typed.
    /// </summary>
    public string? Email { get; set; }
}
