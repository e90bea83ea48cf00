/*
 * Data shapes for mail accounts: a read model with access entries and send/edit flags, a mutable
 * save request with defaults, and a connection-test result.
 */
namespace PrileNix.Mail.Contracts;

/// <summary>
/// Both ids are nullable, so one entry type can point at a user or a group.
/// </summary>
public sealed record MailAccountAccessDto(Guid? UserId, Guid? GroupId, string Name, bool CanSend);

/// <summary>
/// HasCredentials reports only whether credentials exist; the read model has no user name or
/// password field.
/// </summary>
public sealed record MailAccountDto(
    Guid Id,
    MailAccountKind Kind, string Name, string Email, string DisplayName,
    string ImapHost, int ImapPort, MailSecurity ImapSecurity,
    string SmtpHost, int SmtpPort, MailSecurity SmtpSecurity,
    bool HasCredentials, string Signature, bool IsActive, bool ForNotifications,
    DateTimeOffset? LastSyncAt, string LastError,
    IReadOnlyList<MailAccountAccessDto> Access)
{
    /// <summary>
    /// These two flags sit outside the positional list, so they are set with an object initializer.
    /// </summary>
    public bool CanSend { get; init; }
    public bool CanEdit { get; init; }
}

// Corpo de save.

public sealed class SaveMailAccountRequest
{
    public MailAccountKind Kind { get; set; } = MailAccountKind.Personal;
    public string Name { get; set; } = "";
    public string Email { get; set; } = "";
    public string DisplayName { get; set; }
    public string ImapHost { get; set; }
    /// <summary>
    /// The defaults 993 and 587 apply when a request omits the ports.
    /// </summary>
    public int ImapPort { get; set; } = 993;
    public MailSecurity ImapSecurity { get; set; }
    public string SmtpHost { get; set; }
    public int SmtpPort { get; set; } = 587;
    public MailSecurity SmtpSecurity { get; set; }
    public string UserName { get; set; }
    public string Password { get; set; }
    public string Signature { get; set; }
    public bool IsActive { get; set; } = true;
    public bool ForNotifications { get; set; }
    /// <summary>
    /// Access starts as an empty list, not null.
    /// </summary>
    public List<MailAccountAccessDto> Access { get; set; } = [];
}
/// <summary>
/// Each protocol has its own success flag and error text.
/// </summary>
public sealed record MailConnectionTest(bool Imap, string ImapError, bool Smtp, string SmtpError);
