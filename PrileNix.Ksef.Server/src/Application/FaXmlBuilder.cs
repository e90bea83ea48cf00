using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using PrileNix.Contracts.Dictionaries;
using PrileNix.Domain;
using PrileNix.Sales.Contracts;

namespace PrileNix.Ksef.Server.Application;

/// <summary>
/// Builds the <c>Faktura</c> XML of the <c>FA(3)</c> schema for a sales document. Elements are written in schema order.
/// Money is two decimals, quantities up to six without trailing zeros, the exchange rate four; all in invariant culture.
/// Amounts are printed in the own currency; a foreign-currency document also carries its VAT in the document's currency.
/// Text elements are cut to 256 characters (512 for a product's name).
/// </summary>
public static class FaXmlBuilder
{
    /// <summary>The namespace of the <c>FA(3)</c> schema.</summary>
    public static readonly XNamespace Ns = "http://crd.gov.pl/wzor/2025/06/25/13775/";

    /// <summary>The summary fields (<c>P_13_*</c>), in schema order.</summary>
    private static readonly string[] FieldOrder = ["1", "2", "3", "4", "6_1", "6_2", "6_3", "7", "8", "9", "10"];

    /// <summary>Summary fields that the schema describes with both a taxable base and a tax amount (P1..P4): all the others have only the P_13 row.</summary>
    private static readonly HashSet<string> FieldsWithVat = ["1", "2", "3", "4"];

    /// <summary>The length limit of a text element.</summary>
    private const int MaxToken = 256;

    /// <summary>At most 100 part payments are written; the earliest ones are dropped.</summary>
    private const int MaxPartPayments = 100;

    /// <summary>
    /// The <c>DodatkowyOpis/Klucz</c> value that marks a line description, so that a reader of a
    /// delivered XML can tell these rows from other additional descriptions.
    /// </summary>
    public const string DescriptionKey = "Opis";

    public static string Build(SalesDocumentDetailDto document, FaContext context)
    {
        if (document.Type is SalesDocumentType.Proforma or SalesDocumentType.Receipt or SalesDocumentType.ReceiptReturn)
            throw new DomainException("ksef_not_invoice", [document.Number]);

        var sourceDocument = document;
        var currency = document.Currency;

        // From here on every amount is in the own currency. sourceDocument keeps the document's
        // currency for the P_14_*W values.
        document = SalesDocumentCurrency.InOwnCurrency(document);
        // The issue date is the local calendar day of IssuedAt, so a late-evening UTC timestamp
        // can fall on the next day.
        var issueDate = DateOnly.FromDateTime(document.IssuedAt.ToLocalTime().DateTime);
        // A plain sale becomes a settlement (ROZ) only when it settles at least one advance; an
        // empty advance list leaves it "VAT".
        var variant = document.Type switch
        {
            SalesDocumentType.AdvanceInvoice => "ZAL",
            SalesDocumentType.AdvanceCorrection => "KOR_ZAL",
            SalesDocumentType.Correction => "KOR",
            _ => document.Advance?.Settlement?.Advances is { Count: > 0 } ? "ROZ" : "VAT"
        };

        // The invoice period (OkresFa) is written when the document has both dates; otherwise P_6 carries the sale date,
        // or the issue date without one.
        var invoice = new XElement(Ns + "Fa",
            El("KodWaluty", currency?.Code ?? "PLN"),
            El("P_1", Date(issueDate)),
            El("P_2", document.Number));

        // Only VAT and ROZ carry P_6 or OkresFa; advances and corrections carry neither.
        if (variant is "VAT" or "ROZ")
            invoice.Add(document is not null && document.PeriodFrom is { } from && document.PeriodTo is { } to
                ? new XElement(Ns + "OkresFa", El("P_6_Od", Date(from)), El("P_6_Do", Date(to)))
                : El("P_6", Date(document.SoldOn ?? issueDate)));

        // Every line is summed into its rate column in the own currency (SalesDocumentCurrency.InOwnCurrency at the top).
        var summary = document.Lines.GroupBy(line => Field(context, line.VatCode, line.VatRate))
            .ToDictionary(g => g.Key, g => (Net: g.Sum(l => l.NetValue), Vat: g.Sum(l => l.VatValue)));
        if (variant == "ROZ")
            // The advances already invoiced are subtracted from their columns.
            foreach (var part in document.Advance!.Settlement!.Advances.SelectMany(advance => advance.Parts))
            {
                var key = Field(context, part.VatCode, part.VatRate);
                // A column that has no lines yet starts at (0, 0). An advance at a rate the final
                // invoice lacks therefore yields a negative column.
                var (net, vat) = summary.GetValueOrDefault(key);
                summary[key] = (net - part.Net, vat - part.Vat);
            }

        // For a foreign-currency document P_14_*W carries the VAT in the document's own currency.
        var originalSummary = sourceDocument.Lines.GroupBy(line => Field(context, line.VatCode, line.VatRate))
            .ToDictionary(g => g.Key, g => g.Sum(l => l.VatValue));
        foreach (var key in FieldOrder)
            if (summary.TryGetValue(key, out var values))
            {
                invoice.Add(El($"P_13_{key}", Money(values.Net)));
                // Columns 6_1 to 10 have no tax amount, so they get only their P_13 row.
                if (FieldsWithVat.Contains(key))
                {
                    invoice.Add(El($"P_14_{key}", Money(values.Vat)));
                    // A non-null currency marks a foreign-currency document. A column with no
                    // lines in the source document, only subtracted advances, gets 0.00 here.
                    if (currency is not null)
                        invoice.Add(El($"P_14_{key}W", Money(originalSummary.GetValueOrDefault(key))));
                }
            }

        // For a settlement the total is what remains after the advances. With the example above
        // that is 500.00 + 115.00 = 615.00, not the document's gross total.
        invoice.Add(
            El("P_15", Money(variant == "ROZ" ? summary.Values.Sum(r => r.Net + r.Vat) : document.GrossTotal)),
            Annotations(document, context),
            El("RodzajFaktury", variant));

        if (variant == "KOR_ZAL")
        {
            // The corrected advance invoice: its KSeF number when it is known, otherwise NrKSeFN "1".
            var advanceNumber = document.Advance?.CorrectedNumber ?? "";
            // When the corrected advance is unknown to the KSeF records, the date of this
            // correction stands in as the corrected invoice's date, and no KSeF number is written.
            var corrected = context.KsefDocuments.TryGetValue(advanceNumber, out var advance) ? advance : (KsefNumber: (string?)null, IssueDate: issueDate);
            invoice.Add(
                El("PrzyczynaKorekty", "Zwrot zaliczki"),
                El("TypKorekty", "2"),
                new XElement(Ns + "DaneFaKorygowanej",
                    El("DataWystFaKorygowanej", Date(corrected.IssueDate)),
                    El("NrFaKorygowanej", advanceNumber),
                    corrected.KsefNumber is { } corrKsef ? El("NrKSeF", "1") : El("NrKSeFN", "1"),
                    corrected.KsefNumber is { } kOrig ? El("NrKSeFFaKorygowanej", kOrig) : null));
        }

        if (variant == "KOR" && document.Correction is { } correction)
        {
            invoice.Add(El("PrzyczynaKorekty", Reason(correction)));
            // TypKorekty "1": the correction takes effect in the original invoice's period; "2": in the correction's period.
            invoice.Add(El("TypKorekty", correction.InOriginalPeriod ? "1" : "2"));
            // The corrected invoice's date is taken in local time, like the issue date.
            var corrected = DateOnly.FromDateTime(correction.CorrectedIssuedAt.ToLocalTime().DateTime);
            // The corrected invoice's KSeF number: taken from the correction when the original was issued outside,
            // otherwise looked up by number; without one NrKSeFN "1".
            var corrKsef = correction.CorrectedOutside ? correction.CorrectedKsefNumber : context.KsefDocuments.TryGetValue(correction.CorrectedNumber, out var orig) ? orig.KsefNumber : null;
            invoice.Add(new XElement(Ns + "DaneFaKorygowanej",
                El("DataWystFaKorygowanej", Date(corrected)),
                El("NrFaKorygowanej", correction.CorrectedNumber),
                corrKsef is { } kOrig ? new object[] { El("NrKSeF", "1"), El("NrKSeFFaKorygowanej", kOrig) } : El("NrKSeFN", "1")));
        }

        // This is the last element before the FakturaZaliczkowa and FaWiersz rows. The collected
        // descriptions are inserted right after it once the rows exist, because DodatkowyOpis must
        // precede them.
        var afterPayments = invoice.LastNode;
        var descriptions = new List<XElement>();

        void Describe(int row, string description)
        {
            // With line descriptions turned off, no DodatkowyOpis rows are written at all.
            if (context.LineDescriptions)
                descriptions.AddRange(Descriptions(row, description));
        }

        // Each settled advance is referenced by its KSeF number when known, otherwise by its own
        // number with NrKSeFZN "1".
        if (variant == "ROZ")
            foreach (var advance in document.Advance!.Settlement!.Advances)
                invoice.Add(context.KsefDocuments.TryGetValue(advance.Number, out var advanceDetails) && advanceDetails.KsefNumber is { } ksef
                    ? new XElement(Ns + "FakturaZaliczkowa", El("NrKSeFFaZaliczkowej", ksef))
                    : new XElement(Ns + "FakturaZaliczkowa", El("NrKSeFZN", "1"), El("NrFaZaliczkowej", advance.Number)));

        switch (variant)
        {
            // An advance invoice writes no FaWiersz rows; its content goes into Zamowienie below.
            case "ZAL":
                break;
            // A KOR document without correction data does not match here; it falls through to the
            // default branch and lists its lines as a plain invoice would.
            case "KOR" when document.Correction is { } diff:
                {
                    // Each changed line is written as a pair of rows: the state before (StanPrzed) and the state after.
                    var row = 0;
                    // Prices follow the document's price basis: gross (P_9B, P_11A) or net (P_9A, P_11).
                    var gross = document.PriceBasis == PriceBasis.Gross;
                    // Before and after states are paired by position. Zip stops at the shorter
                    // list, and pairs that compare equal produce no rows.
                    foreach (var (before, after) in diff.Before.Zip(diff.After).Where(p => p.First != p.Second))
                    {
                        // Each pair takes two consecutive numbers: the before row is odd and the
                        // after row even (1/2, 3/4, …).
                        invoice.Add(
                            StateRow(++row, before, gross, context, before: true, currency),
                            StateRow(++row, after, gross, context, before: false, currency));
                        // row - 1 is the number just given to the before state.
                        Describe(row - 1, before.Description);
                        Describe(row, after.Description);
                    }

                    break;
                }
            default:
                {
                    var row = 0;
                    var gross = document.PriceBasis == PriceBasis.Gross;
                    foreach (var item in document.Lines)
                    {
                        invoice.Add(new XElement(Ns + "FaWiersz",
                            El("NrWierszaFa", (++row).ToString(CultureInfo.InvariantCulture)),
                            El("P_7", Name(item.ProductName)),
                            Codes(item.Pkwiu, item.Cn),
                            El("P_8A", context.Units.GetValueOrDefault(item.ProductId, "szt")),
                            El("P_8B", Quantity(item.Quantity)),
                            gross ? El("P_9B", Money(item.GrossPrice)) : El("P_9A", Money(item.NetPrice)),
                            gross ? El("P_11A", Money(item.GrossValue)) : El("P_11", Money(item.NetValue)),
                            El("P_12", context.P12(item.VatCode, item.VatRate)),
                            Rate(currency)));
                        Describe(row, item.Description);
                    }

                    break;
                }
        }

        afterPayments.AddAfterSelf(descriptions); // DodatkowyOpis precedes FakturaZaliczkowa and FaWiersz in the schema.

        // A correction that does not raise the total carries no payment block.
        if (!(variant == "KOR" && document.GrossTotal <= decimal.Zero))
            invoice.Add(Payment(document, variant, context));

        if (context.CustomerOrderNumber)
        {
            // Whitespace runs, including line breaks, collapse to single spaces. A number that is
            // blank after that writes no WarunkiTransakcji.
            var order = Regex.Replace(document.CustomerOrderNumber ?? "", @"\s+", " ").Trim();
            if (order is { Length: > 0 })
                invoice.Add(new XElement(Ns + "WarunkiTransakcji",
                    new XElement(Ns + "Zamowienia", El("NrZamowienia", order.Length <= MaxToken ? order : order[..MaxToken]))));
        }

        // Only an advance invoice that has its order attached writes Zamowienie. The order lines
        // always use "szt" and net prices.
        if (variant == "ZAL" && document.Advance?.Order is { } order2)
        {
            // An advance invoice lists the order the advance was received for.
            var zamowienie = new XElement(Ns + "Zamowienie", El("WartoscZamowienia", Money(order2.GrossTotal)));
            var rowNo = 0;
            foreach (var line in order2.Lines)
                zamowienie.Add(new XElement(Ns + "ZamowienieWiersz",
                    El("NrWierszaZam", (++rowNo).ToString(CultureInfo.InvariantCulture)),
                    El("P_7Z", line.Name),
                    El("P_8AZ", "szt"),
                    El("P_8BZ", Quantity(line.Quantity)),
                    El("P_9AZ", Money(line.NetPrice)),
                    El("P_11NettoZ", Money(line.NetValue)),
                    El("P_11VatZ", Money(line.VatValue)),
                    El("P_12Z", context.P12(line.VatCode, line.VatRate))));
            invoice.Add(zamowienie);
        }

        // The children of Faktura are added in schema order. Recipient and Footer may be null, and
        // XElement skips them.
        var root = new XElement(Ns + "Faktura",
            new XAttribute(XNamespace.Xmlns + "xsi", "http://www.w3.org/2001/XMLSchema-instance"),
            new XElement(Ns + "Naglowek",
                // kodSystemowy/wersjaSchemy identify the FA(3) schema the document is checked against.
                new XElement(Ns + "KodFormularza", new XAttribute("kodSystemowy", "FA (3)"), new XAttribute("wersjaSchemy", "1-0E"), "FA"),
                El("WariantFormularza", "3"),
                El("DataWytworzeniaFa", context.Now.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture)),
                El("SystemInfo", context.SystemName)),
            new XElement(Ns + "Podmiot1",
                SellerPrefix(document, context),
                new XElement(Ns + "DaneIdentyfikacyjne", El("NIP", context.SellerNip), El("Nazwa", context.Seller.Name)),
                Address(context.Seller.AddressLines)),
            Buyer(document),
            Recipient(document),
            invoice,
            Footer(document, context));

        // XElement.ToString omits the declaration, so it is prepended here.
        return new XDeclaration("1.0", "UTF-8", null)?.ToString() + root.ToString(SaveOptions.DisableFormatting);
    }

    /// <summary>The SHA-256 hash of the KSeF document, unpadded Base64 with URL-safe characters (the form the verification address carries).</summary>
    public static string Hash(string xml) =>
        Convert.ToBase64String(SHA256.HashData(new UTF8Encoding(false).GetBytes(xml)))
               .TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>The address of the customer-facing verification of a document: <c>{qrBaseUrl}/invoice/{NIP}/{issueDate}/{hash}</c>.</summary>
    public static string VerificationUrl(string qrBaseUrl, string sellerNip, DateOnly issueDate, string hash) =>
        $"{qrBaseUrl.TrimEnd('/')}/invoice/{sellerNip}/{issueDate.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture)}/{hash}";

    /// <summary>A number with no separators: a bank account number, a REGON.</summary>
    public static string Digits(string? value) => new((value ?? "").Where(char.IsAsciiDigit).ToArray());

    /// <summary>Which <c>FA(3)</c> summary field (<c>P_13_*</c>) a VAT rate describes.</summary>
    private static string Field(FaContext context, string code, decimal rate)
    {
        // The rate's kind decides the column first; an ordinary rate is placed by its value.
        return context.KindOf(code, rate) switch
        {
            VatRateKind.Domestic0 => "6_1",
            VatRateKind.IntraCommunity0 => "6_2",
            VatRateKind.Export0 => "6_3",
            VatRateKind.Exempt => "7",
            VatRateKind.NotSubjectAbroad => "8",
            VatRateKind.NotSubjectArt100 => "9",
            VatRateKind.ReverseCharge => "10",
            _ => rate switch
            {
                4 => "4",
                5 => "3",
                7 or 8 => "2",
                22 or 23 => "1",
                _ => throw new DomainException("ksef_vat_rate_unsupported", [DictionaryRules.RateValue(rate)])
            }
        };
    }

    /// <summary>The product's <c>PKWiU</c> and <c>CN</c> codes, each when given.</summary>
    private static IEnumerable<XElement> Codes(string? pkwiu, string? cn)
    {
        // Whitespace-only codes are left out; the others are written trimmed.
        if (!string.IsNullOrWhiteSpace(pkwiu)) yield return El("PKWiU", pkwiu.Trim());
        if (!string.IsNullOrWhiteSpace(cn)) yield return El("CN", cn.Trim());
    }

    /// <summary>One row of a correction: the state before (marked <c>StanPrzed</c>) or after.</summary>
    private static XElement StateRow(int no, CorrectionLineState line, bool gross, FaContext context, bool before, DocumentCurrencyDto? currency) =>
        new XElement(Ns + "FaWiersz",
            El("NrWierszaFa", no.ToString(CultureInfo.InvariantCulture)),
            El("P_7", Name(line.Name)),
            Codes(line.Pkwiu, line.Cn),
            El("P_8A", context.Units.GetValueOrDefault(line.ProductId, "szt")),
            El("P_8B", Quantity(line.Quantity)),
            gross ? El("P_9B", Money(line.GrossPrice)) : El("P_9A", Money(line.NetPrice)),
            gross ? El("P_11A", Money(line.GrossValue)) : El("P_11", Money(line.NetValue)),
            El("P_12", context.P12(line.VatCode, line.VatRate)),
            Rate(currency),
            before ? El("StanPrzed", "1") : null);

    /// <summary>The document's exchange rate; none when the document has no foreign currency.</summary>
    private static XElement? Rate(DocumentCurrencyDto? currency) => currency is null
        ? null
        : El("KursWaluty", currency.Rate.ToString("0.0000##", CultureInfo.InvariantCulture));

    /// <summary>Why the correction exists: the reason's text plus the own text, 256 characters in all.</summary>
    private static string Reason(CorrectionDto correction)
    {
        string text = correction.Reason switch
        {
            CorrectionReason.Return => "Zwrot towaru",
            CorrectionReason.Rebate => "Rabat / obniżka ceny",
            CorrectionReason.PriceError => "Błąd w cenie",
            CorrectionReason.QuantityError => "Błąd w ilości",
            CorrectionReason.VatRateError => "Błąd w stawce VAT",
            _ => "Korekta"
        };
        var own = correction.ReasonText;
        // Reason Other uses the own text alone, and the other reasons prefix it. Example: Rebate
        // with "extra" gives "Rabat / obniżka ceny: extra". Without own text, only the reason's
        // text is used.
        var reason = own is { Length: > 0 }
            ? correction.Reason == CorrectionReason.Other ? own : $"{text}: {own}"
            : text;
        // The combined text is cut after joining, so a long own text loses its end.
        return reason.Length <= MaxToken ? reason : reason[..MaxToken];
    }

    /// <summary>
    /// <c>Podmiot2</c>: the buyer's identifier, name ("Klient detaliczny" without one) and address when given.
    /// </summary>
    private static XElement Buyer(SalesDocumentDetailDto document)
    {
        // KodKraju of the address comes from the same identifier, so a foreign tax id places the
        // address in that country.
        var id = FaPartyId.Of(document.CustomerTaxId);
        var identification = new XElement(Ns + "DaneIdentyfikacyjne", id.Elements(Ns));
        identification.Add(El("Nazwa", string.IsNullOrWhiteSpace(document.CustomerName) ? "Klient detaliczny" : document.CustomerName));
        var buyer = new XElement(Ns + "Podmiot2", identification);
        // Addresses are split on '\n'. TrimEntries also strips a trailing '\r', and blank lines
        // are dropped. With no lines left, no Adres element is written.
        var lines = (document.CustomerAddress ?? "").Split('\n', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        if (lines.Length > 0)
            buyer.Add(Address(lines, id.Country));
        // JST and GV must follow Adres, so they are added after it.
        buyer.Add(El("JST", "2"), El("GV", "2")); // "Nie"; the element order follows the schema
        return buyer;
    }

    /// <summary>
    /// <c>Podmiot3</c>: a separate recipient (<c>Rola</c> 2), when the document names one.
    /// </summary>
    private static XElement? Recipient(SalesDocumentDetailDto document)
    {
        // Podmiot3 exists only when the document names a recipient; its tax id and address alone
        // are not enough.
        if (string.IsNullOrWhiteSpace(document.RecipientName))
            return null;

        var id = FaPartyId.Of(document.RecipientTaxId);
        var identification = new XElement(Ns + "DaneIdentyfikacyjne", id.Elements(Ns), El("Nazwa", document.RecipientName));
        var recipient = new XElement(Ns + "Podmiot3", identification);
        var lines = (document.RecipientAddress ?? "").Split('\n', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        if (lines.Length > 0)
            recipient.Add(Address(lines, id.Country));
        recipient.Add(El("Rola", "2"));
        return recipient;
    }

    /// <summary>The 'PL' prefix of <c>Podmiot1</c>: written when the document has an intra-Community supply or an EU service.</summary>
    private static XElement? SellerPrefix(SalesDocumentDetailDto document, FaContext context) =>
        Kinds(document, context).Any(k => k is VatRateKind.IntraCommunity0 or VatRateKind.NotSubjectArt100)
            ? El("PrefiksPodatnika", "PL")
            : null;

    /// <summary>
    /// Every VAT-rate kind of a document: its lines and, for a correction, also the state after.
    /// </summary>
    private static HashSet<VatRateKind> Kinds(SalesDocumentDetailDto document, FaContext context) => document.Lines
        .Select(l => context.KindOf(l.VatCode, l.VatRate))
        .Concat(document.Correction?.After.Select(l => context.KindOf(l.VatCode, l.VatRate)) ?? [])
        .ToHashSet();

    /// <summary>
    /// One <c>AdresL1</c> element ("-" without lines) and an optional <c>AdresL2</c> joining the remaining lines.
    /// <paramref name="country"/> is the party's country from its identifier.
    /// </summary>
    private static XElement Address(IReadOnlyList<string> lines, string country = "PL") =>
        new(Ns + "Adres",
            El("KodKraju", country),
            El("AdresL1", lines.Count > 0 ? lines[0] : "-"),
            lines.Count > 1 ? El("AdresL2", string.Join(", ", lines.Skip(1))) : null);

    /// <summary>The mandatory annotations (<c>Adnotacje</c>): exemption, reverse charge and split payment from the document, the rest "no".</summary>
    private static XElement Annotations(SalesDocumentDetailDto document, FaContext context)
    {
        var kinds = Kinds(document, context);
        XElement exemption;
        // An exempt line needs a legal basis. Without one on the document or on any exempt rate,
        // building fails.
        if (kinds.Contains(VatRateKind.Exempt))
        {
            // The legal basis of an exempt delivery goes into P_19A: the document's own, else the first one
            // of an exempt rate; cut to the text-element limit.
            var basis = document.ExemptionBasis
                        ?? context.VatRates?.Values.FirstOrDefault(r => r.Kind == VatRateKind.Exempt && !string.IsNullOrWhiteSpace(r.ExemptionBasis))?.ExemptionBasis
                        ?? throw new DomainException("vat_exemption_basis_required", ["zw"]);
            // The basis is cut to 256 characters without collapsing its whitespace.
            var basisText = basis.Length <= MaxToken ? basis : basis[..MaxToken];
            exemption = new XElement(Ns + "Zwolnienie", El("P_19", "1"), El("P_19A", basisText));
        }
        else
        {
            exemption = new XElement(Ns + "Zwolnienie", El("P_19N", "1"));
        }

        return new XElement(Ns + "Adnotacje",
            El("P_16", "2"), // Cash accounting: no
            El("P_17", "2"), // Self-billing: no
            El("P_18", kinds.Any(k => k is VatRateKind.NotSubjectArt100 or VatRateKind.ReverseCharge) ? "1" : "2"), // Reverse charge
            El("P_18A", document.SplitPayment ? "1" : "2"), // Split payment
            exemption,
            new XElement(Ns + "NoweSrodkiTransportu", El("P_22N", "1")), // No new means of transport
            El("P_23", "2"), // Triangulation: no
            new XElement(Ns + "PMarzy", El("P_PMarzyN", "1")));
    }

    /// <summary>
    /// Decides the <c>Platnosc</c> block:
    /// <list type="bullet">
    /// <item>an advance invoice, or a single payment that settles the document: <c>Zaplacono</c> and the payment date;</item>
    /// <item>several payments, or one that leaves an amount to pay: one <c>ZaplataCzesciowa</c> per payment;</item>
    /// <item>an unsettled document also gets a <c>TerminPlatnosci</c> when a due date exists and, for a transfer or an unknown method, the 'NrRB' of the account.</item>
    /// </list>
    /// The payment form of the document is always written.
    /// </summary>
    private static XElement Payment(SalesDocumentDetailDto document, string kind, FaContext context)
    {
        var payment = new XElement(Ns + "Platnosc");
        // An advance invoice ignores recorded payments; only amounts above zero are counted,
        // oldest first.
        var payments = kind == "ZAL"
            ? []
            : document.Advance?.Settlement?.Payments
                     .Where(p => p.Amount > decimal.Zero)
                     .OrderBy(p => p.ReceivedOn)
                     .ToList() ?? [];
        // A document counts as settled only when at least one payment exists and nothing is left
        // to pay. ToPay at zero with no payments leaves it unsettled, with a due date and account.
        var finalSettlement = kind == "ZAL" || (payments.Count > 0 && document.ToPay <= decimal.Zero);
        // An advance without ReceivedOn writes no payment date, yet it still counts as settled, so
        // it gets no due date or account either.
        if (kind == "ZAL" && document.Advance?.ReceivedOn is { } receivedOn)
            payment.Add(El("Zaplacono", "1"), El("DataZaplaty", Date(receivedOn)));
        else if (payments.Count == 1 && finalSettlement)
            payment.Add(El("Zaplacono", "1"), El("DataZaplaty", Date(payments[0].ReceivedOn)));
        else if (payments.Count > 0)
        {
            // Only the last 100 payments are written.
            payment.Add(El("ZnacznikZaplatyCzesciowej", finalSettlement ? "2" : "1"));
            // The list is sorted by date, so TakeLast keeps the 100 most recent payments.
            payment.Add(payments.TakeLast(MaxPartPayments).Select(p => new XElement(Ns + "ZaplataCzesciowa",
                El("KwotaZaplatyCzesciowej", Money(p.Amount)),
                El("DataZaplatyCzesciowej", Date(p.ReceivedOn)),
                p.PaymentMethod is not null && context.PaymentMethods.TryGetValue(p.PaymentMethod, out var part)
                    ? Form(part.Kind, part.Name)
                    : [])));
        }

        if (!finalSettlement && document.DueDate is { } dueDate)
            payment.Add(new XElement(Ns + "TerminPlatnosci", El("Termin", Date(dueDate))));

        payment.Add(Form(context.PaymentKind, context.PaymentMethodName));
        // The account is written only when it has at least ten digits after all separators are
        // removed; a shorter value is left out.
        if (!finalSettlement && context.PaymentKind is null or PaymentKind.Transfer && Digits(context.BankAccount) is var digits && digits.Length >= 10)
            payment.Add(new XElement(Ns + "RachunekBankowy", El("NrRB", digits)));
        return payment;
    }

    /// <summary>A payment form from the method's kind; another kind is described by its name, an unknown one has none.</summary>
    private static XElement[] Form(PaymentKind? kind, string name) => kind switch
    {
        PaymentKind.Cash => [El("FormaPlatnosci", "1")],
        PaymentKind.Card => [El("FormaPlatnosci", "2")],
        PaymentKind.Transfer => [El("FormaPlatnosci", "6")],
        PaymentKind.Other => Token(name) is { } i ? [El("PlatnoscInna", "1"), El("OpisPlatnosci", i)] : [],
        _ => []
    };

    /// <summary>Text with its whitespace collapsed, cut to 256 characters; <c>null</c> when empty.</summary>
    private static string? Token(string text)
    {
        // A null name is treated as empty.
        var t = Regex.Replace(text ?? "", @"\s+", " ").Trim();
        if (t.Length == 0) return null;
        return t.Length <= MaxToken ? t : t[..MaxToken];
    }

    /// <summary>The document's note in the <c>Stopka</c>; <c>null</c> when notes are turned off or the note is empty.</summary>
    private static XElement? Footer(SalesDocumentDetailDto document, FaContext context) =>
        context.DocumentNotes && SalesDocumentNotes.Normalize(document.Notes) is { } notes
            ? new XElement(Ns + "Stopka", new XElement(Ns + "Informacje", El("StopkaFaktury", notes)))
            : null;

    /// <summary>
    /// The 512-character limit applies only to P_7.
    /// </summary>
    private static string Name(string name) => name.Length <= 512 ? name : name[..512];

    /// <summary>
    /// A free description into <c>DodatkowyOpis</c> rows (key, value up to 256); the limit is kept on character boundaries,
    /// preferring a break at the last space.
    /// </summary>
    private static IEnumerable<XElement> Descriptions(int row, string description)
    {
        var rest = Regex.Replace(description ?? "", @"\s+", " ").Trim();
        while (rest.Length > 0)
        {
            var take = rest.Length;
            if (take > MaxToken)
            {
                // LastIndexOf searches backwards from index 256 inclusive, so a space right after
                // the 256th character still counts as a break.
                var space = rest.LastIndexOf(' ', MaxToken);
                // A piece longer than 256 characters breaks at its last space when that space lies
                // past position 128. Otherwise it is cut at 256, or at 255 when character 256
                // would be the first half of a surrogate pair. Example: 300 characters with the
                // last space before 256 at index 200 give a 200-character row, then the remaining
                // 99.
                take = space > 128 ? space : char.IsHighSurrogate(rest[MaxToken - 1]) ? MaxToken - 1 : MaxToken;
            }

            yield return new XElement(Ns + "DodatkowyOpis",
                El("NrWiersza", row.ToString(CultureInfo.InvariantCulture)),
                El("Klucz", DescriptionKey),
                El("Wartosc", rest[..take].Trim()));
            // The remainder is trimmed so that the next row never starts with the space the break
            // was made at.
            rest = rest[take..].Trim();
        }
    }

    private static XElement El(string name, string value) => new(Ns + name, value);

    private static string Date(DateOnly date) => date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// An amount with two decimal places, regardless of the OS culture.
    /// </summary>
    private static string Money(decimal value) => value.ToString("0.00", CultureInfo.InvariantCulture);

    /// <summary>The quantity with at most six decimal places, in its shortest form.</summary>
    private static string Quantity(decimal value) => value.ToString("0.######", CultureInfo.InvariantCulture);
}
