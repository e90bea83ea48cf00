using PrileNix.Contracts.Events;

namespace PrileNix.Sales.Contracts;

/// <summary>
/// Line entry on the integration event — module-namespaced so the
/// generic naming of <c>IssuedLine</c> in Sales.Module no longer leaks
/// out of the Sales bounded context onto the bus contract surface.
/// </summary>
public sealed record IssuedDocumentLine(
    Guid LineId,
    Guid ProductId,
    string ProductName,
    decimal Quantity,
    decimal NetValue,
    decimal GrossValue,
    IReadOnlyDictionary<string, string> CustomFields);

/// <summary>
/// Integration event (Outbox-relayed) emitted when a sales document (any type) is issued
/// with its lines. Subscribers in other modules (reporting, warehouse) build their own
/// read models from it, because they cannot query the Sales database.
/// Only the four identifying values are positional; everything else is set through
/// init-only properties with neutral defaults, so older serialised events still deserialise.
/// </summary>
/// <param name="DocumentId">Sales.Module's natural key of the issued document.</param>
/// <param name="Number">The document number.</param>
/// <param name="OrderId">
/// Optional reference to the source order that produced this document. Null when the
/// publisher cannot name a single source order; the linkage then goes through
/// <paramref name="DocumentId"/>.
/// </param>
/// <param name="GrossTotal">Gross total of the document.</param>
public sealed record SalesDocumentIssuedEvent(
    Guid DocumentId,
    string Number,
    Guid? OrderId,
    decimal GrossTotal) : DomainEvent
{
    /// <summary>Issued lines. Empty when the publisher sends none.</summary>
    public IReadOnlyList<IssuedDocumentLine> Lines { get; init; } = Array.Empty<IssuedDocumentLine>();

    /// <summary>Document type — drives which subscribers care about the event.</summary>
    public SalesDocumentType Type { get; init; }

    /// <summary>Set only for Correction events — points to the original document being corrected.</summary>
    public Guid? CorrectedDocumentId { get; init; }

    /// <summary>For Correction: the natural key of the document being corrected. Null on every other doc type.</summary>
    public Guid? OriginalDocumentId { get; init; }

    /// <summary>Optional - populated when the document has a known customer reference.</summary>
    public Guid? CustomerId { get; init; }

    /// <summary>Denormalised customer name, so subscribers don't need to query the Sales module. Empty by default.</summary>
    public string CustomerName { get; init; } = "";

    /// <summary>Customer tax id, denormalised for the same reason as <see cref="CustomerName"/>.</summary>
    public string? CustomerTaxId { get; init; }

    /// <summary>Document issue timestamp. Defaults to MinValue on events that don't carry it.</summary>
    public DateTimeOffset IssuedAt { get; init; }

    /// <summary>Optional due date, meaningful for ADVANCE (Faktura Zaliczkowa) invoices.</summary>
    public DateOnly? DueDate { get; init; }

    /// <summary>Raw payment-method code at posting time.</summary>
    public string? PaymentMethod { get; init; }

    /// <summary>The issuing shop's stable id, flowed as an opaque guid.</summary>
    public Guid? PointOfSaleId { get; init; }

    // Cumulative amount already paid against this invoice's settlements as of the event's
    // posting time.
    public decimal PaidAmount { get; init; }

    // True when the document was imported from an integrated third party rather than
    // issued through the native sale flow.
    public bool Imported { get; init; }

    // The slice of this document's gross that was settled by a document not shown on it.
    // Zero on events that don't carry it.
    public decimal PaidElsewhere { get; init; }

    // Currency of the document.
    public DocumentCurrencyDto? Currency { get; init; }

    // Ids of the documents whose settlements offset this one. Empty when there are none.
    public IReadOnlyList<Guid> OffsetSettlementIds { get; init; } = Array.Empty<Guid>();

    // Role flags of the document, flowed verbatim from the posting side.
    public IReadOnlyList<string> Flags { get; init; } = Array.Empty<string>();

    // The receipt printer picked at dispatch. Null when none was picked.
    public Guid? ReceiptPrinterId { get; init; }

    // Optional presentation-layer resolution context as a closed string-to-string map.
    // Empty when absent.
    public IReadOnlyDictionary<string, string> Extensions { get; init; } = new Dictionary<string, string>();

    // Set when the posting handler ran in "Wydrukuj bez paragonu" mode (no fiscal receipt).
    public bool WithoutPrint { get; init; }
}

/// <summary>
/// Integration event (Outbox-relayed) emitted when a sales document is issued specifically
/// as an ADVANCE (Faktura Zaliczkowa). Distinct type keeps existing
/// <see cref="SalesDocumentIssuedEvent"/> subscribers unaffected while letting reports
/// subscribe to just advances without a type-filter on the wider event.
///
/// Note: gross amount is intentionally omitted. The amount lives on the source SalesDocument.
/// </summary>
/// <param name="DocumentId">Sales.Module's natural key of the advance invoice.</param>
/// <param name="Number">The advance invoice number.</param>
/// <param name="OrderId">Order Guid — pairs the advance with its order.</param>
/// <param name="PaymentId">Guid of the payment for the customer's advance amount, paired with this invoice.</param>
/// <param name="CustomerTaxId">Customer NIP — VAT grouping on the Reports side.</param>
public sealed record SalesAdvanceInvoiceIssuedEvent(
    Guid DocumentId,
    string Number,
    Guid OrderId,
    Guid PaymentId,
    string CustomerTaxId) : DomainEvent;
