namespace PrileNix.Mail.Server.Infrastructure;

/// <summary>
/// Szkic wiadomości w trakcie pisania. Wydruki i powiązania trzymane jako JSON.
/// </summary>
public sealed class MailDraft
{
    public Guid Id { get; set; } = Guid.CreateVersion7();
    public Guid UserId { get; set; }
    public string To { get; set; } = "";
    public string? Cc { get; set; }
    public string? Subject { get; set; }
    public string Body { get; set; } = "";
    /// <summary>JSON: dokumenty do załączenia.</summary>
    public string Prints { get; set; } = "[]";
    /// <summary>JSON: [{kind,refId,title}] — powiązania CRM.</summary>
    public string Links { get; set; } = "[]";
    public Guid? ReplyToMessageId { get; set; }
    /// <summary>Konto nadawcze.</summary>
    public Guid? AccountId { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
}
