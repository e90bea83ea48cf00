/*
 * Supplies print data for a purchase invoice received through KSeF. The document is built from the
 * stored XML, the seller is marked as its issuer, and a verification QR code is attached. It also
 * finds the most recently issued purchase that has stored XML.
 */
using PrileNix.Contracts.Server;
using PrileNix.Ksef.Server.Infrastructure;
using PrileNix.Ksef.Server.Printing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;

namespace PrileNix.Ksef.Server.Application;

// =============================================================================
// Wydruk faktury zakupu (z pliku XML) — jak KsefConfirmationPrintProvider.
// =============================================================================

internal sealed class KsefPurchasePrintProvider : IPrintDataProvider
{
    private readonly KsefPurchaseService purchases;
    private readonly KsefDbContext db;
    private readonly KsefEnvironment environment;
    private readonly IStringLocalizer localizer;

    public KsefPurchasePrintProvider(KsefPurchaseService purchases, KsefDbContext db,
        KsefEnvironment environment, IStringLocalizer localizer)
    {
        this.purchases = purchases; this.db = db;
        this.environment = environment; this.localizer = localizer;
    }

    public async Task<PrintDocument> GetAsync(Guid id, PrintContext context, CancellationToken cancellationToken)
    {
        string xml = await purchases.XmlAsync(id, cancellationToken);
        // SingleAsync throws when no purchase row has this id; the row supplies the seller NIP,
        // issue date and KSeF number used for the code.
        var purchase = await db.Purchases.AsNoTracking()
            .SingleAsync(p => p.Id == id, cancellationToken);

        var document = FaVisualization.Read(xml, localizer, context.Culture);
        document.OtherIssuer = true; // faktura od KONTRAHENTA, nie od tej firmy

        // The link combines the environment's QR base URL, the seller NIP, the issue date and a
        // hash of the same XML that was rendered.
        string link = FaXmlBuilder.VerificationUrl((await environment.GetAsync(cancellationToken)).QrUrl,
            purchase.SellerNip, purchase.IssueDate, FaXmlBuilder.Hash(xml));
        document.Code = new PrintCode(KsefConfirmationPrintProvider.Qr(link), purchase.KsefNumber, link);
        return document;
    }

    /// <summary>
    /// Only purchases with stored XML qualify, ordered by issue date with the newest first; returns
    /// null when none exists.
    /// </summary>
    public async Task<Guid?> FindLatestAsync(CancellationToken cancellationToken) =>
        await db.Purchases.AsNoTracking()
            .Where(p => p.Xml != null)
            .OrderByDescending(p => p.IssueDate)
            .Select(p => (Guid?)p.Id)
            .FirstOrDefaultAsync(cancellationToken);
}
