/*
 * Reports why a sales document may not be edited: the document counts as paid here when payment
 * tracking is enabled and at least one payment row for it has not been transferred.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json;
using FluentValidation;
using Microsoft.AspNetCore.Authorization;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using PrileNix.Contracts.Server;
using PrileNix.Domain;
using PrileNix.Inventory.Contracts;
using PrileNix.Sales.Server.Domain;
using PrileNix.Sales.Server.Infrastructure;
using PrileNix.Sales.Contracts;

namespace PrileNix.Sales.Server.Application;

internal sealed class SalesPaidDocumentGuard(SalesDbContext db, SalesPaymentMode mode) : ISalesDocumentEditGuard
{
    /// <summary>
    /// Returns the tag with a null argument, or null to allow editing; when the mode is disabled,
    /// &amp;&amp; skips the database query.
    /// </summary>
    public async Task<(string Tag, string Argument)?> BlockReasonAsync(Guid documentId,
        CancellationToken cancellationToken = default) =>
        mode.Enabled && await db.Payments.AnyAsync(p => p.DocumentId == documentId &&
                p.TransferredAt == null, cancellationToken) ? ("document_paid_here", null!) : null;
}
