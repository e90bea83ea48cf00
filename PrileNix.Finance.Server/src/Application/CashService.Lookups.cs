using Microsoft.EntityFrameworkCore;
using PrileNix.Finance.Contracts;
using PrileNix.Finance.Server.Domain;

namespace PrileNix.Finance.Server.Application;

/// <summary>Helpers the other parts of the cash service call and none of them holds.</summary>
public sealed partial class CashService
{
    /// <summary>The operation with its allocations; editable while its report is open.</summary>
    private async Task<OperationDto> OperationAsync(CashOperation operation, CancellationToken cancellationToken)
    {
        var editable = await db.CashReports.AsNoTracking()
            .AnyAsync(r => r.Id == operation.ReportId && r.Status == CashReportStatus.Open, cancellationToken);
        var allocations = await (from a in db.Allocations.AsNoTracking()
                                 join s in db.Settlements.AsNoTracking() on a.SettlementId equals s.Id
                                 where a.OperationId == operation.Id
                                 orderby a.Date
                                 select new OperationAllocationDto(a.Id, s.Id, s.Number, a.Date, a.PaidAmount ?? a.Amount)
                                 {
                                     Currency = s.Currency,
                                     CurrencyAmount = a.CurrencyAmount
                                 })
            .ToListAsync(cancellationToken);
        // The order payment line booked with an inflow on an order, matched by the operation number.
        decimal? orderPaymentSettled = null;
        if (operation.Direction == CashDirection.Income && operation.SourceDocumentId is { } orderId)
        {
            orderPaymentSettled = await db.Settlements.AsNoTracking()
                .Where(s => s.Source == SettlementSource.OrderPayment && s.SourceDocumentId == orderId && s.Number == operation.Number)
                .Select(s => (decimal?)s.SettledAmount)
                .FirstOrDefaultAsync(cancellationToken);
        }
        return new OperationDto(
            operation.Id, operation.RegisterId, operation.RegisterCode, operation.RegisterType,
            operation.ReportId, operation.Number, operation.Date, operation.Direction, operation.Amount, operation.AllocatedAmount,
            operation.CustomerId, operation.CustomerName, operation.Description ?? "", editable, allocations)
        {
            CounterpartyAccount = operation.CounterpartyAccount,
            AccountOnWhiteList = operation.AccountOnWhiteList,
            AccountCheckRequestId = operation.AccountCheckRequestId,
            AccountCheckedAt = operation.AccountCheckedAt,
            OrderPaymentSettled = orderPaymentSettled
        };
    }

    /// <summary>The payment date mode of the finance settings (payment.receivable_date or
    /// payment.payable_date): the issue date, the due date or today.</summary>
    private async Task<SettleDateMode> DefaultDateModeAsync(SettlementKind kind, CancellationToken cancellationToken)
    {
        var settings = pluginSettings is null ? null : await pluginSettings.GetAsync("finance", cancellationToken);
        return settings?.Text(kind == SettlementKind.Receivable ? PaymentDateSettings.Receivables : PaymentDateSettings.Payables) switch
        {
            PaymentDateSettings.IssueDate => SettleDateMode.IssueDate,
            PaymentDateSettings.DueDate => SettleDateMode.DueDate,
            _ => SettleDateMode.Today,
        };
    }

    /// <summary>"Code – Name" of the given points of sale; unknown ones are left out.</summary>
    private async Task<Dictionary<Guid, string>> PointNamesAsync(IEnumerable<Guid> ids, CancellationToken cancellationToken)
    {
        var wanted = ids.ToHashSet();
        return (await points.GetAllAsync(cancellationToken))
            .Where(p => wanted.Contains(p.Id))
            .ToDictionary(p => p.Id, p => p.Code + " – " + p.Name);
    }
}
