namespace PrileNix.Finance.Contracts;

/// <summary>
/// Публикуется когда оформлен приходник или расходник по кассе.
/// </summary>
public sealed record CashOperationRecordedEvent(
    Guid OperationId,
    string Number,
    Guid RegisterId,
    Guid? PointOfSaleId,
    bool Income,
    decimal Amount,
    Guid? SourceDocumentId
) : PrileNix.Contracts.Events.DomainEvent;
