namespace PrileNix.Mail.Server.Infrastructure;

/// <summary>
/// Wiadomość e-mail w lokalnym cache.
/// </summary>
public sealed class MailMessage
{
    public Guid Id { get; set; } = Guid.CreateVersion7();
    public Guid AccountId { get; set; }
    /// <summary>Fizyczny folder, w którym wiadomość leży na serwerze.</summary>
    public Guid FolderId { get; set; }
    /// <summary>UID na serwerze; null = wiadomość czeka w outboxie (jeszcze nie wysłana).</summary>
    public long? Uid { get; set; }
    /// <summary>Nagłówek Message-ID (kanoniczna postać &lt;…&gt;).</summary>
    public string? MessageId { get; set; }
    public string? InReplyTo { get; set; }
    /// <summary>Klucz wątku — Message-ID pierwszej wiadomości w łańcuchu.</summary>
    public string? ThreadKey { get; set; }
    public string Subject { get; set; } = "";
    public string FromAddress { get; set; } = "";
    public string? FromName { get; set; }
    /// <summary>Adresaci jako JSON: [{"name","address"}].</summary>
    public string To { get; set; } = "";
    public string? Cc { get; set; }
    public DateTimeOffset Date { get; set; }
    public string Snippet { get; set; } = "";
    public string SearchText { get; set; } = "";
    public string? TextBody { get; set; }
    public string? HtmlBody { get; set; }
    public bool Seen { get; set; }
    public bool Flagged { get; set; }
    /// <summary>Zmiana oznaczeń czeka na przesłanie na serwer.</summary>
    public bool FlagsChanged { get; set; }
    public bool Outgoing { get; set; }

    /// <summary>Wiadomość zniknęła ze skrzynki na serwerze; rekord zostaje do sprzątania lokalnego.</summary>
    public bool DeletedOnServer { get; set; }

    /// <summary>Docelowy folder przeniesienia, dopóki nie zostanie potwierdzone.</summary>
    public Guid? TargetFolderId { get; set; }

    /// <summary>Kasowanie czeka na potwierdzenie przez serwer.</summary>
    public bool PendingDelete { get; set; }
    /// <summary>
    /// While a move is unconfirmed, the message already appears in its target folder. Not mapped to
    /// a column, so it cannot be used in queries translated to SQL.
    /// </summary>
    public Guid ShownFolderId => TargetFolderId ?? FolderId;
    public bool HasAttachments { get; set; }
    /// <summary>Opiekun wiadomości na wspólnym koncie; null = bez właściciela.</summary>
    public Guid? AssignedUserId { get; set; }
    /// <summary>Wiadomość czeka na odpowiedź opiekuna; przypisanie ją zwalnia.</summary>
    public bool WaitingForReply { get; set; }
    public DateTimeOffset StoredAt { get; set; }

    public List<MailAttachment> Attachments { get; set; } = [];
    public List<MailLink> Links { get; set; } = [];
}
