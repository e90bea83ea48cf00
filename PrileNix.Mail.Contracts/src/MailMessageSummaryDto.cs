namespace PrileNix.Mail.Contracts;

/// <summary>Письмо в списке (без тела).</summary>
public sealed record MailMessageSummaryDto(
    Guid Id,
    Guid AccountId,
    Guid FolderId,
    string Subject,
    string FromName,
    string FromAddress,
    string To,
    DateTimeOffset Date,
    string Snippet,
    bool Seen,
    bool Flagged,
    bool HasAttachments,
    bool Outgoing,
    Guid? AssignedUserId,
    string? AssignedUserName,
    IReadOnlyList<MailLinkDto> Links)
{
    /// <summary>Id категорий, назначенных письму.</summary>
    public IReadOnlyList<Guid> CategoryIds { get; init; } = Array.Empty<Guid>();
}
