namespace PrileNix.Finance.Contracts;

/// <summary>
/// Read model of the Financial Operation — a cash movement plus its pool allocations.
/// </summary>
public sealed record OperationDto(
    Guid Id,
    Guid RegisterId,
    string RegisterCode,
    RegisterType RegisterType,
    Guid ReportId,
    string Number,
    DateOnly Date,
    CashDirection Direction,
    decimal Amount,
    decimal AllocatedAmount,
    Guid? CustomerId,
    string? CustomerName,
    string Description,
    bool Editable,
    IReadOnlyList<OperationAllocationDto> Allocations)
{
    /// <summary>The amount still to be distributed over settlements.</summary>
    public decimal Unallocated => Amount - AllocatedAmount;

    /// <summary>Счет-контрагент операции по справочнику расчетных счетов (null, если не задан).</summary>
    public string? CounterpartyAccount { get; init; }

    /// <summary>Счет внесен ли в белый список ЦБ; null — признак не определен/не проверялся.</summary>
    public bool? AccountOnWhiteList { get; init; }

    /// <summary>Идентификатор запроса проверки счета в Белом списке; null, если не проверялся.</summary>
    public string? AccountCheckRequestId { get; init; }

    /// <summary>Дата и время проверки счета в Белом списке; null, если не проверялся.</summary>
    public DateTimeOffset? AccountCheckedAt { get; init; }

    /// <summary>Сумма оплаты приходного кассового ордера, проведенного по заказу прайс-листа (для информации о «мертвом» РКО); null, если не заказ или ПКО не создан.</summary>
    public decimal? OrderPaymentSettled { get; init; }
}
