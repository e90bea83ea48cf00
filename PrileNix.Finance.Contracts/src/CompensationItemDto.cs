namespace PrileNix.Finance.Contracts;

/// <summary>Строка ведомости зачёта — один документ, попавший в зачёт.</summary>
public sealed record CompensationItemDto(
    Guid SettlementId,
    SettlementKind Kind,
    string Number,
    string Description,
    DateOnly IssueDate,
    DateOnly DueDate,
    decimal Amount,
    decimal Offset,
    decimal RemainingAfter);
