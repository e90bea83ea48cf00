namespace PrileNix.Sales.Contracts;

/// <summary>
/// Record equality compares the Lines, Shipments, History and Documents lists by reference, so two
/// orders with equal contents in separate lists are not equal.
/// </summary>
public sealed record SalesOrderDto(
    Guid Id,
    string Number,
    Guid CustomerId,
    string CustomerName,
    Guid WarehouseId,
    string WarehouseCode,
    SalesOrderStatus Status,
    DateTimeOffset CreatedAt,
    string? Note,
    decimal NetTotal,
    decimal GrossTotal,
    IReadOnlyList<SalesOrderLineDto> Lines,
    IReadOnlyList<SalesShipmentDto> Shipments)
{
    public string? RecipientName { get; init; }
    public string? DeliveryAddress { get; init; }
    /// <summary>Id firmy-odbiorcy zlecenia wysyłki (Kontrahent).</summary>
    public Guid? RecipientId { get; init; }
    /// <summary>Id sklepu beztax (punktu sprzedaży), w którym odprawiono towar.</summary>
    public Guid? PointOfSaleId { get; init; }
    /// <summary>
    /// Every other status counts as open, so a new terminal status must be added here too.
    /// </summary>
    public bool IsClosed => Status is SalesOrderStatus.Closed or SalesOrderStatus.Invoiced or SalesOrderStatus.Cancelled;

    /// <summary>
    /// History and Documents default to empty lists when not set.
    /// </summary>
    public IReadOnlyList<OrderHistoryDto> History { get; init; } = [];
    public IReadOnlyList<SalesDocumentLinkDto> Documents { get; init; } = [];

    /// <summary>Numer zamówienia od kontrahenta (PO_NO).</summary>
    public string? CustomerOrderNumber { get; init; }
    public string? PaymentMethod { get; init; }
    public int PaymentTermDays { get; init; }
    public decimal DiscountPercent { get; init; }
    public PriceBasis PriceBasis { get; init; }
    public VatCalculation VatCalculation { get; init; }
    public decimal VatTotal { get; init; }
    public string? CustomerTaxId { get; init; }
    public string? CustomerAddress { get; init; }
    public bool ReserveStock { get; init; }
    public ReservationMode ReservationMode { get; init; }
    public DateOnly? ReservedUntil { get; init; }
    public OrderReservationState ReservationState { get; init; }
    public string? ConfirmedBy { get; init; }
    public DateOnly? DeliveryDate { get; init; }
    public TimeOnly? DeliveryFrom { get; init; }
    public TimeOnly? DeliveryTo { get; init; }

    /// <summary>
    /// Waluta dokumentu. Przy transakcji w walucie obcej pola <see cref="NetTotal"/>/<see cref="GrossTotal"/>
    /// przyjmują wartość w <c>WalutaObca</c>, <c>CurrencyCode</c> ⇒ waluta zamówienia, a
    /// <c>ExchangeRate</c>/<c>RateDivisor</c> ⇒ przelicznik. Przy dokumencie w walucie krajowej
    /// pola totali trzymają kwoty w złotych, a <c>CurrencyCode</c> ⇒ <c>PLN</c>.
    /// </summary>
    public DocumentCurrencyDto? Currency { get; init; }
}

// SalesOrderLineDto stood here a second time (a foreign shape with ItemId, VatRateId and
// SerialValues that no caller builds); the one in use is in DirectorSalesOrderSaveContracts.cs.
#if STALE_COPY // left out of the build: see the comment above
/// <summary>
/// When GrossTotalInCurrency is omitted, the property is set once at construction to GrossTotal
/// divided by Quantity, with a zero quantity treated as 1 (e.g. 246 over 2 gives 123). A `with`
/// copy that changes GrossTotal or Quantity keeps the old value.
/// </summary>
public sealed record SalesOrderLineDto(
    Guid Id,
    Guid ItemId,
    string ItemCode,
    string ItemName,
    Guid VatRateId,
    decimal VatRatePercent,
    decimal Quantity,
    decimal UnitPrice,
    decimal NetTotal,
    decimal GrossTotal,
    /// <summary>
    /// Cena brutto pozycji wyrażona w walucie zamówienia (tabela XLNetGross), gdy człon transakcji
    /// zapisze ją wprost. Gdy <c>null</c> — kumulant waluty obliczany jest z <see cref="GrossTotal"/>
    /// oraz przelicznika nagłówka zamówienia.
    /// </summary>
    decimal? GrossTotalInCurrency = null)
{
    public decimal ShippedQuantity { get; init; }
    /// <summary>
    /// This goes negative when more is shipped than ordered (5 ordered, 6 shipped gives -1), and
    /// IsShippedInFull is then still true.
    /// </summary>
    public decimal LeftQuantity => Quantity - ShippedQuantity;
    public bool IsShippedInFull => LeftQuantity <= 0;

    /// <summary>
    /// Ile pozycji leży fizycznie w strefie bezcłowej — wyliczane na serwerze Sales z linków
    /// dokumentów powstałych przez realizację (NOZZ(lzc-…) minus NOZZ(sz-…)). Sklep pokazuje
    /// to w kolumnie „NA STANIE” zamiast samej rezerwacji.
    /// </summary>
    public decimal ReceivedQuantity { get; init; }

    /// <summary>
    /// Skumulowana cena brutto pozycji w walucie zamówienia. Dwucyfrowa fiskalna końcówka tej
    /// wartości wyznacza kumulant waluty. Gdy nie podana wprost, liczona z <see cref="GrossTotal"/>
    /// przelicznikiem nagłówka zamówienia.
    /// </summary>
    public decimal? GrossTotalInCurrency { get; } = GrossTotalInCurrency
        ?? (GrossTotal / (Quantity == 0 ? 1m : Quantity));

    public IReadOnlyList<SerialProfileValueDto> SerialValues { get; init; } = [];
}
#endif
