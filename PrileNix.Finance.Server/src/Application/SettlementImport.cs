/*
 * Creates single settlements for import callers and saves each one at once. It builds either a
 * sales-document settlement from the document's remaining data, or an open manual settlement whose
 * sign picks payable or receivable, optionally carried in a foreign currency.
 */
using PrileNix.Finance.Contracts;
using PrileNix.Finance.Server.Domain;
using PrileNix.Finance.Server.Infrastructure;
using Microsoft.EntityFrameworkCore;

namespace PrileNix.Finance.Server.Application;

internal sealed class SettlementImport(FinanceDbContext db, TimeProvider clock) : ISettlementImport
{
    public async Task<Guid?> CreateAsync(ImportedSettlement data, CancellationToken cancellationToken = default)
    {
        // A zero remaining amount, or an existing settlement for the same document, yields null
        // and writes nothing.
        if (data.Remaining == 0 ||
            await db.Settlements.AnyAsync(s => s.Source == SettlementSource.SalesDocument && s.SourceDocumentId == data.DocumentId, cancellationToken))
            return null;

        // A due date earlier than the issue date is moved to the issue date.
        var settlement = Settlement.FromSalesDocument(data.DocumentId, data.Number, data.CustomerId, data.CustomerName,
            data.TaxId, data.IssueDate, data.DueDate < data.IssueDate ? data.IssueDate : data.DueDate, data.PaymentMethod,
            data.Remaining, null, clock.GetUtcNow());
        db.Settlements.Add(settlement);

        await db.SaveChangesAsync(cancellationToken);
        return settlement.Id;
    }

    public async Task<Guid> CreateOpenAsync(ImportedOpenSettlement data, CancellationToken cancellationToken = default)
    {
        // There is no duplicate check here. A remaining of -250 becomes a payable of 250, and a
        // positive remaining becomes a receivable.
        var amount = Math.Abs(data.Remaining);
        var settlement = Settlement.Manual(data.Remaining < 0 ? SettlementKind.Payable : SettlementKind.Receivable, data.Number,
            data.CustomerId, data.CustomerName, data.TaxId, data.Description, data.IssueDate,
            data.DueDate < data.IssueDate ? data.IssueDate : data.DueDate, data.PaymentMethod, amount, clock.GetUtcNow());
        if (data.Currency is { } currency)
            settlement.InCurrency(new PrileNix.Sales.Contracts.DocumentCurrencyDto(currency,
                Math.Round(amount / Math.Abs(data.CurrencyRemaining), 4, MidpointRounding.AwayFromZero), data.IssueDate, null,
                Math.Abs(data.CurrencyRemaining), 0, Math.Abs(data.CurrencyRemaining)));

        db.Settlements.Add(settlement);

        await db.SaveChangesAsync(cancellationToken);
        return settlement.Id;
    }
}
