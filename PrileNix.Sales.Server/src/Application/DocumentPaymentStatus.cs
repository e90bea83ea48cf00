/*
 * Payment status of marked documents, built from the database, the payment mode, the payment
 * sources and a clock, with an optional plugin check.
 */
using PrileNix.Contracts.Server;
using PrileNix.Sales.Contracts;
using PrileNix.Sales.Server.Domain;
using PrileNix.Sales.Server.Infrastructure;
using Microsoft.EntityFrameworkCore;

namespace PrileNix.Sales.Server.Application;

/// <summary>
/// Оплаченность отмеченных документов.
/// </summary>
internal sealed partial class DocumentPaymentStatus(
    SalesDbContext db,
    SalesPaymentMode mode,
    IEnumerable<IDocumentPaymentSource> sources,
    TimeProvider clock,
    IPluginAvailability? availability = null) : IDocumentPaymentStatus
{
    /// <summary>
    /// Holds the document types whose payment status is tracked: corrections and receipt returns.
    /// </summary>
    private static readonly SalesDocumentType[] Tracked =
        [SalesDocumentType.Correction, SalesDocumentType.ReceiptReturn];
}
