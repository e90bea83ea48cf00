/*
 * Models a sales document (invoice, receipt, advance invoice, correction, receipt return or
 * travellers' VAT refund) whose instances come from static factories, since the constructor is
 * private. Most factories start with Create, which validates the header and sets customer, dates,
 * currency, split payment and flags. They then add priced lines through AddLines, which runs
 * DocumentCalculator and converts a foreign-currency document to PLN, and they finish with
 * Complete, which settles KSeF exclusion and ToPay, checks the paid amount and raises the issued
 * event from the private transient fields. Corrections build difference lines against a
 * CorrectionLineState snapshot and store the before and after states as JSON, which LineStates
 * later reads back. After issue, the document changes through ChangeIssued, the split-payment
 * setters, fiscal receipt recording, notes and cancellation.
 */
using System.Text.Json;
using PrileNix.Contracts.Dictionaries;
using PrileNix.Domain;
using PrileNix.Sales.Contracts;

namespace PrileNix.Sales.Server.Domain;

public sealed partial class SalesDocument : AggregateRoot
{
    /// <summary>
    /// Lines in insertion order; Add numbers each line from the current count, so clearing this
    /// list restarts numbering at 1.
    /// </summary>
    private readonly List<SalesDocumentLine> _lines = [];
    /// <summary>
    /// Trimmed in FromImport but passed through as given by Create, which only rejects an empty
    /// value.
    /// </summary>
    public string Number { get; private set; } = "";
    /// <summary>
    /// Kept trimmed, without empties or duplicates, and sorted ordinally by Create; the same array
    /// is passed on in the issued and fiscal-receipt events.
    /// </summary>
    public string[] Flags { get; private set; } = [];
    /// <summary>
    /// Settlement ids handed to the issued event in Complete; only IssueForService sets them.
    /// </summary>
    private IReadOnlyList<Guid> _offsets = [];
    /// <summary>
    /// Amount paid at issue. Complete checks it against the gross total and rounds it for the
    /// event; Correct sets it to the refunded amount of a receipt return.
    /// </summary>
    private decimal _paidAmount;
    /// <summary>
    /// Passed through from the header to the issued event only.
    /// </summary>
    private Guid? _receiptPrinterId;
    /// <summary>
    /// Set only by CorrectToSyvario and forwarded to the issued event as WithoutPrint.
    /// </summary>
    private bool _withoutPrint;
    /// <summary>
    /// Refund already paid out, clamped by CorrectToSyvario to the size of the negative gross, and
    /// forwarded in the issued event.
    /// </summary>
    private decimal _paidElsewhere;
    /// <summary>
    /// Header extensions copied by Create and forwarded unchanged in the issued event.
    /// </summary>
    private IReadOnlyDictionary<string, string> _extensions = new Dictionary<string, string>();
    /// <summary>
    /// Empty rather than null when the document has no customer.
    /// </summary>
    public string CustomerName { get; private set; } = "";

    /// <summary>
    /// Private, so instances come from the static factories, which set the state through object
    /// initialisers.
    /// </summary>
    private SalesDocument() { }

    /// <summary>
    /// Chooses which factories and operations are allowed; RequireSale admits only Invoice and
    /// Receipt.
    /// </summary>
    public SalesDocumentType Type { get; private set; }
    /// <summary>
    /// Any non-null value marks the document archived; External sets it to "External", so external
    /// documents count as archived too.
    /// </summary>
    public string? ArchiveSource { get; private set; }
    /// <summary>
    /// Archived documents are skipped by KeepConsumerOutsideKsef, and a correction of one records
    /// the corrected KSeF number in its correction data.
    /// </summary>
    public bool IsArchived => ArchiveSource is not null;
    /// <summary>
    /// Set only by Imported, which requires a non-empty source.
    /// </summary>
    public string? ImportSource { get; private set; }
    /// <summary>
    /// Taken from the import or, for an external invoice, normalised from the operator's input.
    /// </summary>
    public string? KsefNumber { get; private set; }
    public DateOnly? KsefDate { get; private set; }
    /// <summary>
    /// Clipped to 64 characters on import.
    /// </summary>
    public string? IssuedBy { get; private set; }
    /// <summary>
    /// Clip limits it to 2000 characters on import and for external documents, while CheckedNotes
    /// rejects longer values instead of cutting them.
    /// </summary>
    public string? Notes { get; private set; }
    /// <summary>
    /// Create stores null when this equals the issue day, so null means the issue day.
    /// </summary>
    public DateOnly? SoldOn { get; private set; }
    /// <summary>
    /// Stored as null when it matches the issue day, the same rule as SoldOn.
    /// </summary>
    public DateOnly? VatDay { get; private set; }
    /// <summary>Okres rozliczeniowy — tylko w fakturze, od-do, walidowanie per typ dokumentu.</summary>
    public DateOnly? PeriodFrom { get; private set; }
    /// <summary>
    /// Always at or after PeriodFrom when set, because CheckPeriod enforces that order.
    /// </summary>
    public DateOnly? PeriodTo { get; private set; }

    /// <summary>Okres faktury: bez obu dat — brak okresu; początek wymagany; koniec domyślnie data sprzedaży
    /// albo wystawienia; koniec ≥ początek; paragony i zwroty bez okresu.</summary>
    public static (DateOnly? From, DateOnly? To) CheckPeriod(SalesDocumentType type, DateOnly? from,
        DateOnly? to, DateOnly? soldOn, DateOnly issueDay)
    {
        // Neither date given means no period. When only an end is given, this returns "incomplete"
        // before the type check, so a receipt with just an end date gets that error rather than
        // "invoice_only".
        if (from is null && to is null) return (null, null);
        if (from is not { } start) throw new DomainException("document_period_incomplete");
        // Advance invoices, advance corrections and corrections pass this check and may carry a
        // period.
        if (type is SalesDocumentType.Receipt or SalesDocumentType.ReceiptReturn or SalesDocumentType.SyvarioRefund)
            throw new DomainException("document_period_invoice_only");
        // A missing end falls back to the sale day, then the issue day. With a start and no end or
        // sale day, a start later than the issue day throws document_period_order.
        var end = to ?? soldOn ?? issueDay;
        if (start > end) throw new DomainException("document_period_order");
        return (start, end);
    }

    /// <summary>Waluta obca faktury (§106e ust. 6); przeliczenia na PLN liczy CurrencyCalculator.</summary>
    public string? Currency { get; private set; }
    /// <summary>
    /// Set together with Currency, RateDate and RateTable from the header rate in Create;
    /// FromImport sets none of them.
    /// </summary>
    public decimal? ExchangeRate { get; private set; }
    /// <summary>
    /// Read with a null-forgiving operator by Rate and CurrencyInfo, so Create sets it whenever
    /// Currency is set.
    /// </summary>
    public DateOnly? RateDate { get; private set; }
    public string? RateTable { get; private set; }
    /// <summary>
    /// The totals in the foreign currency, kept by ToBaseCurrency before the main totals are
    /// overwritten with PLN values.
    /// </summary>
    public decimal? CurrencyNet { get; private set; }
    public decimal? CurrencyVat { get; private set; }
    public decimal? CurrencyGross { get; private set; }
    /// <summary>
    /// Null for PLN documents; otherwise rebuilt from the stored rate fields on every read.
    /// </summary>
    public DocumentRate? Rate => Currency is null ? null
        : new DocumentRate(Currency, ExchangeRate!.Value, RateDate!.Value, RateTable);
    /// <summary>
    /// Currency amounts still unset are reported as 0, and this value is attached to the issued and
    /// changed events.
    /// </summary>
    public DocumentCurrencyDto? CurrencyInfo => Currency is null ? null
        : new DocumentCurrencyDto(Currency, ExchangeRate!.Value, RateDate!.Value, RateTable,
            CurrencyNet ?? 0m, CurrencyVat ?? 0m, CurrencyGross ?? 0m);

    /// <summary>Przeliczenie na PLN: kwoty w walucie zostają w Currency*, sumy PLN z pozycji przeliczonych po kursie.</summary>
    private void ToBaseCurrency()
    {
        // A PLN document has no rate, so its totals stay as calculated.
        if (ExchangeRate is not { } rate) return;
        // The totals here are still in the document currency, so they are copied before being
        // replaced.
        CurrencyNet = NetTotal;
        CurrencyVat = VatTotal;
        CurrencyGross = GrossTotal;
        // Each line is converted in the same order as _lines, and the result at index i is applied
        // back to line i, so the calculator must return one entry per line.
        var plns = CurrencyCalculator.Lines(_lines.Select(l => (l.VatCode, l.VatRate, l.NetValue, l.VatValue)).ToList(), rate);
        for (var i = 0; i < plns.Count; i++) _lines[i].ToBase(rate, plns[i]);
        // PLN net and VAT are sums of the converted lines, not the currency totals times the rate.
        // Gross is rebuilt from them so that net plus VAT equals gross.
        NetTotal = plns.Sum(v => v.Item1);
        VatTotal = plns.Sum(v => v.Item2);
        GrossTotal = NetTotal + VatTotal;
    }

    /// <summary>Dokument archiwalny z przeniesienia — poza KSeF; bez pozycji dopuszczalny tylko przy zerowej kwocie.</summary>
    public static SalesDocument Archive(ImportedDocument input, Guid? correctedDocumentId)
    {
        // An archived document with no lines is allowed only at zero gross; Imported rejects empty
        // lines at any amount.
        if (input.Lines.Count == 0 && input.GrossTotal != 0m) throw new DomainException("order_has_no_lines");
        // The corrected id is also passed as the original document id.
        var document = FromImport(input, correctedDocumentId, correctedDocumentId);
        document.ArchiveSource = Guard.NotEmpty(input.Source, nameof(ArchiveSource));
        // Archived documents raise no issued event here, unlike Imported.
        document.OutsideKsef = true;
        return document;
    }

    /// <summary>
    /// Builds a document taken over from an import with its own totals and, apart from advance
    /// documents, raises an issued event marked as imported without going through Complete.
    /// </summary>
    public static SalesDocument Imported(ImportedDocument input, Guid? correctedDocumentId,
        Guid? originalDocumentId)
    {
        // Unlike Archive, an import must have lines even when its gross total is zero.
        if (input.Lines.Count == 0) throw new DomainException("order_has_no_lines");
        var document = FromImport(input, correctedDocumentId, originalDocumentId);
        document.ImportSource = Guard.NotEmpty(input.Source, nameof(ImportSource));
        // Dokumenty zaliczkowe nie dostają zdarzenia wystawienia.
        if (!document.IsAdvanceDocument) document.Raise(new SalesDocumentIssuedEvent(
            document.Id, document.Number, null, document.GrossTotal)
        {
            Type = document.Type,
            CorrectedDocumentId = document.IsCorrection ? correctedDocumentId : null,
            OriginalDocumentId = originalDocumentId,
            CustomerId = document.CustomerId,
            CustomerName = document.CustomerName,
            CustomerTaxId = document.CustomerTaxId,
            IssuedAt = document.IssuedAt,
            DueDate = document.DueDate,
            PaymentMethod = document.PaymentMethod ?? "",
            Imported = true,
            // Zapłacone poza programem, ograniczone do brutto dokumentu.
            PaidElsewhere = Math.Clamp(input.PaidElsewhere, 0m, Math.Max(0m, document.GrossTotal)),
            Lines = [.. document.Lines.Select(l => new IssuedDocumentLine(
                l.Id, l.ProductId, l.ProductName, l.Quantity, l.NetValue, l.NetValue + l.VatValue,
                ReadFields(l.CustomFields)))]
        });
        // Complete is not called, so ToPay stays at the gross set by FromImport and the
        // consumer-invoice KSeF rule is not applied.
        return document;
    }

    /// <summary>
    /// Copies an imported header verbatim: totals come from the input rather than being
    /// recalculated, and optional texts go through Clip with their column limits.
    /// </summary>
    private static SalesDocument FromImport(ImportedDocument input, Guid? correctedDocumentId,
        Guid? originalDocumentId)
    {
        // No currency, period, sale or VAT day is taken from the import, so imported documents are
        // treated as PLN.
        var document = new SalesDocument
        {
            Number = Guard.NotEmpty(input.Number, nameof(input.Number)).Trim(),
            Type = input.Type,
            CustomerId = input.CustomerId,
            CustomerName = input.CustomerName.Trim(),
            CustomerTaxId = Clip(input.CustomerTaxId, SalesDocument.MaxFiscalNumber),
            CustomerAddress = Clip(input.CustomerAddress, 600),
            CustomerOrderNumber = Clip(input.CustomerOrderNumber, 64),
            IssuedAt = input.IssuedAt,
            PaymentMethod = Clip(input.PaymentMethod, 16),
            DueDate = input.DueDate,
            PriceBasis = input.PriceBasis,
            NetTotal = input.NetTotal,
            VatTotal = input.VatTotal,
            GrossTotal = input.GrossTotal,
            ToPay = input.GrossTotal,
            KsefNumber = Clip(input.KsefNumber, 64),
            SplitPayment = input.SplitPayment,
            SplitPaymentChosen = input.SplitPayment,
            KsefDate = input.KsefDate,
            ExemptionBasis = Clip(input.ExemptionBasis, 256),
            IssuedBy = Clip(input.IssuedBy, 64),
            Notes = Clip(input.Notes, 2000),
            CorrectedNumber = Clip(input.CorrectedNumber, SalesDocument.MaxFiscalNumber),
            CorrectedDocumentId = correctedDocumentId,
            OriginalDocumentId = originalDocumentId,
        };
        // Each imported line is numbered by Add in input order; the document totals are not
        // recomputed from them.
        foreach (var line in input.Lines) document.Add(new SalesDocumentLine(line));
        return document;
    }

    /// <summary>Dokument wystawiony poza programem: pozycje i sumy liczone jak zwykle, dokument poza KSeF programu.</summary>
    public static SalesDocument External(
        DocumentHeader header,
        IReadOnlyCollection<DocumentLineInput> lines,
        string? ksefNumber,
        string? fiscalPrinterNumber,
        string? notes)
    {
        // Only invoices and receipts can be recorded as external.
        RequireSale(header.Type);
        if (lines.Count == 0) throw new DomainException("order_has_no_lines");
        // Create runs before the line check, so header errors such as a missing customer surface
        // first.
        var document = Create(header);
        // Lines are priced on the document's basis and totalled as for any issued sale, including
        // conversion to PLN.
        document.AddLines(lines.Select(l => (document.Price(l), l.CustomFields)).ToList());
        // Marks the document as archived and outside KSeF; no issued event is raised on this path.
        document.ArchiveSource = "External"; document.OutsideKsef = true;
        document.ToPay = document.GrossTotal;
        document.Notes = Clip(notes, 2000);
        // Numer KSeF podany przez operatora — tylko dla faktury.
        if (header.Type == SalesDocumentType.Invoice && !string.IsNullOrWhiteSpace(ksefNumber))
        {
            // Both the number and its date come from the same operator input through KsefNumbers.
            document.KsefNumber = KsefNumbers.Normalize(ksefNumber);
            document.KsefDate = KsefNumbers.Date(ksefNumber);
        }
        // Paragon zewnętrzny: numer dokumentu jako numer fiskalny.
        if (header.Type == SalesDocumentType.Receipt)
            document.RecordFiscalReceipt(document.Number, fiscalPrinterNumber);
        return document;
    }

    public Guid? OrderId { get; private set; }
    public string? OrderNumber { get; private set; }
    public string? CustomerOrderNumber { get; private set; }
    /// <summary>Podstawa zwolnienia z VAT (§106e ust. 1 pkt 6) — wymagana, gdy na fakturze jest pozycja stawki zw.</summary>
    public string? ExemptionBasis { get; private set; }
    /// <summary>
    /// Set by archive, external, receipt and consumer-invoice rules; ChangeIssued can recompute it
    /// for invoices not settled by receipt.
    /// </summary>
    public bool OutsideKsef { get; private set; }

    /// <summary>
    /// Only sets the flag; nothing in this class clears it except the recalculation in
    /// ChangeIssued.
    /// </summary>
    public void ExcludeFromKsef() => OutsideKsef = true;

    /// <summary>
    /// Effective flag, always kept equal to SplitPaymentChosen or SplitPaymentRequired by the
    /// setters below.
    /// </summary>
    public bool SplitPayment { get; private set; }
    /// <summary>Mechanizm podzielonej płatności wymagany przepisami (§108a) — niezależnie od wyboru.</summary>
    public bool SplitPaymentRequired { get; private set; }
    /// <summary>Mechanizm podzielonej płatności wybrany dobrowolnie.</summary>
    public bool SplitPaymentChosen { get; private set; }

    /// <summary>
    /// Choosing split payment on any type other than invoice or advance invoice is silently turned
    /// into false instead of throwing.
    /// </summary>
    public void ChooseSplitPayment(bool chosen)
    {
        // MPP tylko na fakturze i fakturze zaliczkowej.
        if (chosen && Type is not (SalesDocumentType.Invoice or SalesDocumentType.AdvanceInvoice)) chosen = false;
        SplitPaymentChosen = chosen;
        // The requirement still keeps split payment on when the choice is off.
        SplitPayment = SplitPaymentChosen || SplitPaymentRequired;
    }

    /// <summary>
    /// Unlike ChooseSplitPayment, this does not check the document type.
    /// </summary>
    internal void SetSplitPaymentRequired(bool required)
    {
        // Recomputes the effective flag with the same rule as ChooseSplitPayment.
        SplitPaymentRequired = required;
        SplitPayment = SplitPaymentChosen || SplitPaymentRequired;
    }

    /// <summary>
    /// Corrections copy all three flags from the document they correct, so the split-payment state
    /// does not depend on the new header.
    /// </summary>
    private void TakeSplitPayment(SalesDocument corrected)
    {
        // Copied directly rather than recomputed, to keep the corrected document's combination
        // unchanged.
        SplitPayment = corrected.SplitPayment;
        SplitPaymentRequired = corrected.SplitPaymentRequired;
        SplitPaymentChosen = corrected.SplitPaymentChosen;
    }

    /// <summary>Faktura końcowa rozliczająca zaliczki.</summary>
    public bool SettlesAdvances => AdvanceSettlement is { } json
        && JsonSerializer.Deserialize<AdvanceSettlementDto>(json)?.Advances?.Count > 0;
    /// <summary>Dokument rozliczany paragonem — poza KSeF.</summary>
    public bool ToReceipt { get; private set; }

    /// <summary>
    /// Settles the document by receipt; ChangeIssued then leaves OutsideKsef alone because it
    /// checks ToReceipt first.
    /// </summary>
    public void MarkToReceipt()
    {
        ToReceipt = true;
        OutsideKsef = true;
    }

    /// <summary>Faktura bez NIP nabywcy — zostaje poza KSeF.</summary>
    public bool IsConsumerInvoice =>
        Type is SalesDocumentType.Invoice or SalesDocumentType.AdvanceInvoice
            or SalesDocumentType.AdvanceCorrection or SalesDocumentType.Correction
        && string.IsNullOrWhiteSpace(CustomerTaxId);

    /// <summary>
    /// Only ever switches to outside, never back; archived documents keep whatever flag they
    /// already have.
    /// </summary>
    private void KeepConsumerOutsideKsef()
    {
        if (IsConsumerInvoice && !IsArchived) OutsideKsef = true;
    }

    /// <summary>Płatności prowadzone w module sprzedaży.</summary>
    public bool PaymentsBySales { get; private set; }

    /// <summary>
    /// Switches payment handling to the sales module; PaymentsTakenOver clears it.
    /// </summary>
    public void KeepPaymentsHere() => PaymentsBySales = true;
    public void PaymentsTakenOver() => PaymentsBySales = false;

    /// <summary>
    /// Trimmed and cut to MaxFiscalNumber characters by Truncated.
    /// </summary>
    public string? FiscalNumber { get; private set; }
    public string? FiscalPrinterNumber { get; private set; }

    /// <summary>
    /// Records the fiscal receipt and raises an event only when the stored pair actually changes,
    /// so repeating the same call raises nothing.
    /// </summary>
    public void RecordFiscalReceipt(string fiscalNumber, string? printerUniqueNumber)
    {
        // Captured before the update so the comparison uses the normalised new values.
        var before = (FiscalNumber, FiscalPrinterNumber);
        FiscalNumber = Truncated(fiscalNumber);
        // A blank printer number is stored as null rather than an empty string.
        FiscalPrinterNumber = string.IsNullOrWhiteSpace(printerUniqueNumber) ? null : Truncated(printerUniqueNumber);
        // Tuple equality compares both values, so a change to either one raises the event.
        if (before != (FiscalNumber, FiscalPrinterNumber))
            Raise(new SalesFiscalReceiptRecordedEvent(Id, Number, Type, FiscalNumber, FiscalPrinterNumber) { Flags = Flags });
    }

    /// <summary>Podstawa zwolnienia — przycięta do 256 znaków, pusta jako brak.</summary>
    public void SetExemptionBasis(string? basis)
        => ExemptionBasis = string.IsNullOrWhiteSpace(basis) ? null : basis.Trim()[..Math.Min(basis.Trim().Length, 256)];
    /// <summary>
    /// Null for receipts without a customer; Create allows that only for receipts, returns and
    /// travellers' refunds.
    /// </summary>
    public Guid? CustomerId { get; private set; }
    /// <summary>
    /// A blank value makes invoice-family documents consumer invoices and keeps them outside KSeF.
    /// </summary>
    public string? CustomerTaxId { get; private set; }
    public string? CustomerAddress { get; private set; }
    /// <summary>
    /// Taken from the header's Now, not from its issue day.
    /// </summary>
    public DateTimeOffset IssuedAt { get; private set; }

    /// <summary>Odbiorca fizyczny (FA(2), Podmiot3/DaneOdbiorcy): wysyłka/serwis adresowane
    /// do kogoś innego niż nabywca, z własnym adresem — Nabywca zostaje stroną płatności.</summary>
    public string? RecipientName { get; private set; }
    /// <summary>
    /// Blank input is stored as null; otherwise trimmed.
    /// </summary>
    public string? RecipientTaxId { get; private set; }
    public string? DeliveryAddress { get; private set; }

    /// <summary>
    /// The name is required, while the tax id and address are optional.
    /// </summary>
    public void SetRecipient(string name, string? taxId, IReadOnlyList<string> addressLines)
    {
        RecipientName = Guard.NotEmpty(name, nameof(RecipientName));
        RecipientTaxId = string.IsNullOrWhiteSpace(taxId) ? null : taxId.Trim();
        // Address lines are joined with '\n'; an empty list gives null.
        DeliveryAddress = addressLines is { Count: > 0 }
            ? string.Join('\n', addressLines) : null;
    }
    /// <summary>
    /// Create falls back from the header to the customer's method and then to "Cash".
    /// </summary>
    public string PaymentMethod { get; private set; }
    public DateOnly? DueDate { get; private set; }
    /// <summary>
    /// Copied with its code from the header's point of sale at creation.
    /// </summary>
    public Guid? PointOfSaleId { get; private set; }
    /// <summary>Kod punktu sprzedaży w chwili wystawienia.</summary>
    public string? PointOfSaleCode { get; private set; }
    /// <summary>
    /// Cleared by Cancel and ClearGoodsIssue.
    /// </summary>
    public Guid? GoodsIssueId { get; private set; }
    public string? GoodsIssueNumber { get; private set; }
    /// <summary>
    /// Set together with SourceId and SourceNumber by IssueForService only, with non-empty type and
    /// number.
    /// </summary>
    public string? SourceType { get; private set; }
    public Guid? SourceId { get; private set; }
    public string? SourceNumber { get; private set; }

    /// <summary>
    /// Decides whether line prices are net or gross; DocumentCalculator, Price, Reprice and Correct
    /// all use it.
    /// </summary>
    public PriceBasis PriceBasis { get; private set; } = PriceBasis.Net;
    public VatCalculation VatCalculation { get; private set; }
    /// <summary>
    /// Copied from the order or the corrected document; this class does not use it in any
    /// calculation.
    /// </summary>
    public decimal DiscountPercent { get; private set; }
    /// <summary>
    /// Recomputed by AddLines, AddAdvanceLines and the correction factories; FromImport takes it
    /// from the input.
    /// </summary>
    public decimal NetTotal { get; private set; }
    public decimal VatTotal { get; private set; }
    /// <summary>
    /// Equals NetTotal plus VatTotal except where calculator or advance-part totals are used as
    /// given.
    /// </summary>
    public decimal GrossTotal { get; private set; }

    /// <summary>Faktura zaliczkowa: data wpływu i płatność, której dotyczy.</summary>
    public DateOnly? AdvanceReceivedOn { get; private set; }
    /// <summary>
    /// Copied from the advance invoice into its correction.
    /// </summary>
    public Guid? AdvancePaymentId { get; private set; }
    /// <summary>Dokument korygowany.</summary>
    public Guid? CorrectedDocumentId { get; private set; }
    /// <summary>
    /// Clipped to MaxFiscalNumber characters on import.
    /// </summary>
    public string? CorrectedNumber { get; private set; }
    /// <summary>Numery poprzednich faktur zaliczkowych do zlecenia.</summary>
    public string? PreviousAdvanceNumbers { get; private set; }
    /// <summary>Zlecenie na moment zaliczki — stan wydruku nie zależy od tego, co z nim stało się dalej.</summary>
    public string? OrderSnapshot { get; private set; }
    /// <summary>Rozliczenie zaliczek i płatności na fakturze końcowej (JSON).</summary>
    public string? AdvanceSettlement { get; private set; }
    /// <summary>Do zapłaty: brutto minus rozliczone zaliczki i wcześniejsze płatności.</summary>
    public decimal ToPay { get; private set; }
    /// <summary>Dokument pierwotny, do którego odnosi się korekta.</summary>
    public Guid? OriginalDocumentId { get; private set; }
    /// <summary>
    /// JSON CorrectionDto with the before and after line states; Correction and LineStates read it
    /// back.
    /// </summary>
    public string? CorrectionData { get; private set; }
    /// <summary>
    /// Truncated to 200 characters by RecordStockReturn and cleared by Cancel.
    /// </summary>
    public Guid? StockReturnId { get; private set; }
    public string? StockReturnNumber { get; private set; }

    /// <summary>
    /// Controls whether the issued event carries CorrectedDocumentId; advance corrections are not
    /// included here.
    /// </summary>
    public bool IsCorrection => Type is SalesDocumentType.Correction or SalesDocumentType.ReceiptReturn or SalesDocumentType.SyvarioRefund;
    /// <summary>
    /// Imported advance documents raise no issued event.
    /// </summary>
    public bool IsAdvanceDocument => Type is SalesDocumentType.AdvanceInvoice or SalesDocumentType.AdvanceCorrection;
    /// <summary>
    /// Read through NumberedLines, while every change goes through _lines.
    /// </summary>
    public IReadOnlyList<SalesDocumentLine> Lines => NumberedLines.InOrder(_lines);

    /// <summary>
    /// Issues an invoice or receipt for an order's billed quantities, with optional advance and
    /// payment settlement that lowers ToPay.
    /// </summary>
    public static SalesDocument IssueForOrder(
        DocumentHeader header,
        SalesOrder order,
        IReadOnlyDictionary<Guid, string> productNames,
        IReadOnlyDictionary<Guid, string>? lineFields = null,
        AdvanceSettlementDto? settlement = null)
    {
        // Checked on the caller's header type before the order values are merged in.
        RequireSale(header.Type);
        // The order's price basis, VAT method and discount always win; payment method, due date
        // and order number come from the header when given. For example, an issue day plus 14 term
        // days gives the due date when the header has none.
        var header2 = header with { Basis = order.PriceBasis, Vat = order.VatCalculation, DiscountPercent = order.DiscountPercent,
            PaymentMethod = header.PaymentMethod ?? order.PaymentMethod,
            DueDate = header.DueDate ?? header.IssueDay.AddDays(order.PaymentTermDays),
            CustomerOrderNumber = header.CustomerOrderNumber ?? order.CustomerOrderNumber };
        // A customer and due date are still validated by Create against the merged header.
        var document = Create(header2);
        document._paidAmount = header.PaidAmount;
        document.OrderId = order.Id;
        document.OrderNumber = order.Number;
        document.RecipientName = order.RecipientName;
        document.RecipientTaxId = order.RecipientTaxId;
        document.DeliveryAddress = order.DeliveryAddress;
        // Lines without a billed quantity are skipped. A blank line name falls back to the product
        // name dictionary and then to "?".
        var lines = order.Lines.Where(l => l.BilledQuantity > 0).Select(l =>
            (PricedLine.Of(l.ProductId, string.IsNullOrWhiteSpace(l.Name) ? productNames.GetValueOrDefault(l.ProductId, "?") : l.Name,
                l.Description, l.BilledQuantity, l.ListPrice, l.DiscountPercent, l.VatRate, order.PriceBasis, l.VatCode)
            with { PriceSourceKind = l.PriceSourceKind, PriceSourceText = l.PriceSourceText }, lineFields?.GetValueOrDefault(l.Id))).ToList();
        document.AddLines(lines);
        // Advances above the new gross total throw, so the final invoice can settle at most its
        // own value.
        if (settlement?.AdvancesGross is { } advancesGross && advancesGross > document.GrossTotal)
            throw new DomainException("order_advances_exceed_invoice", settlement.AdvancesGross, document.GrossTotal);
        // Settlement is stored only when it has advances or payments. Otherwise AdvanceSettlement
        // stays null and Complete sets ToPay to the full gross.
        if (settlement is { Advances.Count: > 0 } or { Payments.Count: > 0 })
        {
            document.AdvanceSettlement = JsonSerializer.Serialize(settlement);
            // For example, gross 1000 with advances 300 and payments 200 leaves 500 to pay; more
            // than the gross floors at 0.
            document.ToPay = Math.Max(0m, document.GrossTotal - settlement.AdvancesGross - settlement.PaymentsGross);
        }
        // Complete keeps this ToPay because AdvanceSettlement is now set.
        return document.Complete();
    }

    /// <summary>Faktura zaliczkowa do zlecenia: kwota wpłaty rozbita na stawki VAT pozycji zlecenia.</summary>
    public static SalesDocument IssueAdvance(DocumentHeader header, SalesOrder order, decimal amount,
        DateOnly receivedOn, Guid paymentId,
        IReadOnlyList<string> previousNumbers, string lineName)
    {
        // A zero or negative payment is rejected before anything is built.
        if (amount <= 0) throw new DomainException("advance_amount_invalid");
        // The type is forced to advance invoice with gross pricing and due on the issue day,
        // whatever the caller's header says.
        var header2 = header with { Type = SalesDocumentType.AdvanceInvoice, Basis = PriceBasis.Gross, DueDate = header.IssueDay };
        var document = Create(header2);
        document.OrderId = order.Id;
        document.OrderNumber = order.Number;
        document.CustomerOrderNumber = order.CustomerOrderNumber;
        document.AdvanceReceivedOn = receivedOn;
        document.AdvancePaymentId = paymentId;
        document.PreviousAdvanceNumbers = previousNumbers.Count > 0 ? string.Join(", ", previousNumbers) : null;
        // Freezes the order as JSON so the advance keeps the order state of this moment.
        document.OrderSnapshot = Snapshot(order);
        // Distributes the paid amount over the VAT rates of the order lines according to their
        // gross values, through AdvanceRules.
        var parts = AdvanceRules.Split(amount, order.Lines.Select(l => (l.VatRate, l.VatCode, l.GrossValue)).ToList());
        document.AddAdvanceLines(lineName, parts);
        // Complete is not called on this path, so ToPay, the KSeF rule and the event are handled
        // here.
        document.ToPay = 0m; // wpłata już ją rozliczyła
        // The advance's own event is raised below instead of SalesDocumentIssuedEvent.
        document.KeepConsumerOutsideKsef();
        // Zaliczka ma własne zdarzenie wystawienia.
        document.Raise(new SalesAdvanceInvoiceIssuedEvent(document.Id, document.Number, order.Id, paymentId, document.CustomerTaxId));
        return document;
    }

    /// <summary>Korekta faktury zaliczkowej: zwrócona kwota brutto jako ujemne pozycje wg stawek zaliczki.</summary>
    public static SalesDocument CorrectAdvance(DocumentHeader header, SalesDocument advance,
        decimal refundedGross, string lineName)
    {
        // Only an advance invoice can be corrected this way, and only by a positive refund.
        if (advance.Type != SalesDocumentType.AdvanceInvoice || refundedGross <= 0)
            throw new DomainException("advance_correction_invalid");
        // The header type, basis and due date are forced just as for the advance itself.
        var header2 = header with { Type = SalesDocumentType.AdvanceCorrection, Basis = PriceBasis.Gross,
            DueDate = header.IssueDay };
        var document = Create(header2);
        document.OrderId = advance.OrderId;
        document.OrderNumber = advance.OrderNumber;
        document.CustomerOrderNumber = advance.CustomerOrderNumber;
        // The correction's issue day is used as the received date, not the advance's date.
        document.AdvanceReceivedOn = header.IssueDay;
        document.AdvancePaymentId = advance.AdvancePaymentId;
        document.CorrectedDocumentId = advance.Id;
        document.CorrectedNumber = advance.Number;
        document.OrderSnapshot = advance.OrderSnapshot;
        // Split payment follows the advance rather than the header.
        document.TakeSplitPayment(advance);
        // Splits the refund over the advance's lines by their gross and negates every part, so the
        // correction lines and totals are negative.
        var back = AdvanceRules.Split(refundedGross, advance.Lines.Select(l =>
            (l.VatRate, l.VatCode, l.NetValue + l.VatValue)).ToList())
            .Select(p => new AdvancePart(p.VatRate, -p.Net, -p.Vat, -p.Gross, p.VatCode)).ToList();
        // Totals come from the negated parts, so GrossTotal is minus the refunded amount.
        document.AddAdvanceLines(lineName, back);
        document.ToPay = 0m;
        document.KeepConsumerOutsideKsef();
        // An advance settled by receipt keeps its correction outside KSeF as well. No issued event
        // is raised here.
        if (advance.ToReceipt) document.MarkToReceipt();
        return document;
    }

    /// <summary>Korekta faktury albo zwrot do paragonu: pozycje korekty to różnice względem stanu przed korektą.</summary>
    public static SalesDocument Correct(
        DocumentHeader header,
        SalesDocument corrected,
        SalesDocument original,
        IReadOnlyList<CorrectionLineState> before,
        IReadOnlyCollection<CorrectionLineRequest> changes,
        CorrectionReason reason,
        string? reasonText,
        string? personName)
    {
        // A receipt return must correct a receipt; a correction must correct an invoice. Other
        // pairs, or any other header type, throw.
        var isReturn = header.Type == SalesDocumentType.ReceiptReturn;
        if (header.Type is not (SalesDocumentType.Correction or SalesDocumentType.ReceiptReturn)
            || original.Type != (isReturn ? SalesDocumentType.Receipt : SalesDocumentType.Invoice))
            throw new DomainException("correction_not_allowed", corrected.Number);
        // Final invoices that settled advances cannot be corrected here; a payments-only
        // settlement does not block it.
        if (original.SettlesAdvances) throw new DomainException("correction_final_invoice", original.Number);
        var text = Clip(reasonText, 256);
        // The "other" reason needs a non-blank text after Clip.
        if (reason == CorrectionReason.Other && text is null) throw new DomainException("correction_reason_required");
        // ToDictionary throws on duplicate LineNo values in the prior state.
        var byNo = before.ToDictionary(l => l.LineNo);
        // Every change must name an existing line, and at most once.
        if (changes.Any(c => !byNo.ContainsKey(c.LineNo)) || changes.GroupBy(c => c.LineNo).Any(g => g.Count() > 1))
            throw new DomainException("correction_line_unknown");
        // Prices are compared and recalculated on the corrected document's basis, net or gross.
        var basis = corrected.PriceBasis;
        // Builds one tuple per prior line: the state, then the new quantity, price, VAT rate and
        // VAT code, with unchanged lines carrying their old values.
        var computed = before.Select(b =>
        {
            // Lines without a request keep their quantity, price, rate and code.
            var change = changes.FirstOrDefault(c => c.LineNo == b.LineNo);
            if (change is null) return (b, b.Quantity, Price(b), b.VatRate, CodeOf(b));
            // A VAT rate must lie in 0–100, and quantity and price cannot be negative.
            if (change.Quantity < 0 || change.Price < 0 || change.VatRate is < 0 or > 100) throw new DomainException("document_invalid_line");
            var code = DictionaryRules.VatCodeOf(change.VatCode, change.VatRate);
            // A return may only lower the quantity: a different price, rate or code, or a higher
            // quantity, throws with the line name.
            if (isReturn && (change.Price != Price(b) || change.VatRate != b.VatRate || code != CodeOf(b) || change.Quantity > b.Quantity))
                throw new DomainException("return_only_quantity", b.Name);
            return (b, change.Quantity, change.Price, change.VatRate, code);
        }).ToList();
        // Picks the price that matches the basis, so comparisons and recalculation use the same
        // side.
        decimal Price(CorrectionLineState line) => basis == PriceBasis.Net ? line.NetPrice : line.GrossPrice;
        // The whole line set is recalculated with the corrected document's VAT method, so
        // result.Lines[i] matches computed[i].
        var result = DocumentCalculator.Calculate(
            computed.Select(w => new CalculationLine(w.Item2, w.Item3, w.Item4, w.Item5)).ToList(),
            basis, corrected.VatCalculation);
        // Unchanged lines keep the same state instance, so they compare equal to before. Changed
        // lines get the new price on the basis side, the other side converted, and the
        // recalculated values.
        var after = computed.Select((w, i) =>
            w.Item2 == w.Item1.Quantity && w.Item3 == Price(w.Item1) && w.Item4 == w.Item1.VatRate
            && w.Item5 == CodeOf(w.Item1) ? w.Item1 : w.Item1 with
            {
                Quantity = w.Item2,
                NetPrice = basis == PriceBasis.Net ? w.Item3 : DocumentCalculator.Convert(w.Item3, w.Item4, PriceBasis.Gross),
                GrossPrice = basis == PriceBasis.Gross ? w.Item3 : DocumentCalculator.Convert(w.Item3, w.Item4, PriceBasis.Net),
                VatRate = w.Item4, VatCode = w.Item5,
                NetValue = result.Lines[i].NetValue, VatValue = result.Lines[i].VatValue,
            }).ToList();
        // Record equality across all lines means the requests changed nothing, which is rejected.
        if (after.SequenceEqual(before)) throw new DomainException("correction_no_change");
        // Create still gets the header customer, so CustomerId comes from it; name, tax id and
        // address are overwritten from the corrected document below.
        var document = Create(header with
        {
            Basis = basis,
            Vat = corrected.VatCalculation,
            PaymentMethod = header.PaymentMethod ?? corrected.PaymentMethod,
        });
        // The buyer data printed on the correction comes from the corrected document, not from the
        // current customer record.
        document.CustomerName = corrected.CustomerName;
        document.CustomerTaxId = corrected.CustomerTaxId;
        document.CustomerAddress = corrected.CustomerAddress;
        // Zwrot do paragonu bez kontrahenta: nazwa osoby zwracającej zastępuje nabywcę.
        if (isReturn && !corrected.CustomerId.HasValue && Clip(personName, 200) is { } walkInName)
            document.CustomerName = walkInName;
        // Order and recipient links are inherited unchanged from the corrected document.
        document.OrderId = corrected.OrderId;
        document.OrderNumber = corrected.OrderNumber;
        document.CustomerOrderNumber = corrected.CustomerOrderNumber;
        // Odbiorca z dokumentu korygowanego.
        document.RecipientName = corrected.RecipientName;
        document.RecipientTaxId = corrected.RecipientTaxId;
        document.DeliveryAddress = corrected.DeliveryAddress;
        // Not set by Create here, since the header passed in does not override its discount.
        document.DiscountPercent = corrected.DiscountPercent;
        document.CorrectedDocumentId = corrected.Id;
        document.CorrectedNumber = corrected.Number;
        document.OriginalDocumentId = original.Id;
        // Mechanizm podzielonej płatności jak w dokumencie korygowanym.
        document.TakeSplitPayment(corrected);
        // Pozycje korekty: różnica przy tej samej stawce, inaczej storno dawnej pozycji i nowa pozycja.
        for (var i = 0; i < computed.Count; i++)
        {
            // before and after share indexes with computed, so position i is the same line in all
            // three.
            var before2 = before[i];
            var changed = after[i];
            // Unchanged lines produce no correction line.
            if (changed == before2) continue;
            // Same rate and code gives one difference line. For example, quantity 5→3 with net
            // 100→60 adds quantity -2 and net -40.
            if (changed.VatRate == before2.VatRate && CodeOf(changed) == CodeOf(before2))
                document.Add(new SalesDocumentLine(changed,
                    changed.Quantity - before2.Quantity, changed.NetValue - before2.NetValue,
                    changed.VatValue - before2.VatValue));
            else
            {
                // A rate or code change reverses the whole old line and adds the new line in full.
                document.Add(new SalesDocumentLine(before2, -before2.Quantity, -before2.NetValue, -before2.VatValue));
                document.Add(new SalesDocumentLine(changed, changed.Quantity, changed.NetValue, changed.VatValue));
            }
        }
        // Totals are sums of the difference lines, so they can be negative.
        document.NetTotal = document._lines.Sum(l => l.NetValue);
        document.VatTotal = document._lines.Sum(l => l.VatValue);
        document.GrossTotal = document.NetTotal + document.VatTotal;
        // Compares only the currency code; a PLN correction of a PLN document matches because both
        // are null.
        if (header.Rate?.Currency != corrected.Currency)
            throw new DomainException("correction_currency", corrected.Currency ?? "PLN");
        // The lines are calculated in the document currency and converted here with the header
        // rate, after the currency check.
        document.ToBaseCurrency();
        // Stores the full before and after states, which LineStates returns for any later
        // correction of this one.
        document.CorrectionData = JsonSerializer.Serialize(new CorrectionDto(reason, text, original.Id, original.Number,
            original.IssuedAt, corrected.Id, corrected.Number, corrected.IssuedAt, before, after)
        { PersonName = isReturn ? Clip(personName, 200) : null,
          CorrectedKsefNumber = corrected.IsArchived ? corrected.KsefNumber : null,
          CorrectedOutside = corrected.IsArchived });
        // A receipt return must lower the total, and the refund counts as its paid amount.
        if (isReturn)
        {
            if (document.GrossTotal >= 0) throw new DomainException("correction_no_change");
            // For example, gross -50 gives a paid amount of 50, which passes Complete's 0 to
            // |gross| check.
            document._paidAmount = -document.GrossTotal;
        }
        // ToPay becomes the negative gross because no advance settlement is set.
        return document.Complete();
    }

    /// <summary>Korekta paragonu przy zwrocie VAT podróżnym: wywiezione ilości przechodzą na stawkę zerową —
    /// storno dotychczasowej pozycji i nowa pozycja bez VAT; zwrócona kwota jest zapłacona poza programem.</summary>
    public static SalesDocument CorrectToSyvario(DocumentHeader header, SalesDocument corrected,
        SalesDocument original, IReadOnlyList<CorrectionLineState> before,
        IReadOnlyDictionary<int, decimal> exported, string vatCode, string? reasonText, decimal refunded)
    {
        // Tylko do paragonu i bez waluty obcej.
        if (header.Type != SalesDocumentType.SyvarioRefund
            || original.Type != SalesDocumentType.Receipt
            || corrected.Currency is not null)
            throw new DomainException("correction_not_allowed", corrected.Number);
        // Post-correction states: reduced or untouched lines first, with the new zero-rated lines
        // appended after them.
        var now = new List<CorrectionLineState>();
        var front = new List<CorrectionLineState>();
        // New lines continue numbering after the highest existing LineNo; an empty prior state
        // starts at 1.
        var number = before.Count == 0 ? 1 : before.Max(b => b.LineNo) + 1;
        var document = Create(header with
        {
            Basis = corrected.PriceBasis,
            Vat = corrected.VatCalculation,
            PaymentMethod = header.PaymentMethod ?? corrected.PaymentMethod,
        });
        // Exported quantities above a line's quantity are capped at it. Missing entries count as
        // zero, and lines already at a zero rate are left as they are.
        foreach (var line in before)
        {
            var qty = exported.TryGetValue(line.LineNo, out var e) ? Math.Min(e, line.Quantity) : 0m;
            if (qty <= 0 || line.VatRate == 0)
            {
                now.Add(line);
                continue;
            }
            // A full export moves the stored values exactly; a partial one splits them
            // proportionally to 2 places.
            var whole = qty == line.Quantity;
            // For example, quantity 3 with net 100.00, VAT 23.00 and 1 exported gives net 33.33
            // and VAT 7.67, leaving 2 at 66.67 and 15.33.
            var net = whole ? line.NetValue : decimal.Round(line.NetValue * qty / line.Quantity, 2, MidpointRounding.AwayFromZero);
            var vat = whole ? line.VatValue : decimal.Round(line.VatValue * qty / line.Quantity, 2, MidpointRounding.AwayFromZero);
            now.Add(line with { Quantity = line.Quantity - qty, NetValue = line.NetValue - net, VatValue = line.VatValue - vat });
            // The moved quantity becomes a new zero-rate line where gross price equals net price
            // and VAT is 0.
            var next = line with
            {
                LineNo = number++,
                Quantity = qty,
                GrossPrice = line.NetPrice,
                VatRate = 0,
                VatCode = vatCode,
                NetValue = net,
                VatValue = 0,
            };
            // Kept apart so the new lines end up after all the existing ones in the after state.
            front.Add(next);
            // Reverses the exported share at the old rate and re-adds it at zero, so net nets out
            // and gross falls by the VAT; in the example gross is -7.67.
            document.Add(new SalesDocumentLine(line, -qty, -net, -vat));
            document.Add(new SalesDocumentLine(next, qty, net, 0));
        }
        // Nothing exported on taxable lines means no correction.
        if (front.Count == 0) throw new DomainException("correction_no_change");
        now.AddRange(front);
        // Unlike Correct, the customer id is also copied from the corrected receipt.
        document.CustomerId = corrected.CustomerId;
        document.CustomerName = corrected.CustomerName;
        document.CustomerTaxId = corrected.CustomerTaxId;
        document.CustomerAddress = corrected.CustomerAddress;
        document.CorrectedDocumentId = corrected.Id;
        document.CorrectedNumber = corrected.Number;
        document.OriginalDocumentId = original.Id;
        // Totals are sums of the storno and new line pairs.
        document.NetTotal = document._lines.Sum(l => l.NetValue);
        document.VatTotal = document._lines.Sum(l => l.VatValue);
        document.GrossTotal = document.NetTotal + document.VatTotal;
        // Always a no-op here: a SyvarioInvoice header cannot carry a rate, since Create rejects
        // it, so ExchangeRate stays null.
        document.ToBaseCurrency();
        // There is no reason code here; the text is stored with the "other" reason.
        var reason = Clip(reasonText, 256);
        document.CorrectionData = JsonSerializer.Serialize(new CorrectionDto(
            CorrectionReason.Other, reason, original.Id, original.Number, original.IssuedAt,
            corrected.Id, corrected.Number, corrected.IssuedAt, before, now));
        // The refund document is issued without printing.
        document._withoutPrint = true;
        // The amount paid elsewhere cannot exceed the VAT given back; with gross -7.67, a refund
        // of 10 is capped to 7.67.
        document._paidElsewhere = Math.Clamp(refunded, 0m, -document.GrossTotal);
        // _paidAmount stays 0, so Complete's paid checks pass.
        return document.Complete();
    }

    public void RecordStockReturn(Guid movementId, string movementNumber)
    {
        StockReturnId = movementId;
        // Stored without trimming, cut to 200 characters.
        StockReturnNumber = movementNumber.Length > 200 ? movementNumber[..200] : movementNumber;
    }

    /// <summary>
    /// A correction returns its stored after state. Otherwise states are built from the lines
    /// numbered from 1, preferring amounts in the document currency, so corrections compare in the
    /// same currency that Correct calculates in.
    /// </summary>
    public IReadOnlyList<CorrectionLineState> LineStates() =>
        Correction()?.After ?? Lines.Select((l, i) => new CorrectionLineState(
            i + 1, l.ProductId, l.ProductName, l.Description, l.Quantity,
            l.CurrencyNetPrice ?? l.NetPrice, l.CurrencyGrossPrice ?? l.GrossPrice, l.VatRate,
            l.CurrencyNetValue ?? l.NetValue, l.CurrencyVatValue ?? l.VatValue, l.VatCode)
        { Gtu = l.Gtu, Cn = l.Cn, Pkwiu = l.Pkwiu, Annex15 = l.Annex15 }).ToList();

    /// <summary>
    /// Deserialised on each call; null for documents that are not corrections.
    /// </summary>
    public CorrectionDto? Correction() => CorrectionData is null
        ? null : JsonSerializer.Deserialize<CorrectionDto>(CorrectionData);

    /// <summary>
    /// Resolves the effective VAT code from code and rate, so states with equal results compare
    /// equal in Correct.
    /// </summary>
    private static string CodeOf(CorrectionLineState line) => DictionaryRules.VatCodeOf(line.VatCode, line.VatRate);

    /// <summary>Wartość przycięta i obcięta do limitu znaków; pusta jako brak.</summary>
    private static string? Clip(string? value, int max)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim()[..Math.Min(value.Trim().Length, max)];

    /// <summary>
    /// Assigns the next number, so numbers follow the insertion order.
    /// </summary>
    private void Add(SalesDocumentLine line)
    {
        line.No = _lines.Count + 1;
        _lines.Add(line);
    }

    /// <summary>
    /// Totals come straight from the parts, including gross, and nothing is converted here.
    /// </summary>
    private void AddAdvanceLines(string name, IReadOnlyList<AdvancePart> parts)
    {
        foreach (var part in parts) Add(new SalesDocumentLine(name, part));
        NetTotal = parts.Sum(p => p.Net);
        VatTotal = parts.Sum(p => p.Vat);
        GrossTotal = parts.Sum(p => p.Gross);
    }

    /// <summary>
    /// The order number, lines and totals are serialised, and blank line names become "?".
    /// </summary>
    private static string Snapshot(SalesOrder order) => JsonSerializer.Serialize(new OrderSnapshotDto(order.Number,
        [.. order.Lines.Select(l => new OrderSnapshotLine(string.IsNullOrEmpty(l.Name) ? "?" : l.Name,
            l.Quantity, l.NetPrice, l.NetValue, l.VatRate, l.VatValue, l.GrossValue, l.VatCode))],
        order.NetTotal, order.VatTotal, order.GrossTotal));

    /// <summary>
    /// Only Invoice and Receipt count as sales here; all other types throw document_type_not_sale.
    /// </summary>
    private static void RequireSale(SalesDocumentType type)
    {
        if (type is not (SalesDocumentType.Invoice or SalesDocumentType.Receipt))
        {
            throw new DomainException("document_type_not_sale");
        }
    }

    /// <summary>Sprzedaż bez przypisanego zlecenia — faktura albo paragon.</summary>
    public static SalesDocument IssueDirect(DocumentHeader header, IReadOnlyCollection<DocumentLineInput> lines)
    {
        // Checks come in this order: type, then header via Create, then duplicate products, then
        // an empty list.
        RequireSale(header.Type);
        var document = Create(header);
        document._paidAmount = header.PaidAmount;
        // The same product may appear only once; IssueForService has no such check.
        if (lines.GroupBy(l => l.ProductId).Any(g => g.Count() > 1)) throw new DomainException("order_duplicate_product");
        if (lines.Count <= 0) throw new DomainException("order_has_no_lines");
        // AddLines returns the document so Complete can run right after, raising the issued event.
        return document.AddLines(lines.Select(l => (document.Price(l), l.CustomFields)).ToList()).Complete();
    }

    /// <summary>Dokument do dokumentu źródłowego z innego modułu, z rozliczeniami do potrącenia.</summary>
    public static SalesDocument IssueForService(DocumentHeader header, IReadOnlyCollection<DocumentLineInput> lines,
        string sourceType, Guid sourceId, string sourceNumber, IReadOnlyList<Guid>? offsets = null)
    {
        // Issues a sale tied to a source document from another module, with optional settlements
        // to offset.
        RequireSale(header.Type);
        var document = Create(header);
        document._paidAmount = header.PaidAmount;
        // Null becomes an empty list, so the event always has a list.
        document._offsets = offsets ?? [];
        // Both source type and number must be non-empty; the id is taken as given.
        document.SourceType = Guard.NotEmpty(sourceType, nameof(SourceType));
        document.SourceId = sourceId;
        document.SourceNumber = Guard.NotEmpty(sourceNumber, nameof(SourceNumber));
        // Checked after the source fields, so a missing source text throws before an empty line
        // list does.
        if (lines.Count <= 0) throw new DomainException("order_has_no_lines");
        return document.AddLines(lines.Select(l => (document.Price(l), l.CustomFields)).ToList()).Complete();
    }

    /// <summary>
    /// Silent update; ChangeNotes does the same and also raises an event.
    /// </summary>
    public void SetNotes(string? notes) => Notes = CheckedNotes(notes);

    /// <summary>
    /// Notes pass through CheckedNotes, so an overlong value throws before the event is raised.
    /// </summary>
    public void ChangeNotes(string? notes)
    {
        SetNotes(notes);
        Raise(new SalesDocumentNotesChangedEvent(Id, Number));
    }

    /// <summary>
    /// Cancellation timestamp; a non-null value is what IsCancelled tests.
    /// </summary>
    public DateTimeOffset? CancelledAt { get; private set; }
    public string? CancelledBy { get; private set; }
    public string? CancelReason { get; private set; }
    public bool IsCancelled => CancelledAt is not null;

    /// <summary>
    /// Cancels the document once; a second call throws in EnsureNotCancelled before any state
    /// changes.
    /// </summary>
    public void Cancel(string reason, string by, DateTimeOffset now)
    {
        EnsureNotCancelled();
        // Blank or null reasons throw before any field is set; longer reasons are cut to 500
        // characters.
        CancelReason = (reason ?? "").Trim() is { Length: > 0 } r ? r[..Math.Min(r.Length, 500)] : throw new DomainException("document_cancel_reason");
        CancelledAt = now;
        CancelledBy = by;
        // Stock movement links are dropped on cancellation.
        GoodsIssueId = null;
        GoodsIssueNumber = null;
        StockReturnId = null;
        StockReturnNumber = null;
        // The last argument distinguishes cancellation (false) from deletion (true).
        Raise(new SalesDocumentCancelledEvent(Id, Number, Type, IssuedAt, OrderId, false));
    }

    /// <summary>
    /// Changes no state; it only raises the cancelled event flagged as a deletion.
    /// </summary>
    public void Delete() => Raise(new SalesDocumentCancelledEvent(Id, Number, Type, IssuedAt, OrderId, true));

    /// <summary>
    /// Guard for operations that must not touch a cancelled document.
    /// </summary>
    public void EnsureNotCancelled()
    {
        if (IsCancelled) throw new DomainException("document_cancelled", Number);
    }

    /// <summary>
    /// Normalises first and then measures, so the 2000 limit applies to the normalised text, and
    /// longer text is rejected rather than cut.
    /// </summary>
    internal static string? CheckedNotes(string? notes)
    {
        var normalized = SalesDocumentNotes.Normalize(notes);
        if (normalized?.Length > 2000) throw new DomainException("document_notes_too_long", 2000);
        return normalized;
    }

    /// <summary>
    /// Drops only the goods issue link, leaving the stock return link in place.
    /// </summary>
    public void ClearGoodsIssue()
    {
        GoodsIssueId = null;
        GoodsIssueNumber = null;
    }

    /// <summary>Zmiana wystawionego dokumentu: kontrahent, płatność, termin i pozycje.</summary>
    public void ChangeIssued(
        Customer? customer,
        string? paymentMethod,
        DateOnly? dueDate,
        DateOnly issueDay,
        IReadOnlyList<(PricedLine Line, string? Fields)> lines)
    {
        // Only invoices and receipts can be edited, and invoices still need a customer.
        RequireSale(Type);
        if (Type == SalesDocumentType.Invoice && customer is null) throw new DomainException("invoice_requires_customer");
        if (lines.Count == 0) throw new DomainException("order_has_no_lines");
        // Due date falls back to the explicit value, then the customer's term from issueDay, then
        // the current due date, then issueDay itself.
        var due = dueDate ?? customer?.DueDate(issueDay) ?? DueDate ?? issueDay;
        if (due < issueDay) throw new DomainException("document_due_before_issue");
        // All customer fields are replaced together, so a null customer clears them and leaves an
        // empty name.
        CustomerId = customer?.Id;
        CustomerName = customer?.Name ?? "";
        CustomerTaxId = customer?.TaxId;
        CustomerAddress = customer?.AddressText();
        // For invoices not settled by receipt, KSeF exclusion is recomputed both ways from the new
        // customer's tax id.
        if (!ToReceipt && Type == SalesDocumentType.Invoice) OutsideKsef = IsConsumerInvoice;
        // A null payment method keeps the current one.
        PaymentMethod = paymentMethod ?? PaymentMethod;
        DueDate = due;
        // The old lines are dropped and the new ones are numbered from 1 and totalled again,
        // including conversion to PLN.
        _lines.Clear();
        AddLines(lines);
        // With a stored settlement, ToPay is the new gross minus advances and payments, floored at
        // 0; otherwise it is the full gross.
        ToPay = AdvanceSettlement is { } json && JsonSerializer.Deserialize<AdvanceSettlementDto>(json) is { } s
            ? Math.Max(0m, GrossTotal - s.AdvancesGross - s.PaymentsGross) : GrossTotal;
        // The change event carries the new totals and currency information.
        Raise(new SalesDocumentChangedEvent(Id, Number, Type, CustomerId, CustomerName, CustomerTaxId,
            IssuedAt, DueDate, PaymentMethod, GrossTotal, PointOfSaleId) { Currency = CurrencyInfo });
    }

    /// <summary>
    /// Prices a line on this document's own basis.
    /// </summary>
    internal PricedLine Reprice(Guid productId, string name, string? description, decimal quantity, decimal listPrice,
        decimal discount, decimal vatRate, string? vatCode) =>
        PricedLine.Of(productId, name, description, quantity, listPrice, discount, vatRate, PriceBasis, vatCode);

    /// <summary>
    /// Stores the movement number as given, without the truncation used for stock returns.
    /// </summary>
    public void RecordGoodsIssue(Guid movementId, string movementNumber)
    {
        GoodsIssueId = movementId;
        GoodsIssueNumber = movementNumber;
    }

    /// <summary>
    /// Prices a line input on the document's basis and keeps its price source.
    /// </summary>
    private PricedLine Price(DocumentLineInput line) => PricedLine.Of(
        line.ProductId,
        line.ProductName,
        line.Description,
        line.Quantity,
        line.ListPrice,
        line.DiscountPercent,
        line.VatRate,
        PriceBasis,
        line.VatCode) with { PriceSourceKind = line.PriceSourceKind, PriceSourceText = line.PriceSourceText };

    /// <summary>
    /// Calculates all lines at once, so rounding follows the document's VAT method, then adds them
    /// in order.
    /// </summary>
    private SalesDocument AddLines(IReadOnlyList<(PricedLine Line, string? Fields)> lines)
    {
        var calculation = DocumentCalculator.Calculate(lines.Select(l => l.Line.Calculation(PriceBasis)).ToList(), PriceBasis, VatCalculation);
        // calculation.Lines[i] belongs to lines[i]; the calculator keeps the input order.
        for (var i = 0; i < lines.Count; i++) Add(new SalesDocumentLine(lines[i].Line, calculation.Lines[i], lines[i].Fields));
        NetTotal = calculation.NetTotal;
        VatTotal = calculation.VatTotal;
        GrossTotal = calculation.GrossTotal;
        // Must run after the totals are set, because it first copies them as currency amounts.
        ToBaseCurrency();
        // Returns this so factories can chain Complete.
        return this;
    }

    /// <summary>
    /// Common header validation and initial state for the factories.
    /// </summary>
    private static SalesDocument Create(DocumentHeader header)
    {
        // May be null only for receipts, receipt returns and travellers' refunds.
        var customer = header.Customer;
        // Receipts, returns and syvario corrections may have no customer; every other type needs
        // one.
        if (header.Type is not (SalesDocumentType.Receipt or SalesDocumentType.ReceiptReturn or SalesDocumentType.SyvarioRefund) && customer is null) throw new DomainException("invoice_requires_customer");
        // The header due date is preferred, then the customer's term from the issue day, then the
        // issue day.
        var due = header.DueDate ?? customer?.DueDate(header.IssueDay) ?? header.IssueDay;
        if (due < header.IssueDay) throw new DomainException("document_due_before_issue");
        // Only invoices and corrections may be in a foreign currency.
        if (header.Rate is not null && header.Type is not (SalesDocumentType.Invoice or SalesDocumentType.Correction)) throw new DomainException("document_currency_invoice_only");
        // Each document's period passes through CheckPeriod, which may fill in the end date.
        var (periodFrom, periodTo) = CheckPeriod(header.Type, header.PeriodFrom, header.PeriodTo,
            header.SoldOn, header.IssueDay);
        // All rate fields are set together from the header rate, or all stay null.
        return new SalesDocument
        {
            _receiptPrinterId = header.ReceiptPrinterId,
            _extensions = header.Extensions,
            PeriodFrom = periodFrom,
            PeriodTo = periodTo,
            SoldOn = header.SoldOn == header.IssueDay ? null : header.SoldOn,
            VatDay = header.VatDay == header.IssueDay ? null : header.VatDay,
            Currency = header.Rate?.Currency,
            ExchangeRate = header.Rate?.Rate,
            RateDate = header.Rate?.Date,
            RateTable = header.Rate?.Table,
            Number = Guard.NotEmpty(header.Number, nameof(header.Number)),
            Type = header.Type,
            CustomerId = customer?.Id,
            CustomerName = customer?.Name ?? "",
            CustomerTaxId = customer?.TaxId,
            CustomerAddress = customer?.AddressText(),
            CustomerOrderNumber = string.IsNullOrWhiteSpace(header.CustomerOrderNumber) ? null : header.CustomerOrderNumber.Trim(),
            IssuedAt = header.Now,
            PaymentMethod = header.PaymentMethod ?? customer?.PaymentMethod ?? "Cash",
            DueDate = due,
            PointOfSaleId = header.PointOfSale?.Id,
            PointOfSaleCode = header.PointOfSale?.Code,
            PriceBasis = header.Basis,
            VatCalculation = header.Vat,
            DiscountPercent = header.DiscountPercent,
            SplitPaymentChosen = header.SplitPayment && header.Type is SalesDocumentType.Invoice
                or SalesDocumentType.AdvanceInvoice,
            SplitPayment = header.SplitPayment && header.Type is SalesDocumentType.Invoice
                or SalesDocumentType.AdvanceInvoice,
            Flags = [.. header.Flags.Select(f => f.Trim()).Where(f => f.Length > 0)
                .Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal)],
        };
    }

    /// <summary>
    /// Reads a line's custom fields JSON; null or malformed JSON gives an empty dictionary instead
    /// of throwing.
    /// </summary>
    private static IReadOnlyDictionary<string, string> ReadFields(string? json)
    {
        if (json is null) return new Dictionary<string, string>();
        // A JSON literal null also yields an empty dictionary.
        try { return JsonSerializer.Deserialize<Dictionary<string, string>>(json) ?? new Dictionary<string, string>(); }
        catch (JsonException) { return new Dictionary<string, string>(); }
    }

    /// <summary>
    /// Finishes a factory: applies the consumer KSeF rule, sets ToPay, validates the paid amount
    /// and raises the issued event.
    /// </summary>
    private SalesDocument Complete()
    {
        // Runs first so that consumer invoices are outside KSeF before the event is built.
        KeepConsumerOutsideKsef();
        // A stored advance settlement keeps the ToPay computed by IssueForOrder.
        if (AdvanceSettlement == null) ToPay = GrossTotal;
        // Payments at issue are accepted only for PLN documents.
        if (_paidAmount != 0m && Currency is not null) throw new DomainException("document_currency_paid");
        // The paid amount must lie between 0 and the gross magnitude; gross 120 with 150 paid
        // throws, and negative gross uses its absolute value.
        if (_paidAmount < 0 || _paidAmount > Math.Abs(GrossTotal))
            throw new DomainException("document_paid_exceeds_total", GrossTotal);
        // Carries the transient fields (paid amount, offsets, printer, extensions, print flag,
        // paid elsewhere), which are used nowhere else in this class.
        Raise(new SalesDocumentIssuedEvent(Id, Number, OrderId, GrossTotal)
        {
            Type = Type,
            CorrectedDocumentId = IsCorrection ? CorrectedDocumentId : null,
            OriginalDocumentId = OriginalDocumentId,
            CustomerId = CustomerId,
            CustomerName = CustomerName,
            CustomerTaxId = CustomerTaxId,
            IssuedAt = IssuedAt,
            DueDate = DueDate,
            PaymentMethod = PaymentMethod,
            PointOfSaleId = PointOfSaleId,
            PaidAmount = Math.Round(_paidAmount, 2, MidpointRounding.AwayFromZero),
            OffsetSettlementIds = _offsets,
            Currency = CurrencyInfo,
            Flags = Flags,
            ReceiptPrinterId = _receiptPrinterId,
            Extensions = _extensions,
            WithoutPrint = _withoutPrint,
            PaidElsewhere = _paidElsewhere,
            Lines = [.. Lines.Select(l => new IssuedDocumentLine(
                l.Id, l.ProductId, l.ProductName, l.Quantity, l.NetValue, l.NetValue + l.VatValue, ReadFields(l.CustomFields)))]
        });
        // Returned so that factories can end with return document.Complete().
        return this;
    }

    /// <summary>Wartość przycięta i obcięta do MaxFiscalNumber znaków.</summary>
    internal static string Truncated(string value)
    {
        // Trimmed first, so the limit counts characters after surrounding whitespace is removed.
        var trimmed = value.Trim();
        // Values within the limit are returned trimmed, longer ones are cut to the first 32
        // characters.
        return trimmed.Length <= MaxFiscalNumber ? value.Trim() : trimmed[..MaxFiscalNumber];
    }

    /// <summary>
    /// Also used as the clip length for imported customer tax ids and corrected numbers.
    /// </summary>
    public const int MaxFiscalNumber = 32;
}
