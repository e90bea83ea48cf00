using PrileNix.Contracts;
using PrileNix.Domain;

namespace PrileNix.Sales.Server.Domain;

/// <summary>
/// Płatność w sekcji Sprzedaż — dwa kanały:
/// • dokumentowy (Kupon/Faktura): dopisek do <c>documents.payments jsonb</c>,
///   dozwolony do opłacenia dokumentu; księgowany bez pozycji, z opcjonalnym
///   przypięciem dokumentu zaliczkowej FV;
/// • zamówieniowy: wpłata/zwrot do zamówienia handlowego — <c>POST .../payment|refund</c>
///   w Sprzedaży, księgowane jako dopisek do <c>payments jsonb</c>; model domowy (nie kod WMS).
/// Przy zatwierdzeniu płatność przechodzi „do przelewu" — <see cref="TransferredAt"/>.
/// </summary>
public sealed class SalesPayment : Entity
{
    /// <summary>
    /// Instances come only from the factory methods and Refund, so every payment passes their
    /// amount checks.
    /// </summary>
    private SalesPayment() { }

    /// <summary>Kanał: do dokumentu lub do zamówienia handlowego.</summary>
    public SalesPaymentKind Kind { get; private set; }

    /// <summary>Dokument (Kupon/Faktura) — dla <see cref="SalesPaymentKind.Document"/>.</summary>
    public Guid? DocumentId { get; private set; }

    /// <summary>Zamówienie handlowe — dla <see cref="SalesPaymentKind.Order"/>.</summary>
    public Guid? OrderId { get; private set; }

    /// <summary>
    /// Dopisek do <c>payments jsonb</c> zamówienia, który księgujemy — m.in. wpłata zaliczkowa
    /// dokumentu (zaliczka z Kuponu/Faktury). <c>null</c> dla wpłaty dokumentowej z listy
    /// płatności dokumentu; przy zwrocie — Id zwracanego dopisku.
    /// </summary>
    public Guid? OrderPaymentId { get; private set; }

    /// <summary>Kwota [zł]; dodatnia = wpłata, ujemna = zwrot.</summary>
    public decimal Amount { get; private set; }
    public DateOnly Date { get; private set; }
    public string? PaymentMethod { get; private set; }
    public string? Note { get; private set; }

    /// <summary>
    /// „Co do wystawienia faktury przez firmę" — tylko dla <see cref="SalesPaymentKind.Order"/>.
    /// </summary>
    public bool InvoiceRequested { get; private set; }

    /// <summary>Dokument, który opłaciła (Kupon/Faktura) — przypięcie wsteczne.</summary>
    public Guid? AdvanceInvoiceId { get; private set; }

    /// <summary>Numer tego dokumentu (snapshot, by lista płatności nie odpytywała o dokumenty).</summary>
    public string? AdvanceInvoiceNumber { get; private set; }

    public string? CreatedBy { get; private set; }
    public DateTimeOffset CreatedAt { get; private set; }

    /// <summary>
    /// Moment przejścia „do przelewu" — wypełniane przy zatwierdzeniu dokumentu
    /// jako pochodne; obecność oznacza status „Przeniesiona do przelewu".
    /// </summary>
    public DateTimeOffset? TransferredAt { get; private set; }

    /// <summary>
    /// The document channel rejects only zero; negative amounts are accepted here. Amounts are
    /// rounded to grosze, and method, note and author are trimmed and clipped.
    /// </summary>
    public static SalesPayment ForDocument(Guid documentId, decimal amount, DateOnly date,
        string? method, string? note, string? createdBy, DateTimeOffset now, Guid? orderPaymentId = null) =>
        new()
        {
            Kind = SalesPaymentKind.Document,
            DocumentId = documentId,
            // Dopisek zamówienia opłacony w tym kroku (zaliczka z Kuponu/Faktury).
            OrderPaymentId = orderPaymentId,
            Amount = amount == 0m ? throw new DomainException("payment_amount_invalid") : Round(amount),
            Date = date,
            PaymentMethod = Clip(method, 32),
            Note = Clip(note, 200),
            CreatedBy = Clip(createdBy, 256),
            CreatedAt = now,
        };

    /// <summary>
    /// Order payments must be strictly positive; a negative order entry can only come from Refund.
    /// </summary>
    public static SalesPayment ForOrder(Guid orderId, decimal amount, DateOnly date,
        string? method, string? note, bool invoiceRequested, string? createdBy, DateTimeOffset now) =>
        new()
        {
            Kind = SalesPaymentKind.Order,
            OrderId = orderId,
            // Kwota dodatnia = wpłata (zwrot — metoda Refund).
            Amount = amount <= 0m ? throw new DomainException("payment_amount_invalid") : Round(amount),
            Date = date,
            PaymentMethod = Clip(method, 32),
            Note = Clip(note, 200),
            InvoiceRequested = invoiceRequested,
            CreatedBy = Clip(createdBy, 256),
            CreatedAt = now,
        };

    /// <summary>
    /// Zwrot wpłaty zamówieniowej (POST .../refund): odrębny dopisek doliczany do
    /// <c>payments jsonb</c> zamówienia, ze zwrotną referencją do wpłaty (<see cref="OrderPaymentId"/>).
    /// </summary>
    public SalesPayment Refund(decimal amount, DateOnly date, string? note, string? createdBy,
        DateTimeOffset now)
    {
        // Only an order payment that is not itself a refund can be refunded, so a refund of a
        // refund is rejected. ForOrder never sets OrderPaymentId, so any payment from ForOrder
        // qualifies.
        if (Kind != SalesPaymentKind.Order || OrderPaymentId is not null)
            throw new DomainException("sales_order_payment_unknown");
        if (amount <= 0m)
            throw new DomainException("payment_amount_invalid");

        // The refund has InvoiceRequested false, no advance invoice and no transfer mark, whatever
        // the source payment holds.
        return new SalesPayment
        {
            Kind = SalesPaymentKind.Order,
            OrderId = OrderId,
            OrderPaymentId = Id,
            Amount = -Round(amount), // jeden silnik do ujemnych kwot — projekcja saldo liczy netto
            Date = date,
            // Zwrot tą samą drogą, którą przyszła wpłata; saldowanie powiązuje go ze zwracaną
            // wpłatą wprost (OrderPaymentId), metoda służy jako etykieta kanału.
            PaymentMethod = PaymentMethod,
            Note = Clip(note, 200),
            CreatedBy = Clip(createdBy, 256),
            CreatedAt = now,
        };
    }

    /// <summary>Przypina wystawione FV zaliczkową do opłaconego dokumentu.</summary>
    public void LinkAdvanceInvoice(Guid documentId, string number)
    {
        // A payment carries at least one advance invoice link; relinking requires
        // UnlinkAdvanceInvoice first.
        if (AdvanceInvoiceId is not null)
            throw new DomainException("advance_invoice_exists");
        AdvanceInvoiceId = documentId;
        AdvanceInvoiceNumber = number;
    }

    /// <summary>Zdejmuje przypięcie (kompensata — usunięta faktura zaliczkowa).</summary>
    public void UnlinkAdvanceInvoice()
    {
        // Repeated calls are harmless; unlinking an unlinked payment changes nothing.
        AdvanceInvoiceId = null;
        AdvanceInvoiceNumber = null;
    }

    /// <summary>Oznacza moment „do przelewu" (jednorazowo, po zatwierdzeniu).</summary>
    public void MarkTransferred(DateTimeOffset now) => TransferredAt ??= now;

    /// <summary>
    /// Rounding is to 2 places with halves away from zero, symmetric for refunds: 10.005 gives
    /// 10.01, and Refund(12.345) gives -12.35.
    /// </summary>
    private static decimal Round(decimal amount) => Math.Round(amount, 2, MidpointRounding.AwayFromZero);
    /// <summary>
    /// Null, empty or whitespace-only input becomes null. Otherwise the value is trimmed and then
    /// cut: a 40-character method keeps its first 32 characters.
    /// </summary>
    private static string? Clip(string? value, int max) =>
        string.IsNullOrWhiteSpace(value) ? null : (value.Trim().Length <= max ? value.Trim() : value.Trim()[..max]);
}
