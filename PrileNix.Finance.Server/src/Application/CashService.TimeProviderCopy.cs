/*
 * Reads cash data for display without tracking entities. One method assembles a single operation:
 * whether its cash report is posted, its allocations to settlements, and, for receipts, the
 * settled amount of the matching order payment. The other lists registers with the status of their
 * current reports and whether the caller may operate each one. Each method runs several separate
 * queries and builds the DTOs in memory.
 */
using Microsoft.EntityFrameworkCore;
using PrileNix.Contracts;
using PrileNix.Contracts.Server;
using PrileNix.Domain;
using PrileNix.Finance.Contracts;
using PrileNix.Finance.Server.Domain;
using PrileNix.Sales.Contracts;

namespace PrileNix.Finance.Server.Application;

/// <summary>
/// Application-операции модуля кассы: реестры и операции кассы.
/// </summary>
public sealed partial class CashService(FinanceDbContext context, TimeProvider timeProvider)
{
    /// <summary>Детализация операции: признак проведения кассового отчёта и распределения
    /// с расчётами (номер расчёта), упорядоченные по дате.</summary>
    public async Task<OperationDto> GetOperationAsync(Guid id, CancellationToken cancellationToken)
    {
        // Throws NotFoundException when no operation has this id; the result is then reused as the
        // filter source for the later queries.
        var operation = await context.Operations.AsNoTracking().SingleOrDefaultAsync(o => o.Id == id, cancellationToken)
            ?? throw new NotFoundException(nameof(CashOperation), id);

        // False when the operation has no report or its report is in any status other than Posted.
        var isPosted = await context.CashReports.AsNoTracking()
            .AnyAsync(r => r.Id == operation.ReportId && r.Status == (int)CashReportStatus.Posted, cancellationToken);

        // Inner join, so an allocation whose settlement row is missing is dropped. The amount
        // prefers PaidAmount and falls back to Amount: PaidAmount null and Amount 100 gives 100.
        var allocations = await (from a in context.Allocations.AsNoTracking()
                                 join s in context.Settlements.AsNoTracking() on a.SettlementId equals s.Id
                                 where a.OperationId == id
                                 orderby a.Date
                                 select new OperationAllocationDto(a.Id, s.Id, s.Number, a.Date, a.PaidAmount ?? a.Amount)
                                 {
                                     // Currency comes from the settlement, while CurrencyAmount
                                     // comes from the allocation itself.
                                     Currency = s.Currency,
                                     CurrencyAmount = a.CurrencyAmount
                                 })
            .ToListAsync(cancellationToken);

        // Отметка оплаты заказа — только для приходной операции с документом-основанием (совпадение по номеру).
        decimal? orderPaymentSettled = null;
        // Payments and receipts without a source document skip the query, leaving
        // orderPaymentSettled null.
        if (operation.Direction == CashDirection.Receipt && operation.SourceDocumentId is { } orderId)
        {
            // A settlement qualifies only if it is an order payment for this source document and
            // has the same number as the operation.
            orderPaymentSettled = await context.Settlements.AsNoTracking()
                .Where(s => s.Source == SettlementSource.OrderPayment && s.SourceDocumentId == orderId && s.Number == operation.Number)
                .Select(s => s.SettledAmount)
                .FirstOrDefaultAsync(cancellationToken);
        }

        return new OperationDto(
            operation.Id, operation.RegisterId, operation.RegisterCode, operation.RegisterType,
            operation.ReportId, operation.Number, operation.Date, operation.Direction, operation.Amount, operation.AllocatedAmount,
            operation.CustomerId, operation.CustomerName, operation.Description, isPosted, allocations)
        {
            CounterpartyAccount = operation.CounterpartyAccount,
            AccountOnWhiteList = operation.AccountOnWhiteList,
            AccountCheckRequestId = operation.AccountCheckRequestId,
            AccountCheckedAt = operation.AccountCheckedAt,
            OrderPaymentSettled = orderPaymentSettled
        };
    }

    /// <summary>Состояния реестров кассы: текущий отчёт, его статус и право работать с реестром.</summary>
    public async Task<IReadOnlyList<RegisterStateDto>> GetRegisterStatesAsync(RegisterType? type, CashAccess access, CancellationToken cancellationToken)
    {
        // A null type returns registers of every type.
        var registers = await context.Registers.AsNoTracking()
            .Where(r => type == null || r.Type == type)
            .ToListAsync(cancellationToken);

        // Registers without a current report are skipped, and Distinct means a shared report id is
        // queried once.
        var reportIds = registers.Where(r => r.CurrentReportId != null).Select(r => r.CurrentReportId!.Value).Distinct();

        // Loads all current reports in one query so the loop below needs no per-register lookup.
        var reportsById = await context.CashReports.AsNoTracking()
            .Where(r => reportIds.Contains(r.Id))
            .ToDictionaryAsync(r => r.Id, cancellationToken);

        // Status is null when a register has no current report or that report was not found.
        // Operate right is false without a current report, otherwise Authz.CanOperateRegister
        // decides by access and register code.
        return registers.Select(r => new RegisterStateDto(
            r.Id,
            r.Code,
            r.Type,
            r.Description,
            r.CurrentReportId,
            r.CurrentReportId is { } reportId && reportsById.TryGetValue(reportId, out var report) ? report.Status : null,
            r.CurrentReportId is not null && Authz.CanOperateRegister(access, BuildExecutor(null), r.Code)))
            .ToList();
    }
}
