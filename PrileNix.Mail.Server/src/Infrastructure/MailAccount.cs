using PrileNix.Mail.Contracts;

namespace PrileNix.Mail.Server.Infrastructure;

/// <summary>
/// Skonfigurowane konto pocztowe domeny (IMAP/SMTP).
/// </summary>
public sealed class MailAccount
{
    /// <summary>
    /// Version 7 GUIDs are time-ordered, so new account ids sort roughly by creation time.
    /// </summary>
    public Guid Id { get; set; } = Guid.CreateVersion7();
    /// <summary>SHARED = wspólne konto domeny, PERSONAL = prywatna poczta użytkownika.</summary>
    public MailAccountKind Kind { get; set; }
    /// <summary>Właściciel konta prywatnego; null dla kont wspólnych.</summary>
    public Guid? OwnerUserId { get; set; }
    public string Name { get; set; } = "";
    public string Email { get; set; } = "";
    public string? DisplayName { get; set; }
    public string? ImapHost { get; set; }
    /// <summary>
    /// 993 is the standard port for IMAP over implicit TLS.
    /// </summary>
    public int ImapPort { get; set; } = 993;
    public MailSecurity ImapSecurity { get; set; }
    public string? SmtpHost { get; set; }
    /// <summary>
    /// 587 is the standard SMTP submission port.
    /// </summary>
    public int SmtpPort { get; set; } = 587;
    public MailSecurity SmtpSecurity { get; set; }
    public string? ProtectedUserName { get; set; }
    public string? ProtectedPassword { get; set; }
    public string? Signature { get; set; }
    /// <summary>Konto używane jako źródło nadawcy powiadomień systemowych; najwyżej jedno.</summary>
    public bool ForNotifications { get; set; }
    public bool IsActive { get; set; } = true;
    public DateTimeOffset? LastSyncAt { get; set; }
    public string? LastError { get; set; }
    public DateTimeOffset CreatedAt { get; set; }

    /// <summary>
    /// Access entries are deleted together with the account (cascade set in
    /// MailAccountConfiguration).
    /// </summary>
    public List<MailAccountAccess> Access { get; set; } = [];
}
