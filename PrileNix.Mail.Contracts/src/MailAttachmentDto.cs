namespace PrileNix.Mail.Contracts;

/// <summary>Вложение письма (метаданные).</summary>
public sealed record MailAttachmentDto(Guid Id, string FileName, string ContentType, long Size);
