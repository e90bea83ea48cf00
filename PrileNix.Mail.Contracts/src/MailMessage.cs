/*
 * Data contracts for the mail module. They cover a full message record, a paged listing of
 * summaries with its filter query, partial flag updates, links to other items, bulk actions over
 * many messages, and colour-coded categories. They hold no logic of their own.
 */
namespace PrileNix.Mail.Contracts;

public sealed record MailMessageDto(
    Guid Id, Guid AccountId, Guid FolderId, string AccountEmail, string Subject, string FromName,
    string FromAddress, string To, string Cc, DateTimeOffset Date, string MessageId,
    string TextBody, string Html, bool HasBlockedImages, bool Seen, bool Flagged, bool Outgoing,
    Guid? AssignedUserId, IReadOnlyList<MailAttachmentDto> Attachments,
    IReadOnlyList<MailLinkDto> Links)
{
    /// <summary>
    /// Defaults to an empty list, so a message built without categories carries none rather than
    /// null.
    /// </summary>
    public IReadOnlyList<Guid> CategoryIds { get; init; } = [];
}

public sealed record MailPage(IReadOnlyList<MailMessageSummaryDto> Items, int Total);

public sealed class MailMessageQuery
{
    public Guid? AccountId { get; set; }
    public Guid? FolderId { get; set; }
    public string? Search { get; set; }
    public bool UnreadOnly { get; set; }
    public bool FlaggedOnly { get; set; }
    public Guid? CategoryId { get; set; }
    public int Skip { get; set; }
    /// <summary>
    /// Page size falls back to 50 when a caller sets only Skip; neither value is range-checked
    /// here.
    /// </summary>
    public int Take { get; set; } = 50;
}

/// <summary>
/// Częściowa korekta stanu: tylko przekazane pola są zmieniane.
/// </summary>
public sealed class UpdateMailFlagsRequest
{
    public bool? Seen { get; set; }
    public bool? Flagged { get; set; }
    public Guid? AssignedUserId { get; set; }
    /// <summary>
    /// Since a null AssignedUserId means "not passed", clearing the assignment needs this separate
    /// switch.
    /// </summary>
    public bool Unassign { get; set; }
}

public sealed class MailLinkRequest
{
    public string Kind { get; set; } = "";
    public Guid TargetId { get; set; }
}

/// <summary>Masowa operacja na wiadomościach.</summary>
public sealed class MailBulkRequest
{
    public MailBulkAction Action { get; set; }
    public Guid? AssignedUserId { get; set; }
    public Guid? TargetFolderId { get; set; }
    public Guid? CategoryId { get; set; }
    /// <summary>
    /// Starts empty, never null.
    /// </summary>
    public List<Guid> Ids { get; set; } = new();
}

public sealed record MailCategoryDto(Guid Id, string Name, string Color, int Order, bool IsActive, int Messages);

public sealed class SaveMailCategoryRequest
{
    public string Name { get; set; } = "";
    /// <summary>
    /// Default colour is a hex RGB string.
    /// </summary>
    public string Color { get; set; } = "#3b82f6";
    public int Order { get; set; }
    public bool IsActive { get; set; } = true;
}

public sealed record MailBulkResult(int Changed);
