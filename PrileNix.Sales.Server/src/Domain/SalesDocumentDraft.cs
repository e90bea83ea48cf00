using PrileNix.Contracts.Dictionaries;
using PrileNix.Domain;
using PrileNix.Sales.Contracts;

namespace PrileNix.Sales.Server.Domain;

/// <summary>
/// Draft dokumentu sprzedaży — edytowalny nagłówek + pozycje. Draft nie ma numeru dokumentu.
/// Sumy netto/brutto są zapisywane w takiej postaci, w jakiej przekazał je wywołujący.
/// </summary>
public sealed class SalesDocumentDraft : AggregateRoot
{
    /// <summary>
    /// Changed only by Update, which replaces the whole list. Lines returns a sorted copy, so
    /// callers cannot change the stored list through it.
    /// </summary>
    private readonly List<SalesDocumentDraftLine> _lines = [];

    // EF Core
    private SalesDocumentDraft() { }

    /// <summary>
    /// Set only by Create and never changed by Update, so the customer check in Update applies for
    /// the draft's whole lifetime.
    /// </summary>
    public SalesDocumentType Type { get; private set; }

    public Guid? CustomerId { get; private set; }

    public string? CustomerName { get; private set; }

    public Guid? PointOfSaleId { get; private set; }

    public Guid? WarehouseId { get; private set; }

    public string? PaymentMethod { get; private set; }

    public DateOnly? IssueDate { get; private set; }

    public DateOnly? DueDate { get; private set; }

    /// <summary>Numer zamówienia klienta — dobrowolny kod referencyjny dokumentu.</summary>
    public string? CustomerOrderNumber { get; private set; }

    public decimal? DiscountPercent { get; private set; }

    public PriceBasis? PriceBasis { get; private set; }

    public string? Notes { get; private set; }

    /// <summary>Dzień sprzedaży/wykonania.</summary>
    public DateOnly? SoldOn { get; private set; }

    /// <summary>Początek okresu rozliczeniowego.</summary>
    public DateOnly? PeriodFrom { get; private set; }

    /// <summary>Koniec okresu rozliczeniowego.</summary>
    public DateOnly? PeriodTo { get; private set; }

    /// <summary>Waluta rozliczenia w kodzie ISO 4217.</summary>
    public string? Currency { get; private set; }

    /// <summary>Kurs <see cref="Currency"/>.</summary>
    public decimal? ExchangeRate { get; private set; }

    /// <summary>
    /// Stored exactly as passed to Update and never recomputed from Lines, so it can differ from
    /// the sum of the lines.
    /// </summary>
    public decimal NetTotal { get; private set; }

    public decimal GrossTotal { get; private set; }

    public DateTimeOffset CreatedAt { get; private set; }

    public DateTimeOffset UpdatedAt { get; private set; }

    public string? UpdatedBy { get; private set; }

    /// <summary>Xmin Postgresa — token optymistycznej współbieżności.</summary>
    public uint RowVersion { get; private set; }

    /// <summary>Pozycje uporządkowane po <see cref="SalesDocumentDraftLine.Order"/>.</summary>
    public IReadOnlyList<SalesDocumentDraftLine> Lines => _lines.OrderBy(l => l.Order).ToList();

    /// <summary>Tworzy pusty draft.</summary>
    public static SalesDocumentDraft Create(SalesDocumentType type, DateTimeOffset now) =>
        new() { Type = type, CreatedAt = now, UpdatedAt = now };

    /// <summary>
    /// Nadpisuje nagłówek i CAŁĄ listę pozycji; sumy <paramref name="totals"/> przekazuje
    /// wywołujący. Walidacja: klient wymagany dla zamówienia → <c>customer_unknown</c>;
    /// duplikat produktu w liście → <c>order_duplicate_product</c>; wartości brzegowe pozycji
    /// (quantity ≤ 0, NetPrice &lt; 0, ListPrice &lt; 0, VatRate poza [0,100], DiscountPercent
    /// poza [−1000,100]) → <c>document_invalid_line</c>.
    /// </summary>
    public void Update(DraftHeader header, IReadOnlyCollection<DraftLineData> lines,
        (decimal Net, decimal Gross) totals, string userName, DateTimeOffset now)
    {
        // Both checks run before any field is assigned, so these two failures leave the draft
        // unchanged. Only orders need a customer; other types accept a null CustomerId.
        if (Type == SalesDocumentType.Order && header.CustomerId is null)
            throw new DomainException("customer_unknown");
        // Unikalność produktu w dokumencie: stabilny kod błędu.
        if (lines.GroupBy(l => l.ProductId).Any(g => g.Count() > 1))
            throw new DomainException("order_duplicate_product");

        // Every header field is overwritten, even with null, so a header that leaves a value out
        // clears the stored one.
        CustomerId = header.CustomerId;
        CustomerName = header.CustomerName;
        PointOfSaleId = header.PointOfSaleId;
        WarehouseId = header.WarehouseId;
        PaymentMethod = header.PaymentMethod;
        IssueDate = header.IssueDate;
        DueDate = header.DueDate;
        // Przycięcie; pusta wartość → null.
        CustomerOrderNumber = string.IsNullOrWhiteSpace(header.CustomerOrderNumber)
            ? null : header.CustomerOrderNumber.Trim();
        DiscountPercent = header.DiscountPercent;
        PriceBasis = header.PriceBasis;
        // Walidacja notatki współdzielona z dokumentem sprzedaży.
        Notes = SalesDocument.CheckedNotes(header.Notes);
        SoldOn = header.SoldOn;
        PeriodFrom = header.PeriodFrom;
        PeriodTo = header.PeriodTo;
        Currency = header.Currency;
        ExchangeRate = header.ExchangeRate;
        NetTotal = totals.Net;
        GrossTotal = totals.Gross;

        // An empty lines collection passes the checks above and leaves the draft with no lines.
        _lines.Clear();
        // Pre-increment numbers lines from 1 in the caller's enumeration order, e.g. three lines
        // get 1, 2 and 3.
        var order = 0;
        foreach (var line in lines)
            _lines.Add(new SalesDocumentDraftLine(Id, ++order, line));

        // Reached only when every line passed validation.
        UpdatedAt = now;
        UpdatedBy = userName;
    }
}

/// <summary>
/// Pozycja draftu — kopia danych pozycji, niezależna od późniejszych zmian w katalogu.
/// </summary>
public sealed class SalesDocumentDraftLine : Entity
{
    // EF Core
    private SalesDocumentDraftLine() { }

    /// <summary>
    /// Called only from Update, which supplies the draft Id and the next order number. A null
    /// ListPrice or DiscountPercent passes the range checks because the "is" patterns never match
    /// null.
    /// </summary>
    internal SalesDocumentDraftLine(Guid draftId, int order, DraftLineData line)
    {
        // Brzeg pozycji: quantity ≤ 0, ujemna cena netto lub katalogowa, VatRate spoza
        // [0,100], rabat spoza [−1000,100] → document_invalid_line.
        if (line.Quantity <= 0 || line.NetPrice < 0 ||
            line.ListPrice is < 0 ||
            line.VatRate is < 0 or > 100 ||
            line.DiscountPercent is < -1000 or > 100)
            throw new DomainException("document_invalid_line");

        DraftId = draftId;
        Order = order;
        ProductId = line.ProductId;
        Quantity = line.Quantity;
        NetPrice = line.NetPrice;
        VatRate = line.VatRate;
        // Kod stawki VAT jest snapshotowany przy zapisie.
        VatCode = DictionaryRules.VatCodeOf(line.VatCode, line.VatRate);
        // A blank name becomes null, which means no override of the product name.
        Name = string.IsNullOrWhiteSpace(line.Name) ? null : line.Name.Trim();
        Description = string.IsNullOrWhiteSpace(line.Description) ? null : line.Description.Trim();
        ListPrice = line.ListPrice;
        DiscountPercent = line.DiscountPercent;
        // Blank input is stored as an empty JSON object, so CustomFields is never null or blank.
        CustomFields = string.IsNullOrWhiteSpace(line.CustomFields) ? "{}" : line.CustomFields;
    }

    /// <summary>Nadpisana nazwa pozycji; null = brak nadpisania.</summary>
    public string? Name { get; private set; }

    public string? Description { get; private set; }

    public decimal? ListPrice { get; private set; }

    public decimal? DiscountPercent { get; private set; }

    public Guid DraftId { get; private set; }

    /// <summary>Kolejność wyświetlania, nadawana od 1.</summary>
    public int Order { get; private set; }

    public Guid ProductId { get; private set; }

    public decimal Quantity { get; private set; }

    public decimal NetPrice { get; private set; }

    public decimal VatRate { get; private set; }

    /// <summary>Kod stawki VAT, snapshot przy zapisie draftu.</summary>
    public string VatCode { get; private set; } = "";

    /// <summary>Pola dodatkowe wybranego produktu (snapshot).</summary>
    public string CustomFields { get; private set; } = "{}";
}
