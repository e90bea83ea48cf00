namespace PrileNix.Finance.Contracts;

/// <summary>
/// Публикуется когда payment из отчёта по продажам принят в Finance.
/// </summary>
public sealed record OrderPaymentReceivedEvent(
    Guid PaymentId,
    Guid OrderId,
    string OrderNumber,
    string CustomerTaxId,
    decimal Amount,
    DateOnly Date,
    string PaymentMethod,
    Guid? PointOfSaleId,
    Guid? OrderPointOfSaleId,
    Guid OperationId
) : PrileNix.Contracts.Events.DomainEvent;
