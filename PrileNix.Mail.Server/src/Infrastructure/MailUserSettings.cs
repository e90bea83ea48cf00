namespace PrileNix.Mail.Server.Infrastructure;

/// <summary>
/// Preferencje poczty per użytkownik (podpis domyślny dla nowych wiadomości).
/// </summary>
public sealed class MailUserSettings
{
    /// <summary>
    /// UserId is the primary key, so each user has at most one settings row.
    /// </summary>
    public Guid UserId { get; set; }
    public string? Signature { get; set; }
}
