using Dictionaries = PrileNix.Contracts.Dictionaries;
using PrileNix.Contracts.Server;
using PrileNix.Domain;
using PrileNix.Sales.Contracts;
using PrileNix.Sales.Server.Domain;
using static PrileNix.Sales.Contracts.SalesDocumentType;

namespace PrileNix.Sales.Server.Application;

/// <summary>
/// Dokument na innej walucie niż złoty. Dzienniki w złotych zostają złotymi — faktura
/// dostaje walutę obcą na wierzchu, jak przelew do zagranicznej firmy, a nie nowy świat.
/// </summary>
public sealed class DocumentRates(IReferenceData dictionaries, IExchangeRates rates, SalesPaymentMode payments,
    IBusinessCalendar calendar, IEnumerable<ISalesKsefNumbers> ksef, IPluginAvailability? availability = null)
{
    /// <summary>Dokument dla nabywcy z NIP-em przy dostępnym KSeF-ie: następny dzień roboczy
    /// po dacie wystawienia nie może już minąć.</summary>
    public void EnsureIssueDay(DateOnly issued, string? customerTaxId)
    {
        // A null availability treats every KSeF number source as available. With no sources
        // registered, the check never fires. Example: issued on a Friday, the next working day is
        // Monday, so the date is rejected from Tuesday on.
        if (!string.IsNullOrWhiteSpace(customerTaxId) && ksef.Any(k => availability?.IsAvailable(k) ?? true)
            && PublicHolidays.NextWorkingDay(issued) < calendar.Today)
            throw new DomainException("document_currency_issue_date");
    }

    public async Task<string?> CurrencyAsync(string? currency, SalesDocumentType type, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(currency)) return null;
        var code = currency.Trim().ToUpperInvariant();
        // A currency that is not active counts as unknown. The base check comes after this one, so
        // an unknown code fails even on documents that cannot carry a currency.
        var known = (await dictionaries.GetCurrenciesAsync(cancellationToken)).FirstOrDefault(c => c.Code == code && c.IsActive)
            ?? throw new DomainException("document_currency_unknown", code);
        // The base currency is accepted on any document type and yields no currency at all.
        if (known.IsBase) return null;
        if (type != Invoice) throw new DomainException("document_currency_invoice_only");
        // A foreign currency is refused while payments mode is on, even on an invoice.
        return payments.Enabled ? throw new DomainException("document_currency_needs_finance") : code;
    }

    /// <summary>Granice okresu dokumentu: nie później niż 60 dni po jego wystawieniu (odsyłka na
    /// paragonie i przyszłe daty) i nie wcześniej niż rok wstecz (literówka w polu to nie data usługi).</summary>
    public static void EnsurePeriod(DateOnly issued, DateOnly? to)
    {
        // The window is from issue minus 366 days to issue plus 60 days, both ends inclusive. The
        // error arguments must stay equal to these literals.
        if (to is { } end && (end > issued.AddDays(60)
            || end < issued.AddDays(-366)))
            throw new DomainException("document_period_end", 60, 366);
    }

    public static void EnsureSoldOn(DateOnly issued, DateOnly? sold)
    {
        // Same window as the period end, with its own error key.
        if (sold is { } day && (day > issued.AddDays(60)
            || day < issued.AddDays(-366)))
            throw new DomainException("document_sold_on", 60, 366);
    }

    /// <summary>Data obrotu i waluta obca — tylko na fakturze. Przelicznik liczony raz na dokument.</summary>
    public Task<InvoiceTerms> ForInvoiceAsync(DirectSaleRequest request, DateOnly issued, CancellationToken cancellationToken)
        => ForInvoiceAsync(request.Type, request.Currency, request.ExchangeRate, request.SoldOn,
            request.Lines.Select(l => (l.VatCode, l.VatRate)).ToList(), issued, cancellationToken);

    public async Task<InvoiceTerms> ForInvoiceAsync(SalesDocumentType type, string? requested, decimal? byHand,
        DateOnly? soldOn, IReadOnlyCollection<(string? VatCode, decimal VatRate)> vat, DateOnly issued, CancellationToken cancellationToken)
    {
        if (type != Invoice)
        {
            // The currency is still validated here so that a foreign one fails, but the result is
            // discarded.
            await CurrencyAsync(requested, type, cancellationToken);
            return InvoiceTerms.None;
        }
        EnsureSoldOn(issued, soldOn);
        var currency = await CurrencyAsync(requested, type, cancellationToken);
        // A sale date equal to the issue date counts as no sale date, so a plain base-currency
        // invoice gets no terms.
        if (currency is null && (soldOn is null || soldOn == issued)) return InvoiceTerms.None;
        var kinds = await dictionaries.VatRatesByCodeAsync(cancellationToken);
        // A line counts as reverse charge only if its code resolves to that kind. Unknown codes
        // never do.
        var reverseCharge = vat.Any(l => kinds.GetValueOrDefault(Dictionaries.DictionaryRules.VatCodeOf(l.VatCode, l.VatRate))?.Kind
            == Dictionaries.VatRateKind.ReverseCharge);
        var due = SaleDates.VatDay(issued, soldOn ?? issued, reverseCharge);
        // A rate is taken only for a foreign currency. Its day comes from the issue date and the
        // VAT day, not from the sale date directly.
        return new InvoiceTerms(soldOn, due, currency is null ? null
            : await RateAsync(currency, byHand, SaleDates.RateDay(issued, due), cancellationToken));
    }

    /// <summary>Po wystawieniu przelicznik zostaje przy dokumencie. Korekta dostaje kurs z dnia korekty
    /// tylko wtedy, gdy o niego prosi, a jej przyczyna nie należy do okresu oryginału.</summary>
    public async Task<DocumentRate?> ForCorrectionAsync(
        SalesDocument original, CorrectionRequest request, DateOnly day, CancellationToken cancellationToken)
        => original.Rate is { } rate
            ? request.NewExchangeRate && !CorrectionRules.InOriginalPeriod(request.Reason)
                ? await RateAsync(rate.Currency, null, day, cancellationToken)
                : rate
            : null;

    /// <summary>Zamówienie: ta sama waluta zostawia obecny przelicznik, inna waluta obca
    /// dostaje kurs z podanego dnia, waluta bazowa zdejmuje przelicznik.</summary>
    public async Task<DocumentRate?> ForOrderAsync(string? requested, DocumentRate? current, DateOnly day, CancellationToken cancellationToken)
        => string.IsNullOrWhiteSpace(requested) || string.Equals(requested.Trim(), current?.Currency, StringComparison.OrdinalIgnoreCase)
            ? current
            : await CurrencyAsync(requested, SalesDocumentType.Invoice, cancellationToken) is { } code
                ? await RateAsync(code, null, day, cancellationToken)
                : null;

    private async Task<DocumentRate> RateAsync(string currency, decimal? byHand, DateOnly day, CancellationToken cancellationToken)
    {
        if (byHand is { } rate)
        {
            // A hand-entered rate must be above zero, at most 1,000,000 and have no more than 6
            // decimals. 4.123456 passes and 4.1234567 fails.
            if (rate <= 0 || rate > 1000000m || decimal.Round(rate, 6) != rate)
                throw new DomainException("exchange_rate_invalid", 6);
            // A hand-entered rate is dated to the requested day and has no table number.
            return new DocumentRate(currency, rate, day, null);
        }
        // The stored date and table number come from the fetched rate, which may differ from the
        // requested day.
        var taken = await rates.BeforeAsync(currency, day, cancellationToken);
        return new DocumentRate(currency, taken.Rate, taken.Date, taken.TableNumber);
    }
}
