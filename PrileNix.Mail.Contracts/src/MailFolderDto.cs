namespace PrileNix.Mail.Contracts;

/// <summary>Папка почтового ящика с непрочитанными.</summary>
public sealed record MailFolderDto(
    Guid Id,
    Guid AccountId,
    string Name,
    string Path,
    MailFolderKind Kind,
    int Total,
    int Unread);
