namespace PrileNix.Mail.Server.Infrastructure;

/// <summary>
/// Załącznik; bajty leżą w magazynie plików pod <see cref="StoredName"/>.
/// </summary>
public sealed class MailAttachment
{
    public Guid Id { get; set; } = Guid.CreateVersion7();
    /// <summary>
    /// Id of the owning MailMessage, not the Message-ID header. Attachments are deleted together
    /// with their message.
    /// </summary>
    public Guid MessageId { get; set; }
    public string FileName { get; set; } = "";
    public string ContentType { get; set; } = "application/octet-stream";
    public long Size { get; set; }
    /// <summary>
    /// Column is capped at 100 characters.
    /// </summary>
    public string StoredName { get; set; } = "";
    /// <summary>Content-Id z multipart/related; obecny tylko dla inline obrazów.</summary>
    public string? ContentId { get; set; }
}
