/*
 * Builds the printable form of a sales document read from the database: header fields, parties,
 * item rows, a VAT summary, totals, payment details and notes, all with localized labels. GetAsync
 * first checks whether the document is cancelled, because that decides both whether the query
 * filter is bypassed and whether a watermark is set. PrintAsync then loads the document with its
 * lines, the customer, product snapshots and unit names. It renders the document itself, or hands
 * everything to CorrectionAsync when the document carries correction data. Both paths share the
 * static helpers for the exchange rate, the VAT summary, base-currency totals and the split
 * payment note and marker.
 */
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using PrileNix.Contracts.Dictionaries;
using PrileNix.Contracts.Localization;
using PrileNix.Contracts.Server;
using PrileNix.Domain;
using PrileNix.Catalog.Contracts;
using PrileNix.Sales.Contracts;
using PrileNix.Sales.Server.Application;
using PrileNix.Sales.Server.Domain;
using PrileNix.Sales.Server.Infrastructure;

namespace PrileNix.Sales.Server.Printing;

/// <summary>Document print: seller, recipient, items, correction differences, payment/VAT notes.</summary>
internal sealed class SalesInvoicePrintProvider(
    SalesDbContext db,
    IProductCatalog products,
    IReferenceData dictionaries,
    IStringLocalizer localizer)
    : IPrintDataProvider
{
    /// <summary>
    /// The concrete document type (Sale/Proforma/Order/…) instead of a generic "Document".
    /// Cancelled documents are watermarked.
    /// </summary>
    public async Task<PrintDocument> GetAsync(Guid id, PrintContext context, CancellationToken cancellationToken)
    {
        // print is available to a cancelled document too
        var cancelled = await db.Documents.IgnoreQueryFilters()
            .AnyAsync(d => d.Id == id && d.CancelledAt != null, cancellationToken);
        // The cancelled flag is passed on so that PrintAsync loads the document through the same
        // unfiltered query; a filtered load of a cancelled document would find nothing and throw
        // NotFoundException.
        var document = await PrintAsync(id, cancelled, context, cancellationToken);
        // The watermark is set after either layout is built, so regular and correction prints both
        // get it; active documents get null.
        document.Watermark = cancelled ? localizer["Print.Cancelled"].Value : null;
        return document;
    }

    private async Task<PrintDocument> PrintAsync(Guid id, bool cancelled, PrintContext context,
        CancellationToken cancellationToken)
    {
        // Read-only load; the lines are included because rows, the VAT summary, VAT notes and the
        // product lookup all read invoice.Lines.
        var query = db.Documents.AsNoTracking().Include(d => d.Lines);
        // cancelled ones – we let them through the query filter
        var invoice = await (cancelled ? query.IgnoreQueryFilters() : query)
            .SingleOrDefaultAsync(d => d.Id == id, cancellationToken) ?? throw new NotFoundException(nameof(SalesDocument), id);
        // The archive check runs after the lookup, so an unknown id still reports
        // NotFoundException rather than this domain error.
        if (invoice.IsArchived)
        {
            throw new DomainException("document_archived", invoice.Number);
        }
        // The customer may be null (for example a walk-in sale), so the later address fallback
        // uses null-conditional access.
        var customer = await db.Customers.AsNoTracking().SingleOrDefaultAsync(c => c.Id == invoice.CustomerId,
            cancellationToken);
        // Snapshots for all line products are fetched in one call; they are used only for the unit
        // code, and a product missing from the result leaves its unit cell empty.
        var catalog = await products.GetAsync(invoice.Lines.Select(l => l.ProductId), cancellationToken);
        var L = localizer;
        // Maps unit code to a display name; ToDictionary throws if the reference data holds the
        // same code twice.
        var units = (await dictionaries.GetUnitsAsync(cancellationToken))
            .ToDictionary(u => u.Code, u => ReferenceDataExtensions.Name(u.Names, u.Code));

        // A non-null correction switches to the separate correction layout, which reuses the
        // customer, snapshots and units already loaded here.
        var correction = invoice.Correction();
        if (correction != null)
        {
            return await CorrectionAsync(invoice, correction, customer, catalog, units, context,
                cancellationToken);
        }

        // Either the settlement or the order snapshot may be null; the amount in words, the notes
        // and the totals branch on that.
        var advanceSettlement = SalesAdvanceInvoices.Settlement(invoice.AdvanceSettlement);
        var order = SalesAdvanceInvoices.Snapshot(invoice.OrderSnapshot);

        // Shared by row labels, the VAT summary and the VAT notes, so the same rate code prints
        // the same label everywhere.
        var vatRates = new PrintVat(await dictionaries.VatRatesByCodeAsync(cancellationToken), L);

        // AmountInWords picks its figure in order. Advance documents use the absolute gross, so an
        // advance correction of -500 is spelled as 500. Documents settling advances use ToPay with
        // a null currency. All others use the foreign gross, or the base gross when there is none,
        // with the invoice currency. Notes are joined as split payment, then advance notes, then
        // VAT notes, then the document's own note.
        var document = new PrintDocument
        {
            Title = L.Enum(invoice.Type),
            Number = invoice.Number,
            VatSummaryTitle = L["Print.VatSummary"],
            VatSummaryHeader = new PrintVatRow(L["Sales.Order.VatRate"], L["Sales.Line.NetValue"],
                L["Sales.Line.VatValue"], L["Sales.Line.GrossValue"]),
            // an untaken advance is settled at the order's price, not at the proforma's "amount on account"
            AmountInWords = L["Print.AmountInWords"] + ": " + AmountInWords.Format(
                invoice.IsAdvanceDocument ? Math.Abs(invoice.GrossTotal)
                    : advanceSettlement != null ? invoice.ToPay
                    : invoice.CurrencyGross ?? invoice.GrossTotal,
                context.Culture, !invoice.IsAdvanceDocument && advanceSettlement != null ? null : invoice.Currency),
            Notes = PrintVat.Join(SplitPaymentNote(invoice, L),
                PrintVat.Join(PrintVat.Join(AdvanceNotes(invoice, order, advanceSettlement, context, L),
                vatRates.Notes(invoice.Lines.Select(l => l.VatCode), invoice.ExemptionBasis)),
                OwnNotes(invoice)))
        };
        // The template marker is set separately from the note, so the template does not depend on
        // the note's wording.
        MarkSplitPayment(document, invoice);

        document.Fields.Add(new PrintField(L["Sales.Document.IssuedAt"], Print.Date(invoice.IssuedAt, context)));
        // Advance documents show the received (or, for an advance correction, refunded) date
        // instead of a sale date. A missing SoldOn falls back to the issue date.
        if (invoice.AdvanceReceivedOn is { } received)
        {
            document.Fields.Add(new PrintField(L[invoice.Type == SalesDocumentType.AdvanceCorrection ? "Sales.Advance.RefundedOn" : "Sales.Advance.ReceivedOn"],
                received.ToString("d", context.Culture)));
        }
        else
        {
            document.Fields.Add(new PrintField(L["Print.SaleDate"],
                invoice.SoldOn?.ToString("d", context.Culture) ?? Print.Date(invoice.IssuedAt, context)));
        }
        // The period is printed only when both ends are set; one end alone prints nothing.
        if (invoice.PeriodFrom is { } from && invoice.PeriodTo is { } to)
        {
            document.Fields.Add(new PrintField(L["Print.Period"],
                from.ToString("d", context.Culture) + " – " + to.ToString("d", context.Culture)));
        }
        AddRate(document, invoice, context, L);
        if (invoice.CorrectedNumber != null)
        {
            document.Fields.Add(new PrintField(L["Sales.Advance.Corrected"], invoice.CorrectedNumber));
        }
        if (invoice.OrderNumber != null)
        {
            document.Fields.Add(new PrintField(L["Sales.Document.Order"], invoice.OrderNumber));
        }
        if (invoice.CustomerOrderNumber != null)
        {
            document.Fields.Add(new PrintField(L["Sales.Order.CustomerOrderNumber"], invoice.CustomerOrderNumber));
        }
        if (invoice.PriceBasis == PriceBasis.Gross)
        {
            document.Fields.Add(new PrintField(L["Sales.PriceBasis"], L["Print.GrossBasis"]));
        }
        if (invoice.SourceNumber != null)
        {
            document.Fields.Add(new PrintField(L["Sales.Document.Source"], invoice.SourceNumber));
        }
        if (invoice.PointOfSaleCode != null)
        {
            document.Fields.Add(new PrintField(L["Sales.PointOfSale"], invoice.PointOfSaleCode));
        }

        document.Parties.Add(Print.Seller(context, L));
        document.Parties.Add(new PrintParty(L["Print.Buyer"],
            invoice.CustomerId == null ? L["Sales.Document.WalkInCustomer"] : invoice.CustomerName,
            invoice.CustomerAddress != null ? Print.Lines(invoice.CustomerAddress)
                : Print.Address(customer?.Street, customer?.PostalCode, customer?.City),
            invoice.CustomerTaxId is { } taxId ? $"{L["Sales.Customer.TaxId"]}: {taxId}" : null));
        Print.AddDelivery(document, invoice.RecipientName, invoice.DeliveryAddress, L, invoice.RecipientTaxId);

        // The price basis decides which price column heading is used and whether rows show gross
        // or net unit prices.
        var gross = invoice.PriceBasis == PriceBasis.Gross;

        // List price and discount columns appear only when at least one line has a non-zero
        // discount; the name column narrows from 3.6 to 3 in that case.
        var discounted = invoice.Lines.Any(l => l.DiscountPercent != 0m);
        document.Columns.AddRange([
            new("no", L["Print.No"], PrintAlign.Right, 0.4f),
            new("name", L["Sales.Order.Product"], PrintAlign.Left, discounted ? 3f : 3.6f),
            new("qty", L["Common.Quantity"], PrintAlign.Right, 0.8f),
            new("unit", L["Catalog.Product.Unit"], PrintAlign.Center, 0.6f)
        ]);
        if (discounted)
        {
            document.Columns.Add(new PrintColumn("list", L[gross ? "Sales.Line.ListGrossPrice" : "Sales.Line.ListNetPrice"], PrintAlign.Right, 1f));
            document.Columns.Add(new PrintColumn("discount", L["Sales.Line.Discount"], PrintAlign.Right, 0.6f));
        }
        document.Columns.AddRange([
            new("price", L[gross ? "Sales.Line.GrossPrice" : "Sales.Order.NetPrice"], PrintAlign.Right, 1f),
            new("net", L["Sales.Line.NetValue"], PrintAlign.Right, 1f),
            new("rate", L["Sales.Order.VatRate"], PrintAlign.Right, 0.6f),
            new("vat", L["Sales.Line.VatValue"], PrintAlign.Right, 0.9f),
            new("gross", L["Sales.Line.GrossValue"], PrintAlign.Right, 1f)
        ]);

        // Rows fill the list and discount entries for every line, even when no column for them was
        // added.
        var index = 0;
        foreach (var line in invoice.Lines)
        {
            // lines without a foreign allocation – in the base currency (the old ones)
            var money = line.Currency ??
                new LineCurrencyDto(line.ListPrice, line.NetPrice, line.GrossPrice, line.NetValue, line.VatValue);
            // TryGetValue leaves snapshot null for products missing from the catalog result, which
            // the unit cell below checks.
            catalog.TryGetValue(line.ProductId, out var snapshot);
            document.Rows.Add(new Dictionary<string, string>
            {
                ["no"] = (++index).ToString(CultureInfo.CurrentCulture),
                ["name"] = Print.Name(line.ProductName, line.Description),
                ["qty"] = Print.Quantity(line.Quantity),
                ["unit"] = snapshot == null ? "" : units.GetValueOrDefault(snapshot.UnitCode, snapshot.UnitCode),
                ["list"] = Print.Money(money.ListPrice),
                ["discount"] = Print.Rate(line.DiscountPercent),
                ["price"] = Print.Money(gross ? money.GrossPrice : money.NetPrice),
                ["net"] = Print.Money(money.NetValue),
                ["rate"] = vatRates.Label(line.VatCode, line.VatRate),
                ["vat"] = Print.Money(money.VatValue),
                ["gross"] = Print.Money(money.GrossValue)
            });
        }

        // The per-rate summary is added before the totals branch, so advance deduction rows in the
        // settlement branch land after the regular rate rows.
        AddVatSummary(document, invoice, vatRates);
        document.Totals.Add(new PrintField(L["Sales.Order.NetTotal"], Print.Money(invoice.CurrencyNet ?? invoice.NetTotal)));
        document.Totals.Add(new PrintField(L["Sales.Document.VatTotal"], Print.Money(invoice.CurrencyVat ?? invoice.VatTotal)));
        // Three totals layouts: advance documents, documents settling advances or other payments,
        // and everything else.
        if (invoice.IsAdvanceDocument)
        {
            document.Totals.Add(new PrintField(L[invoice.Type == SalesDocumentType.AdvanceCorrection ? "Sales.Advance.Refunded" : "Sales.Advance.Received"],
                Print.Money(invoice.GrossTotal) + " " + L["Print.Currency"]));
        }
        // taking an advance: what will actually be shown as the gross when settled?
        else if (advanceSettlement is { Advances.Count: > 0 } or { Payments.Count: > 0 })
        {
            // Advance parts from all settled advances are grouped by rate and code, highest rate
            // first, and printed negated as deductions. For example, parts of 100/23 and 200/46 at
            // the same rate give one row of -300 net, -69 VAT.
            foreach (var group in advanceSettlement.Advances.SelectMany(a => a.Parts)
                .GroupBy(p => (p.VatRate, p.VatCode)).OrderByDescending(g => g.Key.VatRate))
            {
                document.VatSummary.Add(new PrintVatRow(
                    L["Sales.Advance.Advances"] + " " + vatRates.Label(group.Key.VatCode, group.Key.VatRate),
                    Print.Money(-group.Sum(p => p.Net)), Print.Money(-group.Sum(p => p.Vat)),
                    Print.Money(-group.Sum(p => p.Gross))));
            }
            // In this branch gross and ToPay come from the base-currency amounts; no currency
            // fields are used.
            document.Totals.Add(new PrintField(L["Sales.Line.GrossValue"], Print.Money(invoice.GrossTotal)));
            // The VAT to pay is the invoice VAT minus the VAT already covered by advance parts.
            // For example, 230 minus 69 gives 161.
            if (advanceSettlement.Advances.Count > 0)
            {
                document.Totals.Add(new PrintField(L["Sales.Advance.Advances"], Print.Money(-advanceSettlement.AdvancesGross)));
                // VAT on the final invoice ≠ the advance's: the advance value is only in its own settlement
                document.Totals.Add(new PrintField(L["Sales.Advance.VatToPay"], Print.Money(invoice.VatTotal -
                    advanceSettlement.Advances.SelectMany(a => a.Parts).Sum(p => p.Vat))));
            }
            // Payments without an invoice are listed only when their gross sum is positive.
            if (advanceSettlement.PaymentsGross > 0)
            {
                document.Totals.Add(new PrintField(L["Sales.Advance.OtherPayments"], Print.Money(-advanceSettlement.PaymentsGross)));
            }
            document.Totals.Add(new PrintField(L["Print.ToPay"], Print.Money(invoice.ToPay) + " " + L["Print.Currency"]));
        }
        else
        {
            // Foreign invoices also list VAT and gross in the base currency before the amount to
            // pay in the invoice currency.
            AddBaseTotals(document, invoice, L);
            // The suffix is the invoice currency code, or the localized base currency label when
            // the invoice has none.
            document.Totals.Add(new PrintField(L["Print.ToPay"],
                Print.Money(invoice.CurrencyGross ?? invoice.GrossTotal) + " " + (invoice.Currency ?? L["Print.Currency"])));
        }

        // Payment methods are fetched only when the document has a code. An unknown code is
        // printed as is.
        var code = invoice.PaymentMethod;
        var method = code == null ? null
            : (await dictionaries.GetPaymentMethodsAsync(cancellationToken)).FirstOrDefault(m => m.Code == code);
        if (invoice.PaymentMethod != null)
        {
            document.Payment.Add(new PrintField(L["Sales.Customer.PaymentMethod"],
                method == null ? invoice.PaymentMethod : ReferenceDataExtensions.Name(method.Names, method.Code)));
        }
        // Advance documents never show a due date.
        if (invoice.DueDate is { } due && !invoice.IsAdvanceDocument)
        {
            document.Payment.Add(new PrintField(L["Sales.Document.DueDate"], due.ToString("d", context.Culture)));
        }
        // Bank details print for non-advance documents paid by transfer, or whose method is
        // unknown or unset.
        if (!invoice.IsAdvanceDocument && (method == null
            || method.Kind == PaymentKind.Transfer))
        {
            Print.AddBankAccount(document, context, L, invoice.Currency);
        }
        return document;
    }

    /// <summary>A correction document: corrected original header, original items,
    /// corrected states and the differences.</summary>
    private async Task<PrintDocument> CorrectionAsync(SalesDocument invoice, CorrectionDto correction,
        Customer? customer, IReadOnlyDictionary<Guid, ProductSnapshot> catalog,
        IReadOnlyDictionary<string, string> units, PrintContext context, CancellationToken cancellationToken)
    {
        // Same local alias for the localizer as in PrintAsync.
        var L = localizer;
        var isReturn = invoice.Type == SalesDocumentType.ReceiptReturn;
        // Always positive; the sign is instead expressed by the label chosen for the final total
        // line.
        var amount = Math.Abs(invoice.CurrencyGross ?? invoice.GrossTotal);
        // Built the same way as in PrintAsync, but VAT notes are derived from the after-state
        // lines of the correction.
        var vatRates = new PrintVat(await dictionaries.VatRatesByCodeAsync(cancellationToken), L);
        // For returns the notes open with a return note quoting the amount and the corrected
        // document number.
        var document = new PrintDocument
        {
            Title = L[isReturn ? "Sales.Correction.ReturnTitle" : "Sales.Correction.Title"],
            Number = invoice.Number,
            VatSummaryTitle = L["Sales.Correction.VatDifference"],
            VatSummaryHeader = new PrintVatRow(L["Sales.Order.VatRate"], L["Sales.Line.NetValue"],
                L["Sales.Line.VatValue"], L["Sales.Line.GrossValue"]),
            AmountInWords = L["Print.AmountInWords"] + ": " + AmountInWords.Format(amount, context.Culture,
                invoice.Currency),
            Notes = PrintVat.Join(PrintVat.Join(isReturn
                ? L["Sales.Correction.ReturnNote", Print.Money(amount), correction.CorrectedNumber].Value
                : null, vatRates.Notes(correction.After.Select(l => l.VatCode), invoice.ExemptionBasis)), OwnNotes(invoice))
        };
        // The split payment note is prepended afterwards so it comes first, as in the regular
        // layout.
        document.Notes = PrintVat.Join(SplitPaymentNote(invoice, L), document.Notes);
        MarkSplitPayment(document, invoice);

        document.Fields.Add(new PrintField(L["Sales.Document.IssuedAt"], Print.Date(invoice.IssuedAt, context)));
        // The corrected document is shown with its issue date; returns label it as the receipt.
        document.Fields.Add(new PrintField(L[isReturn ? "Sales.Correction.Receipt" : "Sales.Correction.Corrected"],
            correction.CorrectedNumber + " (" + Print.Date(correction.CorrectedIssuedAt, context) + ")"));
        // The exchange rate comes from the correction document's own currency snapshot.
        AddRate(document, invoice, context, L);
        // For a non-return correcting a document issued outside this module, the corrected
        // document's external number is shown, or a placeholder label when there is none.
        if (!isReturn && correction.CorrectedOutside)
        {
            document.Fields.Add(new PrintField(L["Sales.Correction.CorrectedKsef"],
                correction.CorrectedKsefNumber ?? L["Sales.Correction.WithoutKsef"]));
        }
        // The original is listed only when it differs from the directly corrected document, as in
        // a correction of an earlier correction.
        if (correction.OriginalNumber != correction.CorrectedNumber)
        {
            document.Fields.Add(new PrintField(L["Sales.Correction.Original"],
                correction.OriginalNumber + " (" + Print.Date(correction.OriginalIssuedAt, context) + ")"));
        }
        // The localized reason, followed by the free text after a colon when one was entered.
        document.Fields.Add(new PrintField(L["Sales.Correction.Reason"],
            L.Enum(correction.Reason) + (correction.ReasonText is { } text ? ": " + text : "")));
        // A return is outside the origin's VAT period, so the period doesn't apply.
        if (!isReturn)
        {
            // States whether the correction is booked in the original document's period or in the
            // correction's own period.
            document.Fields.Add(new PrintField(L["Sales.Correction.Period"],
                L[correction.InOriginalPeriod ? "Sales.Correction.PeriodOriginal" : "Sales.Correction.PeriodCorrection"]));
        }
        // Order and point of sale are printed only when set, as in the regular layout.
        if (invoice.OrderNumber != null)
        {
            document.Fields.Add(new PrintField(L["Sales.Document.Order"], invoice.OrderNumber));
        }
        if (invoice.PointOfSaleCode != null)
        {
            document.Fields.Add(new PrintField(L["Sales.PointOfSale"], invoice.PointOfSaleCode));
        }
        // Returns can reference a stock return document.
        if (invoice.StockReturnNumber is { } stockReturn)
        {
            document.Fields.Add(new PrintField(L["Sales.Correction.StockReturn"], stockReturn));
        }

        // The seller is always printed; the buyer party below may be left out.
        document.Parties.Add(Print.Seller(context, L));
        // For a return the typical buyer is a walk-in customer; the recipient is the
        // key document detail, and it's taken from the correction document where the
        // origin has no customer (or no name).
        if (!isReturn || invoice.CustomerId != null || correction.PersonName != null)
        {
            // Returns with no customer and no person name print no buyer party at all. Returns
            // label the party as the person, and fall back from the person name to the walk-in
            // label.
            document.Parties.Add(new PrintParty(L[isReturn ? "Sales.Correction.Person" : "Print.Buyer"],
                invoice.CustomerId == null ? correction.PersonName ?? L["Sales.Document.WalkInCustomer"] : invoice.CustomerName,
                invoice.CustomerAddress != null ? Print.Lines(invoice.CustomerAddress)
                    : Print.Address(customer?.Street, customer?.PostalCode, customer?.City),
                invoice.CustomerTaxId is { } taxId ? $"{L["Sales.Customer.TaxId"]}: {taxId}" : null));
        }

        // Correction rows use a fixed column set with an untitled state column and no discount
        // columns.
        var gross = invoice.PriceBasis == PriceBasis.Gross;
        document.Columns.AddRange([
            new("no", L["Print.No"], PrintAlign.Right, 0.4f),
            new("name", L["Sales.Order.Product"], PrintAlign.Left, 3f),
            new("state", "", PrintAlign.Left, 0.9f),
            new("qty", L["Common.Quantity"], PrintAlign.Right, 0.8f),
            new("unit", L["Catalog.Product.Unit"], PrintAlign.Center, 0.6f),
            new("price", L[gross ? "Sales.Line.GrossPrice" : "Sales.Order.NetPrice"], PrintAlign.Right, 1f),
            new("net", L["Sales.Line.NetValue"], PrintAlign.Right, 1f),
            new("rate", L["Sales.Order.VatRate"], PrintAlign.Right, 0.6f),
            new("vat", L["Sales.Line.VatValue"], PrintAlign.Right, 0.9f),
            new("gross", L["Sales.Line.GrossValue"], PrintAlign.Right, 1f)
        ]);

        // Only changed positions are printed: for a return one row with the returned
        // quantity and values, for a correction the before/after/difference rows.
        var index = 0;
        // Zip pairs before and after lines by position and stops at the shorter list. Pairs equal
        // by == are skipped before a number is taken.
        foreach (var (before, after) in correction.Before.Zip(correction.After))
        {
            if (before == after)
            {
                continue;
            }
            // Numbers count only changed positions, so unchanged lines leave no gaps.
            var no = (++index).ToString(CultureInfo.CurrentCulture);

            // Builds one row. An empty number hides the product name, a null price leaves the
            // price cell empty, and rate false leaves the rate cell empty. Gross is always net
            // plus VAT.
            Dictionary<string, string> Row(string no, CorrectionLineState line, string state, decimal quantity,
                decimal? price, decimal net, decimal vat, bool rate)
            {
                catalog.TryGetValue(line.ProductId, out var snapshot);
                return new Dictionary<string, string>
                {
                    ["no"] = no,
                    // the name appears only on the first row of a position
                    ["name"] = no.Length == 0 ? "" : Print.Name(line.Name, line.Description),
                    ["state"] = state,
                    ["qty"] = Print.Quantity(quantity),
                    ["unit"] = snapshot == null ? "" : units.GetValueOrDefault(snapshot.UnitCode, snapshot.UnitCode),
                    ["price"] = price is { } unit ? Print.Money(unit) : "",
                    ["net"] = Print.Money(net),
                    ["rate"] = rate ? vatRates.Label(line.VatCode, line.VatRate) : "",
                    ["vat"] = Print.Money(vat),
                    ["gross"] = Print.Money(net + vat)
                };
            }

            // A return prints one row of what was taken back, at the before price. For example, a
            // before state of 3 pcs / 300 net and an after state of 1 pc / 100 net gives 2 pcs /
            // 200 net.
            if (isReturn)
            {
                document.Rows.Add(Row(no, before, L["Sales.Correction.Returned"],
                    before.Quantity - after.Quantity, gross ? before.GrossPrice : before.NetPrice,
                    before.NetValue - after.NetValue, before.VatValue - after.VatValue, true));
                continue;
            }
            // A correction prints three rows: before, after, and after minus before. For example,
            // net 300 to 250 gives a difference of -50.
            document.Rows.Add(Row(no, before, L["Sales.Correction.Before"], before.Quantity,
                gross ? before.GrossPrice : before.NetPrice, before.NetValue, before.VatValue, true));
            document.Rows.Add(Row("", after, L["Sales.Correction.After"], after.Quantity,
                gross ? after.GrossPrice : after.NetPrice, after.NetValue, after.VatValue, true));
            // The difference row has no unit price. Its rate label appears only when rate and code
            // are unchanged, since the difference mixes two rates otherwise.
            document.Rows.Add(Row("", after, L["Sales.Correction.Difference"], after.Quantity - before.Quantity, null,
                after.NetValue - before.NetValue, after.VatValue - before.VatValue,
                before.VatRate == after.VatRate && before.VatCode == after.VatCode));
        }

        // The summary groups the correction document's own lines, so its figures are the per-rate
        // differences.
        AddVatSummary(document, invoice, vatRates);
        // Net and VAT differences prefer the currency amounts and fall back to base amounts.
        document.Totals.Add(new PrintField(L["Sales.Correction.NetDifference"], Print.Money(invoice.CurrencyNet ?? invoice.NetTotal)));
        document.Totals.Add(new PrintField(L["Sales.Correction.VatDifference"], Print.Money(invoice.CurrencyVat ?? invoice.VatTotal)));
        // Foreign corrections also show VAT and gross differences in the base currency.
        AddBaseTotals(document, invoice, L);
        // A zero or positive gross is labelled to pay. A negative gross is labelled refunded for
        // returns and to refund otherwise. The amount is always the absolute value.
        document.Totals.Add(new PrintField(L[invoice.GrossTotal >= 0 ? "Print.ToPay"
            : isReturn ? "Sales.Correction.Refunded" : "Sales.Correction.ToRefund"], Print.Money(amount) + " " + (invoice.Currency ?? L["Print.Currency"])));

        // The method lookup matches the regular layout; returns label it as the refund method.
        var code = invoice.PaymentMethod;
        var method = code == null ? null
            : (await dictionaries.GetPaymentMethodsAsync(cancellationToken)).FirstOrDefault(m => m.Code == code);
        if (invoice.PaymentMethod != null)
        {
            document.Payment.Add(new PrintField(L[isReturn ? "Sales.Correction.RefundMethod" : "Sales.Customer.PaymentMethod"],
                method == null ? invoice.PaymentMethod : ReferenceDataExtensions.Name(method.Names, method.Code)));
        }
        // Due date and bank account appear only for non-return corrections with a positive gross;
        // a zero difference shows neither.
        if (!isReturn && invoice.GrossTotal > 0 && invoice.DueDate is { } due)
        {
            document.Payment.Add(new PrintField(L["Sales.Document.DueDate"], due.ToString("d", context.Culture)));
            if (method == null || method.Kind == PaymentKind.Transfer)
            {
                Print.AddBankAccount(document, context, L, invoice.Currency);
            }
        }
        // Returns get signature lines for the customer and the seller.
        if (isReturn)
        {
            document.Signatures.Add(L["Sales.Correction.SignCustomer"]);
            document.Signatures.Add(L["Sales.Correction.SignSeller"]);
        }
        return document;
    }

    /// <summary>The most recently issued document.</summary>
    public async Task<Guid?> FindLatestAsync(CancellationToken cancellationToken)
        => await db.Documents.AsNoTracking().OrderByDescending(d => d.IssuedAt)
            .Select(d => (Guid?)d.Id).FirstOrDefaultAsync(cancellationToken);

    /// <summary>The customer of the given document.</summary>
    public async Task<Guid?> CustomerOfAsync(Guid id, CancellationToken cancellationToken)
        => await db.Documents.AsNoTracking().Where(d => d.Id == id)
            .Select(d => d.CustomerId).FirstOrDefaultAsync(cancellationToken);

    /// <summary>Appends the exchange rate note (from the document's snapshot, not from the latest one).</summary>
    private static void AddRate(PrintDocument document, SalesDocument invoice, PrintContext context,
        IStringLocalizer L)
    {
        // Documents without a currency snapshot get no exchange rate field.
        if (invoice.CurrencyInfo is not { } rate)
        {
            return;
        }
        // The rate is printed with at least four and at most six decimals in the print culture,
        // for example 4.3 as 4.3000.
        var text = rate.Rate.ToString("0.0000##", context.Culture);
        // Without a rate table the generic text is used; otherwise the text also names the table
        // and its date.
        document.Fields.Add(new PrintField(L["Print.ExchangeRate"], rate.RateTable == null
            ? L["Print.ExchangeRateOther", rate.Code, text]
            : L["Print.ExchangeRateNbp", rate.Code, text, rate.RateTable,
                rate.RateDate.ToString("d", context.Culture)]));
    }

    /// <summary>VAT summary: taxable net/VAT by rate (and "exempt" rows).</summary>
    private static void AddVatSummary(PrintDocument document, SalesDocument invoice, PrintVat vatRates)
    {
        // foreign ones – in the invoice currency
        foreach (var group in invoice.Lines.GroupBy(l => (l.VatRate, l.VatCode)).OrderByDescending(g => g.Key.VatRate)
            .ThenBy(g => g.Key.VatCode, StringComparer.Ordinal))
        {
            // Lines are grouped by rate and code, highest rate first, with codes ordered ordinally
            // to break ties. Each line contributes its currency value, or its base value when it
            // has none.
            var net = group.Sum(l => l.CurrencyNetValue ?? l.NetValue);
            var vat = group.Sum(l => l.CurrencyVatValue ?? l.VatValue);
            // Gross is derived as net plus VAT per group instead of being summed from the lines.
            document.VatSummary.Add(new PrintVatRow(vatRates.Label(group.Key.VatCode, group.Key.VatRate),
                Print.Money(net), Print.Money(vat), Print.Money(net + vat)));
        }
    }

    /// <summary>For a foreign invoice – the VAT/gross totals also in the VAT base currency (base).</summary>
    private static void AddBaseTotals(PrintDocument document, SalesDocument invoice, IStringLocalizer L)
    {
        // Documents without a currency add nothing here.
        if (invoice.Currency == null)
        { return; }
        // These use the base-currency totals stored on the document.
        document.Totals.Add(new PrintField(L["Print.VatInBase"], Print.Money(invoice.VatTotal) + " " + L["Print.Currency"]));
        document.Totals.Add(new PrintField(L["Print.GrossInBase"], Print.Money(invoice.GrossTotal) + " " + L["Print.Currency"]));
    }

    /// <summary>"Split payment" note – only on invoices written with this mechanism.</summary>
    private static string? SplitPaymentNote(SalesDocument invoice, IStringLocalizer L)
        => invoice.SplitPayment ? L["Print.SplitPayment"].Value : null;

    /// <summary>Internal marker for the print template (no separate column) – to display it without depending on the note text.</summary>
    private static void MarkSplitPayment(PrintDocument document, SalesDocument invoice)
    {
        // Documents not written with split payment get no marker key at all.
        if (invoice.SplitPayment)
        {
            document.Extra["SplitPayment"] = "1";
        }
    }

    /// <summary>An invoice's own note; none for archived or imported documents.</summary>
    private static string? OwnNotes(SalesDocument invoice)
        => invoice.IsArchived || invoice.ImportSource != null ? null : invoice.Notes;

    /// <summary>
    /// The order contents, the previous advance invoices, the settled advance invoices with their
    /// VAT, and payments without an invoice.
    /// </summary>
    private static string? AdvanceNotes(SalesDocument invoice, OrderSnapshotDto? order,
        AdvanceSettlementDto? settlement, PrintContext context, IStringLocalizer L)
    {
        // Collects note lines in a fixed order: order contents, previous advance invoices, settled
        // advances, then payments without an invoice.
        var lines = new List<string>();
        if (order != null)
        {
            // The order snapshot is listed line by line as quantity × net price = net + rate VAT =
            // gross, followed by its totals in the base currency.
            lines.Add($"{L["Sales.Advance.OrderContents"]} {order.Number}:");
            var index = 0;
            foreach (var line in order.Lines)
            {
                lines.Add($"{++index}. {line.Name} – {Print.Quantity(line.Quantity)} × {Print.Money(line.NetPrice)} = {Print.Money(line.NetValue)} " +
                    $"+ {Print.Rate(line.VatRate)} {Print.Money(line.VatValue)} = {Print.Money(line.GrossValue)}");
            }
            lines.Add($"{L["Sales.Order.NetTotal"]}: {Print.Money(order.NetTotal)}, {L["Sales.Document.VatTotal"]}: {Print.Money(order.VatTotal)}, " +
                $"{L["Sales.Order.GrossTotal"]}: {Print.Money(order.GrossTotal)} {L["Print.Currency"]}");
        }
        // The previous advance numbers are printed as stored, without splitting.
        if (invoice.PreviousAdvanceNumbers is { } previous)
        {
            lines.Add($"{L["Sales.Advance.PreviousInvoices"]}: {previous}");
        }
        // Settled advances are listed with their gross and the VAT summed over their parts.
        if (settlement is { Advances.Count: > 0 })
        {
            lines.Add($"{L["Sales.Advance.SettledInvoices"]}:");
            foreach (var advance in settlement.Advances)
            {
                lines.Add($"{advance.Number} {L["Common.Date"]} {advance.IssuedOn.ToString("d", context.Culture)}: {Print.Money(advance.Gross)} {L["Print.Currency"]} " +
                    $"({L["Sales.Line.VatValue"]} {Print.Money(advance.Parts.Sum(p => p.Vat))})");
            }
        }
        // A null settlement yields an empty sequence, so the loop adds nothing.
        foreach (var payment in settlement?.Payments ?? [])
        {
            lines.Add($"{L["Sales.Advance.PaymentWithoutInvoice"]} {payment.ReceivedOn.ToString("d", context.Culture)}: {Print.Money(payment.Amount)} {L["Print.Currency"]}");
        }
        // Lines are joined with newlines; null means no advance note, which lets the caller's join
        // leave this part out.
        return lines.Count == 0 ? null : string.Join('\n', lines);
    }
}
