using PrileNix.Domain;
using Microsoft.EntityFrameworkCore;
using PrileNix.Finance.Contracts;
using PrileNix.Finance.Server.Domain;
using PrileNix.Sales.Contracts;

namespace PrileNix.Finance.Server.Application;

public sealed partial class CashService
{
    #region documents

    /// <summary>Records a <b>receipt</b>'s money into the cash register of the document's point
    /// of sale and, when a <paramref name="receivable"/> is given, settles it with the paid
    /// amount. A document without a point of sale is refused.</summary>
    public async Task RecordDocumentPaymentAsync(SalesDocumentIssuedEvent document,
        Settlement? receivable, CancellationToken cancellationToken)
    {
        // A payment is booked only into a point of sale's register, so a document without one
        // fails before anything is read.
        var pointOfSaleId = document.PointOfSaleId
            ?? throw new DomainException("payment_requires_point_of_sale");
        // SingleOrDefault expects at most one active cash register per point of sale; a second
        // active one makes the query throw.
        var register = await db.Registers.SingleOrDefaultAsync(r =>
            r.PointOfSaleId == pointOfSaleId && r.Type == RegisterType.Cash && r.IsActive,
            cancellationToken)
            ?? throw new DomainException("cash_register_missing");

        var report = await OpenReportOfAsync(register, cancellationToken);

        // The booking date is the issue day in the location's time zone, not UTC: issued at 23:30
        // UTC in a UTC+2 zone books on the next day.
        var date = DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(document.IssuedAt, calendar.Zone).DateTime);
        // A given receivable's issue date takes precedence over the document's own local date.
        var operation = await RecordAsync(register, report, CashDirection.Income,
            receivable?.IssueDate ?? date,
            document.PaidAmount,
            document.CustomerId,
            document.CustomerId is null ? null : document.CustomerName,
            localizer["Finance.Operation.PaymentFor", document.Number],
            document.DocumentId,
            cancellationToken);

        if (receivable is not null) operation.Settle(receivable, document.PaidAmount, null);
    }

    /// <summary>Records a <b>return</b>'s money paid out of the cash register of the document's
    /// point of sale and, when a <paramref name="payable"/> is given, settles it with the paid
    /// amount.</summary>
    public async Task RecordDocumentRefundAsync(SalesDocumentIssuedEvent document,
        Settlement? payable, CancellationToken cancellationToken)
    {
        var pointOfSaleId = document.PointOfSaleId
            ?? throw new DomainException("payment_requires_point_of_sale");
        var register = await db.Registers.SingleOrDefaultAsync(r =>
            r.PointOfSaleId == pointOfSaleId && r.Type == RegisterType.Cash && r.IsActive,
            cancellationToken)
            ?? throw new DomainException("cash_register_missing");

        var report = await OpenReportOfAsync(register, cancellationToken);

        var date = DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(document.IssuedAt, calendar.Zone).DateTime);
        var operation = await RecordAsync(register, report, CashDirection.Expense,
            payable?.IssueDate ?? date,
            document.PaidAmount,
            document.CustomerId,
            document.CustomerId is null ? null : document.CustomerName,
            localizer["Finance.Operation.RefundFor", document.Number],
            document.DocumentId,
            cancellationToken);

        if (payable is not null) operation.Settle(payable, document.PaidAmount, null);
    }

    /// <summary>The cost document numbers of the given settlements (settlement id → number) —
    /// a single round trip for lists that reference them.</summary>
    public async Task<Dictionary<Guid, string>> SupplierNumbersAsync(IEnumerable<Settlement> list,
        CancellationToken cancellationToken)
    {
        // Settlements without a cost document are dropped; the same settlement id given twice
        // makes ToDictionary throw.
        var documents = list.Where(s => s.Source == SettlementSource.CostDocument && s.SourceDocumentId is not null)
            .ToDictionary(s => s.Id, s => s.SourceDocumentId!.Value);
        if (documents.Count == 0) return [];

        // Several settlements can point to one document, so each document id is queried once.
        var ids = documents.Values.Distinct().ToList();
        var numbers = await db.CostDocuments.AsNoTracking()
            .Where(d => ids.Contains(d.Id))
            .ToDictionaryAsync(d => d.Id, d => d.Number, cancellationToken);

        // Settlements whose document is not found are left out of the result.
        return documents.Where(p => numbers.ContainsKey(p.Value))
            .ToDictionary(p => p.Key, p => numbers[p.Value]);
    }

    #endregion
}
