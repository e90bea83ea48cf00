/*
 * Builds a printable confirmation that a sales document was accepted by KSeF, unless the plugin's
 * "customer_print" setting is "invoice", in which case the invoice print is returned instead.
 * GetAsync loads the sales document and its accepted submission, then fills a PrintDocument with
 * header fields, seller, buyer and optional recipient parties, numbered line rows and totals. The
 * verification link is printed as text and as a QR image made by Qr. FindLatestAsync and
 * CustomerOfAsync answer id lookups from the same submission table and document reader.
 */
using PrileNix.Ksef.Contracts;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;

using QRCoder;

using PrileNix.Contracts.Dictionaries;
using PrileNix.Contracts.Localization;
using PrileNix.Contracts.Server;
using PrileNix.Domain;
using PrileNix.Ksef.Server.Domain;
using PrileNix.Ksef.Server.Infrastructure;
using PrileNix.Sales.Contracts;

namespace PrileNix.Ksef.Server.Printing;

internal sealed class KsefConfirmationPrintProvider(
    KsefDbContext db,
    ISalesDocumentReader documents,
    IStringLocalizer localizer,
    IPluginSettings settings,
    KsefInvoicePrint invoice
    ) : IPrintDataProvider
{
    public async Task<PrintDocument> GetAsync(Guid id, PrintContext context, CancellationToken cancellationToken)
    {
        // The setting is read on every call, and any value other than "invoice" falls through to
        // the confirmation.
        if ((await settings.GetAsync("ksef", cancellationToken)).Text("customer_print") == "invoice")
            return await invoice.GetAsync(id, context, localizer, cancellationToken);

        var document = await documents.GetAsync(id, cancellationToken)
            ?? throw new NotFoundException("SalesDocument", id);
        // No accepted submission raises ksef_not_accepted with the document number, and
        // SingleOrDefaultAsync throws if a document has more than one.
        var submission = await db.Submissions.AsNoTracking()
            .SingleOrDefaultAsync(s => s.DocumentId == id && s.Status == KsefSubmissionStatus.Accepted, cancellationToken)
            ?? throw new DomainException("ksef_not_accepted", document.Number);

        var texts = localizer;
        var result = new PrintDocument
        {
            Title = texts["Ksef.Confirmation"],
            Number = document.Number,
            Notes = texts["Ksef.Confirmation.Note"],
            Code = new PrintCode(
                Qr(submission.VerificationUrl),
                $"{texts["Ksef.Number"]}: {submission.KsefNumber}",
                submission.VerificationUrl)
        };
        result.Fields.Add(new PrintField(texts["Ksef.Number"], submission.KsefNumber));
        // Dates are shifted to local time and formatted with the print culture: "d" gives a short
        // date and "g" a short date with time. A missing AcceptedAt prints as an empty string.
        result.Fields.Add(new PrintField(texts["Sales.Document.IssuedAt"], document.IssuedAt.ToLocalTime()
            .ToString("d", context.Culture)));
        result.Fields.Add(new PrintField(texts["Ksef.AcceptedAt"], submission.AcceptedAt?
            .ToLocalTime().ToString("g", context.Culture) ?? ""));
        result.Fields.Add(new PrintField(texts["Ksef.DocumentType"], texts.Enum(document.Type)));

        // The NIP stored on the submission takes precedence over the company tax id, and when both
        // are null the party has no tax line.
        result.Parties.Add(new PrintParty(
            texts["Print.Seller"],
            context.Company.Name,
            context.Company.AddressLines,
            (submission.SellerNip ?? context.Company.TaxId) is { } sellerTaxId
                ? $"{texts["Sales.Customer.TaxId"]}: {sellerTaxId}"
                : null));
        // A blank customer name prints as "-". The address is split on newlines with entries
        // trimmed and empty ones dropped, so "Street 1\n\n City " yields two lines.
        result.Parties.Add(new PrintParty(
            texts["Print.Buyer"],
            string.IsNullOrWhiteSpace(document.CustomerName) ? "-" : document.CustomerName!,
            (document.CustomerAddress ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries
                | StringSplitOptions.TrimEntries),
            document.CustomerTaxId is { } taxId ? $"{texts["Sales.Customer.TaxId"]}: {taxId}" : null));
        // A recipient party is added only when a recipient name exists.
        if (document.RecipientName is not null)
            result.Parties.Add(new PrintParty(
                texts["Sales.Order.Recipient"], document.RecipientName,
                (document.RecipientAddress ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries
                    | StringSplitOptions.TrimEntries),
                document.RecipientTaxId is { } recipientTaxId
                    ? $"{texts["Sales.Customer.TaxId"]}: {recipientTaxId}" : null));

        result.Columns.AddRange(
        [
            new("no", texts["Print.No"], PrintAlign.Right, 0.4f),
            new("name", texts["Sales.Order.Product"], PrintAlign.Left, 3.6f),
            new("qty", texts["Common.Quantity"], PrintAlign.Right, 0.8f),
            new("rate", texts["Sales.Order.VatRate"], PrintAlign.Right, 0.6f),
            new("gross", texts["Sales.Line.GrossValue"], PrintAlign.Right, 1)
        ]);
        // This running counter numbers rows from 1 in the order the document lists its lines.
        var number = 0;
        // Quantity keeps up to four decimals, so 1.5 prints "1.5". The rate column shows the VAT
        // code only when it is non-empty and differs from DictionaryRules.RateValue of the rate;
        // otherwise it shows the rate with up to two decimals, so 23 prints "23%".
        foreach (SalesDocumentLineDto line in document.Lines)
            result.Rows.Add(new Dictionary<string, string>
            {
                ["no"] = (++number).ToString(),
                ["name"] = line.ProductName,
                ["qty"] = line.Quantity.ToString("0.####"),
                ["rate"] = line.VatCode is { Length: > 0 } vatCode
                    && vatCode != DictionaryRules.RateValue(line.VatRate)
                        ? vatCode : line.VatRate.ToString("0.##") + "%",
                ["gross"] = line.GrossValue.ToString("N2")
            });
        // Money uses "N2" with the thread's current culture rather than context.Culture, giving
        // two decimals with group separators.
        result.Totals.Add(new PrintField(texts["Sales.Order.NetTotal"], document.NetTotal.ToString("N2")));
        result.Totals.Add(new PrintField(texts["Sales.Document.VatTotal"], document.VatTotal.ToString("N2")));
        result.Totals.Add(new PrintField(texts["Sales.Order.GrossTotal"],
            document.GrossTotal.ToString("N2") + " " + texts["Print.Currency"]));
        return result;
    }

    /// <summary>
    /// Returns the document of the most recently accepted submission, or null when none is
    /// accepted.
    /// </summary>
    public Task<Guid?> FindLatestAsync(CancellationToken cancellationToken) => db.Submissions.AsNoTracking()
        .Where(s => s.Status == KsefSubmissionStatus.Accepted).OrderByDescending(s => s.AcceptedAt)
        .Select(s => (Guid?)s.DocumentId).FirstOrDefaultAsync(cancellationToken);

    /// <summary>
    /// Returns null when the document is not found.
    /// </summary>
    public async Task<Guid?> CustomerOfAsync(Guid id, CancellationToken cancellationToken)
        => (await documents.GetAsync(id, cancellationToken))?.CustomerId;

    /// <summary>
    /// Encodes the link with error correction level M and renders a PNG at 8 pixels per module,
    /// disposing the generator and the code data afterwards.
    /// </summary>
    public static byte[] Qr(string link)
    {
        using QRCodeGenerator generator = new();
        using var data = generator.CreateQrCode(link, QRCodeGenerator.ECCLevel.M);
        return new PngByteQRCode(data).GetGraphic(8);
    }
}
