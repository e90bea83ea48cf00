namespace PrileNix.Mail.Contracts;

/// <summary>Mail account/folder/message kinds and the send+link request contracts.</summary>
public enum MailAccountKind { Company, Personal }
/// <summary>
/// Other is listed first, so it is the default (zero) value. Adding a member anywhere but the end
/// shifts the numeric values of the members after it.
/// </summary>
public enum MailFolderKind { Other, Inbox, Sent, Drafts, Trash, Junk, Archive }
public enum MailBulkAction
{
    MarkSeen, MarkUnseen, Flag, Unflag, Assign, Unassign, Move, Delete,
    AddCategory, RemoveCategory, ClearCategories,
}

/// <summary>Automation trigger and entity kind keys raised by the mail module.</summary>
public static class MailAutomation
{
    /// <summary>
    /// The string values are the keys. Changing a value changes the key, while renaming the
    /// constant does not.
    /// </summary>
    public const string Received = "mail.received";
    public const string Moved = "mail.moved";
    public const string Colored = "mail.colored";
    public const string MessageKind = "mail.message";
}

/// <summary>Job, tab and settings keys used by the mail module.</summary>
public static class MailKeys
{
    public const string SyncJob = "mail.sync";
    public const string CustomerTab = "mail";
    public const string NotifyEmailSettings = "notify-email";
}

/// <summary>Caps on signature length, bulk actions, uploads and categories.</summary>
public static class MailLimits
{
    public const int MaxSignature = 4000;
    public const int MaxBulk = 500;
    /// <summary>Hard cap on attachment size.</summary>
    public const int MaxUploadBytes = 25 * 1024 * 1024;
    public const int MaxCategories = 20;
    public const int MaxCategoryName = 50;
}

/// <summary>
/// Auto comes first, so an unset value means Auto.
/// </summary>
public enum MailSecurity { Auto, None, SslOnConnect, StartTls }

/// <summary>A document attachment by deep link; the HOST generates the PDF and attaches it (mail stays document-agnostic).</summary>
public sealed record MailPrintAttachment(string PrintDefinition, Guid RecordId, string FileName);

/// <summary>A body attachment uploaded from the browser (Outlook "Add Attachment").</summary>
public sealed record MailUploadedFile(string StoredName, string FileName, string ContentType, long Size);

/// <summary>Upload a compose attachment for the authenticated Mail user.</summary>
public sealed class UploadMailFileRequest
{
    public string FileName { get; set; } = "";
    public string? ContentType { get; set; }
    /// <summary>
    /// File content as base64 text. Four characters carry three bytes, so a file at the 25 MiB
    /// upload cap (26,214,400 bytes) needs 34,952,536 characters.
    /// </summary>
    public string ContentBase64 { get; set; } = "";
}

/// <summary>Send a message: To plus a From account, optional reply headers, and attachments — stored
/// files (<see cref="Files"/>), prints (<see cref="Prints"/> — FileName null → print definition label; customer-record prints are
/// force-matched to the recipient), and existing mail attachments to forward (<see cref="ForwardAttachmentIds"/>). Optionally links the
/// message to documents (<see cref="Links"/>) — a mail is personal until linked.</summary>
public sealed class SendMailRequest
{
    /// <summary>
    /// Unlike the draft's nullable AccountId, this one cannot be null. An unset value arrives as
    /// Guid.Empty rather than meaning "default account".
    /// </summary>
    public Guid AccountId { get; set; }
    public string To { get; set; } = "";
    public string? Cc { get; set; }
    public string? Bcc { get; set; }
    public string Subject { get; set; } = "";
    public string Body { get; set; } = "";
    public Guid? ReplyToMessageId { get; set; }
    /// <summary>
    /// These lists start empty rather than null, so a request that omits attachments or links still
    /// has a list here.
    /// </summary>
    public List<Guid> ForwardAttachmentIds { get; set; } = [];
    public List<MailUploadedFile> Files { get; set; } = [];
    public List<MailPrintAttachment> Prints { get; set; } = [];
    /// <summary>The draft being sent — deleted on successful send so a sent message doesn't linger as a draft.</summary>
    public Guid? DraftId { get; set; }
    public List<MailLinkRequest> Links { get; set; } = [];
}

/// <summary>A server-side compose draft — auto-saved while typing so the browser can close mid-compose and the work restores on the
/// next Compose (Outlook autosave). Links carry display labels for the compose link-chips. AccountId null = "use default account".</summary>
public sealed record MailDraftDto(
    Guid Id, Guid? AccountId, string To, string? Cc, string Subject, string Body,
    Guid? ReplyToMessageId, IReadOnlyList<MailPrintAttachment> Prints, IReadOnlyList<MailLinkRequest> Links, DateTimeOffset UpdatedAt);

/// <summary>Compose pre-fill for finance / record:@entity.id — To + Outlook-style Subject/Body (merge fields already substituted) + the document's PDF
/// always attached + any linked files. A print whose <see cref="MailPrintAttachment.RecordId"/> comes back empty named the
/// link's primary entity (e.g. "purchaseInvoice") rather than a record id — that's the optional attach boundary (Outlook's "(optional)")
/// that <see cref="MailEntryLink.TemplateConfig"/> configured and the chooser collects before composing.</summary>
public sealed record MailComposeTemplate(
    string To, string Subject, string Body,
    IReadOnlyList<MailPrintAttachment> Prints, IReadOnlyList<MailLinkRequest> Links);

/// <summary>Save the signature (null/empty clears it).</summary>
public sealed class SaveMailSignatureRequest
{
    /// <summary>
    /// Any non-empty value counts against MailLimits.MaxSignature (4000 characters).
    /// </summary>
    public string? Signature { get; set; }
}
