using PrileNix.Sales.Contracts;

namespace PrileNix.Sales.Server.Domain;

/// <summary>
/// The entry data of a sales document — its SAF-T header in effect: the number,
/// the customer, the issue moment (and its local day, which the VAT and payment
/// due dates key off), the sales point, the payment method, the paid amount, the
/// pricing basis and the VAT calculation.
/// </summary>
/// <remarks>
/// Both <c>Now</c> and <c>IssueDay</c> are taken in rather than read from the
/// clock, so a sale is deterministic to replay in a test. <c>IssueDay</c> is the
/// document's own date in the store's time zone. <see cref="DueDate"/> is the
/// payment term, <c>TerminPlatnosci</c>, <c>Null</c> where it is not known.
/// </remarks>
public sealed record DocumentHeader(
    string Number,
    SalesDocumentType Type,
    Customer Customer,
    DateTimeOffset Now,
    DateOnly IssueDay,
    PointOfSale PointOfSale,
    string? PaymentMethod = null,
    decimal PaidAmount = 0m,
    PriceBasis Basis = PriceBasis.Net,
    VatCalculation Vat = VatCalculation.LineSum,
    DateOnly? DueDate = null,
    string? CustomerOrderNumber = null,
    decimal DiscountPercent = 0m)
{
    /// <summary>The day the sale happened, <c>DataSprzedazy</c>. <c>Null</c> when the
    /// sale is the same day the document is issued.</summary>
    public DateOnly? SoldOn { get; init; }

    /// <summary>The day the VAT becomes due, <c>DataWystawieniaFaktury</c>. <c>Null</c>
    /// when there is no day to put on it.</summary>
    public DateOnly? VatDay { get; init; }

    /// <summary>The service period the sale covers, <c>OkresOd</c>–<c>OkresDo</c>;
    /// <c>Null</c> where there is no period to state.</summary>
    public DateOnly? PeriodFrom { get; init; }

    /// <summary>The end of <see cref="PeriodFrom"/>.</summary>
    public DateOnly? PeriodTo { get; init; }

    /// <summary>
    /// The rate the document is converted at, <c>KursWalutyZ</c> — the foreign
    /// currency, the rate, the rate's own date and the table it is from.
    /// </summary>
    /// <remarks>
    /// The rate is taken in rather than read from the rate table, exactly as the day
    /// and the moment are taken in rather than read from the clock: the decision of
    /// which rate applies — the transaction's date, or the previous day, off a
    /// holiday — stays in one service, and this is a domain specification given its
    /// facts, not one that queries.
    ///
    /// <c>Null</c>: no rate to post — a Polish-zloty sale, where there is no
    /// conversion to name.
    /// </remarks>
    public DocumentRate? Rate { get; init; }

    /// <summary>The sale is under split payment, <c>MPP</c>.</summary>
    public bool SplitPayment { get; init; }

    /// <summary>
    /// The sale's Wykaz flags as open strings, <c>WEW_WykazFlags</c> — <c>WSTO_EE</c>,
    /// <c>MR_T</c>, <c>WIDP</c>.
    /// </summary>
    /// <remarks>
    /// Strings rather than a gateway's own enum, so these flags stay the given
    /// facts of a sale while the translation stays with the API gateway.
    /// </remarks>
    public IReadOnlyCollection<string> Flags { get; init; } = [];

    /// <summary>
    /// The receipt printer the sale points at, <c>PunkSprzedazy.DrukarkaParagonowId</c>
    /// — a printer in the database's printer list, which is keyed by GUID.
    /// </summary>
    /// <remarks>
    /// <c>Null</c> omits the element altogether.
    /// </remarks>
    public Guid? ReceiptPrinterId { get; init; }

    /// <summary>
    /// Extensions the document knows no first-class element for — RODO consents,
    /// the training store's order and sale numbers, and so on. A key the built-in
    /// schema names is written as that element; any other becomes
    /// <c>DodatkoweDane</c> with a Key and a Value.
    /// </summary>
    public IReadOnlyDictionary<string, string> Extensions { get; init; }
        = new Dictionary<string, string>();
}

/// <summary>
/// The day's exchange rate as the document is converted at — <c>KursWalutyZ</c>:
/// the currency, the rate, the rate's own date, and the table it is from.
/// </summary>
/// <remarks>
/// Where the day has no rating — a holiday — the rate is the previous day's,
/// and <see cref="Date"/> is then that earlier day rather than the sale's: the
/// element's date says whether the correct rate was used. A sale in Polish zloty
/// carries no rate at all — there is no conversion to name.
/// </remarks>
public sealed record DocumentRate(
    string Currency,
    decimal Rate,
    DateOnly Date,
    string Table);
