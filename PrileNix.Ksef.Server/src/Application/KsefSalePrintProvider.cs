/*
 * Turns a stored sale invoice into printable data: the XML from the sale service is parsed into a
 * visualization, then a QR code is attached whose URL joins the environment's QR base, the seller
 * number, the issue date and a hash of that XML.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using PrileNix.Contracts.Server;
using PrileNix.Ksef.Server.Domain;
using PrileNix.Ksef.Server.Infrastructure;
using PrileNix.Ksef.Server.Printing;

namespace PrileNix.Ksef.Server.Application;

/// <summary>Renders a received KSeF sale invoice as the FA(3)
/// visualization with its verification QR code.</summary>
internal sealed class KsefSalePrintProvider(
   KsefSaleService sales, KsefDbContext db, KsefSendService send,
   KsefEnvironment environment, IStringLocalizer localizer) : IPrintDataProvider
{
   public async Task<PrintDocument> GetAsync(
      Guid id, PrintContext context, CancellationToken cancellationToken)
   {
      string xml = await sales.XmlAsync(id, cancellationToken);
      // SingleAsync throws when no sale row has this id.
      var sale = await db.Sales.AsNoTracking().SingleAsync(s => s.Id == id, cancellationToken);
      var print = FaVisualization.Read(xml, localizer, context.Culture);
      string qrUrl = (await environment.GetAsync(cancellationToken)).QrUrl;
      var seller = await send.SellerNipAsync(cancellationToken);
      // The hash is taken over the same XML string that was rendered.
      string url = FaXmlBuilder.VerificationUrl(
         qrUrl, seller, sale.IssueDate, FaXmlBuilder.Hash(xml));
      print.Code = new PrintCode(
         KsefConfirmationPrintProvider.Qr(url), sale.KsefNumber, url);
      return print;
   }

   /// <summary>
   /// Sales without XML are skipped; the result is null when none remain.
   /// </summary>
   public async Task<Guid?> FindLatestAsync(CancellationToken cancellationToken) =>
      await db.Sales.AsNoTracking().Where(s => s.Xml != null)
         .OrderByDescending(s => s.IssueDate)
         .Select(s => (Guid?)s.Id).FirstOrDefaultAsync(cancellationToken);
}
