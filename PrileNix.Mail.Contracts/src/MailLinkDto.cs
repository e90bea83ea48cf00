namespace PrileNix.Mail.Contracts;

/// <summary>Связанный с письмом объект (сделка / задача / клиент / лид).</summary>
public sealed record MailLinkDto(
    string Kind,
    Guid TargetId,
    string Title,
    bool Manual);
