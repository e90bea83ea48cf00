/*
 * Moves pending payment registrations from sales into Finance settlements. A scheduled run opens a
 * service scope and calls TakeOverAsync. That method fetches the pending set and, inside one unit
 * of work, creates a settlement for each document and each order payment. It then marks the set as
 * transferred within the same unit. Items whose settlement already exists in the database are
 * skipped, and the result reports how many settlements were created.
 */
using PrileNix.Contracts.Server;
using PrileNix.Finance.Contracts;
using PrileNix.Finance.Server.Domain;
using PrileNix.Finance.Server.Infrastructure;
using PrileNix.Sales.Contracts;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace PrileNix.Finance.Server.Application;

/// <summary>
/// One-time consolidation of payment registrations: sales take its document payments and slotted order payments out,
/// and Finance makes its settlements from them in one transaction.
/// </summary>
public sealed class SalesPaymentsTakeoverJob(IServiceScopeFactory scopes) : IScheduledJob
{
    public const string Key = "finance.sales-payments";
    /// <summary>
    /// Prepended to the order payment id to form the settlement's external reference, which is also
    /// how an earlier takeover of the same payment is detected.
    /// </summary>
    public const string ReferencePrefix = "sales:";

    public async Task<JobResult> ExecuteAsync(JobContext context, CancellationToken cancellationToken)
    {
        // Services resolved in TakeOverAsync come from this scope and are disposed with it when
        // the run ends.
        await using var scope = scopes.CreateAsyncScope();
        return await TakeOverAsync(scope.ServiceProvider, context, cancellationToken);
    }

    /// <summary>
    /// Public and static so it can run against any service provider; context may be null, in which
    /// case nothing is logged.
    /// </summary>
    public static async Task<JobResult> TakeOverAsync(IServiceProvider services, JobContext? context, CancellationToken cancellationToken)
    {
        var transfer = services.GetRequiredService<ISalesPaymentTransfer>();
        var pending = await transfer.PendingAsync(cancellationToken);
        // With nothing pending, no unit of work is opened and nothing is marked transferred.
        if (pending is null) return JobResult.Success("0");

        var db = services.GetRequiredService<FinanceDbContext>();
        var clock = services.GetRequiredService<TimeProvider>();
        var (documents, payments) = await services.GetRequiredService<IUnitOfWork>().ExecuteAsync(async ct =>
        {
            var now = clock.GetUtcNow();
            var documentCount = 0;
            var paymentCount = 0;

            foreach (var document in pending.Documents)
            {
                var exists = await db.Settlements.AnyAsync(s =>
                    s.Source == SettlementSource.SalesDocument && s.SourceDocumentId == document.DocumentId, ct);
                if (exists) continue;
                // A missing due date, or one earlier than the issue date, is replaced by the issue
                // date.
                db.Settlements.Add(Settlement.FromSalesDocument(
                    document.DocumentId, document.Number, document.CustomerId, document.CustomerName, document.CustomerTaxId,
                    document.IssueDate, document.DueDate is { } due && due >= document.IssueDate ? due : document.IssueDate,
                    document.PaymentMethod, document.Remaining, document.PointOfSaleId, now));
                documentCount++;
            }

            foreach (var payment in pending.OrderPayments)
            {
                // Format N writes the Guid as 32 hex digits without hyphens, so the reference is
                // the prefix followed by those digits.
                var reference = ReferencePrefix + payment.PaymentId.ToString("N");
                var exists = await db.Settlements.AnyAsync(s =>
                    s.Source == SettlementSource.OrderPayment && s.ExternalReference == reference, ct);
                if (exists) continue;
                // The payment note is used when present, otherwise the order number.
                var settlement = Settlement.OrderPayment(payment.OrderId, payment.OrderNumber, payment.CustomerId,
                    payment.CustomerName, payment.CustomerTaxId, payment.Note ?? payment.OrderNumber, payment.Date,
                    payment.Remaining, null, reference, now, payment.InvoiceRequested);
                if (payment.AdvanceInvoiceId is { } advanceInvoiceId)
                    settlement.LinkAdvanceInvoice(advanceInvoiceId, payment.AdvanceInvoiceNumber ?? "");
                db.Settlements.Add(settlement);
                paymentCount++;
            }

            // Runs inside the unit of work, so the transfer mark and the new settlements succeed
            // or fail together.
            await transfer.MarkTransferredAsync(ct);
            return (documentCount, paymentCount);
        }, cancellationToken);

        context?.Log($"Taken over from sales: {documents} documents, {payments} order payments.");
        // The success value is the total of newly created settlements; skipped ones are not
        // counted.
        return JobResult.Success($"{documents + payments}");
    }
}
