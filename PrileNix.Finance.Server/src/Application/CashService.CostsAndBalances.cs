/*
 * Covers supplier cost payment, register balance summaries and the shared helpers behind cash
 * operations. Paying a cost finds the cost document and its payable settlement, checks register
 * access, takes the register's open report and a payment date, records an expense for the full
 * remaining amount and settles it against that payable. Balance summaries combine the accessible
 * registers with point and bank account names, open and latest reports, and today's operation
 * totals. RecordAsync and the settling steps only change entities tracked by the db context; no
 * code shown here saves them.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using PrileNix.Contracts.Server;
using PrileNix.Domain;
using PrileNix.Finance.Contracts;
using PrileNix.Finance.Server.Domain;
using PrileNix.Finance.Server.Infrastructure;
using PrileNix.Sales.Contracts;

namespace PrileNix.Finance.Server.Application;

public sealed partial class CashService
{
    /// <summary>
    /// Оплатить документ-затрату: СПИСАНИЕ по кассе, погашающее расчёт с поставщиком на весь остаток.
    /// </summary>
    public async Task<CashPosting> PayCostAsync(Guid costDocumentId, Guid registerId, CashAccess access, CancellationToken cancellationToken)
    {
        // The Local lookup returns a document this context already tracks, including one added but
        // not yet saved, before falling back to a database query.
        var document = db.CostDocuments.Local.FirstOrDefault(d => d.Id == costDocumentId)
            ?? await db.CostDocuments.SingleOrDefaultAsync(d => d.Id == costDocumentId, cancellationToken)
            ?? throw new NotFoundException(nameof(CostDocument), costDocumentId);
        // A cost document with no settlement has nothing to pay against, so it is refused.
        if (document.SettlementId is not { } settlementId)
        {
            throw new DomainException("cost_without_payable", document.Number);
        }

        // SingleAsync throws if the settlement row is missing; allocations are loaded only when it
        // is queried, and a tracked copy is used as it stands.
        var payable = db.Settlements.Local.FirstOrDefault(s => s.Id == settlementId)
            ?? await db.Settlements.Include(s => s.Allocations).SingleAsync(s => s.Id == settlementId, cancellationToken);
        // A zero or negative remainder means the cost is already paid, so a second payment of the
        // same document fails here.
        if (payable.Remaining <= 0)
        {
            throw new DomainException("cost_already_paid", document.Number);
        }

        // Access is checked before any number is taken or any operation is recorded.
        var register = await RegisterAsync(registerId, access, cancellationToken);
        var report = await OpenReportOfAsync(register, cancellationToken);
        var (date, _) = await PaymentDateAsync(SettlementKind.Payable, payable.IssueDate, payable.DueDate, report, cancellationToken);
        // The expense amount is the payable's whole remainder, and the payee comes from the
        // settlement's customer fields.
        var operation = await RecordAsync(register, report, CashDirection.Expense, date, payable.Remaining, payable.CustomerId, payable.CustomerName,
            (string)localizer["Finance.Operation.PaymentForSupplier", document.Number, document.SupplierNumber], null, cancellationToken);
        // The operation is settled with the same amount it was recorded for, so its whole amount
        // goes to this payable.
        operation.Settle(payable, payable.Remaining);
        return new CashPosting(operation.Id, operation.Number);
    }

    /// <summary>Сводки доступных касс: открытый отчёт, остаток и обороты (<see cref="BalanceCalculator.Snapshot"/>).</summary>
    public async Task<IReadOnlyList<RegisterBalanceDto>> BalancesAsync(RegisterType? type, CashAccess access, CancellationToken cancellationToken)
    {
        // The registers arrive filtered by access, active only, and ordered by type and code.
        var registers = await AccessibleAsync(access, cancellationToken);
        if (type is { } t)
        {
            registers = registers.Where(r => r.Type == t).ToList();
        }

        // Point names are fetched only for cash registers. In the bank name lookup below, when
        // account numbers repeat, the first name is kept.
        var names = (await PointNamesAsync(registers.Where(r => r.Type == RegisterType.Cash).Select(r => r.PointOfSaleId!.Value).ToList(), cancellationToken))
            .ToDictionary(p => p.Key, p => p.Value);
        // Bank registers are named after the company's account they hold.
        var banks = (await company.GetAsync(cancellationToken)).BankAccounts
            .GroupBy(a => a.Number).ToDictionary(g => g.Key, g => g.First().Name);
        // This dictionary only supplies the open-report flag of each summary.
        var reports = await db.CashReports
            .Where(r => registers.Select(x => x.Id).Contains(r.RegisterId) && r.Status == CashReportStatus.Open)
            .AsNoTracking().ToDictionaryAsync(r => r.RegisterId, cancellationToken);
        // A register without an open report shows the closing balance of its last report.
        var ids = registers.Select(x => x.Id).ToList();
        // Every register takes its balance from the report with the highest Ordinal, whether or
        // not that report is open; a register with no reports shows 0.
        var last = await db.CashReports.AsNoTracking()
            .Where(r => ids.Contains(r.RegisterId))
            .GroupBy(r => r.RegisterId)
            .Select(g => g.OrderByDescending(r => r.Ordinal).First())
            .ToDictionaryAsync(r => r.RegisterId, cancellationToken);
        // One clock reading is shared, so every register counts the same day.
        var today = calendar.Today;
        // Totals are grouped by register and direction over operations whose Date is today.
        var moves = await db.Operations.AsNoTracking()
            .Where(o => ids.Contains(o.RegisterId) && o.Date == today)
            .GroupBy(o => new { o.RegisterId, o.Direction })
            .Select(g => new { g.Key.RegisterId, g.Key.Direction, Amount = g.Sum(o => o.Amount) })
            .ToListAsync(cancellationToken);
        // A register or direction with no operations today sums to 0.
        decimal Today(Guid id, CashDirection direction) =>
            moves.Where(m => m.RegisterId == id && m.Direction == direction).Sum(m => m.Amount);
        // Name choice: a cash register whose point has a known name shows that name; otherwise a
        // register with a bank account number shows the company account's name, or its own name if
        // the account is unknown; any other register shows its own name.
        return registers
            .Select(r => new RegisterBalanceDto(
                r.Id, r.Code,
                r.Type == RegisterType.Cash && r.PointOfSaleId is { } pos && names.TryGetValue(pos, out var name) ? name
                    : r.BankAccountNumber is { } account ? banks.GetValueOrDefault(account) ?? r.Name : r.Name,
                r.Type, last.TryGetValue(r.Id, out var report) ? report.ClosingBalance : 0m,
                Today(r.Id, CashDirection.Income), Today(r.Id, CashDirection.Expense), reports.ContainsKey(r.Id)))
            .OrderByDescending(r => r.Type).ThenBy(r => r.Code)
            .ToList();
    }

    /// <summary>Проводка операции под кассовый отчёт: номер по типу документа и кассе, запись операции.</summary>
    private async Task<CashOperation> RecordAsync(Register register, CashReport report, CashDirection direction, DateOnly date, decimal amount, Guid? customerId,
        string customerName, string description, Guid? sourceDocumentId, CancellationToken cancellationToken)
    {
        // The number sequence is chosen by document type (from register type and direction), by
        // register code and by the period start that the calendar gives for the operation date.
        var number = await numbers.NextScopedAsync(FinanceDocumentTypes.For(register.Type, direction), register.Code, calendar.StartOf(date), cancellationToken);
        var operationModel = CashOperation.Record(register, report, number, direction, date, calendar.Today, amount, customerId, customerName, description, sourceDocumentId, clock.GetUtcNow());
        // The operation is only added to the context; persisting it is left to the caller's save.
        db.Operations.Add(operationModel);
        return operationModel;
    }

    /// <summary>Погасить сразу несколько расчётов, каждый — своею суммой (<see cref="AllocationRequest.Amount"/>), одной операцией.</summary>
    private async Task SettleAsync(CashOperation operation, IReadOnlyList<AllocationRequest> allocations, CancellationToken cancellationToken)
    {
        if (allocations.Count == 0)
        {
            return;
        }

        // Duplicate settlement ids are rejected before anything is settled: for [A, A], 1 distinct
        // id against 2 requests throws.
        if (allocations.Select(a => a.SettlementId).Distinct().Count() != allocations.Count)
        {
            throw new DomainException("operation_duplicate_settlement");
        }

        var ids = allocations.Select(a => a.SettlementId).ToList();
        // All requested settlements and their allocations are loaded in one query.
        var settlements = await db.Settlements.Include(s => s.Allocations).Where(s => ids.Contains(s.Id))
            .ToDictionaryAsync(s => s.Id, cancellationToken);
        foreach (var request in allocations)
        {
            // A missing settlement throws after the earlier requests have already been settled on
            // the operation.
            var payable = settlements.GetValueOrDefault(request.SettlementId)
                ?? throw new NotFoundException(nameof(Settlement), request.SettlementId);
            // A request with no amount stops the loop once nothing is left unallocated, and every
            // later request is skipped, even one with an explicit amount.
            if (request.Amount is null && operation.Unallocated == 0)
            {
                break;
            }

            operation.Settle(payable, request.Amount, request.CurrencyAmount);
        }
    }

    /// <summary>Активная касса точки продаж.</summary>
    private async Task<Register> PointRegisterAsync(Guid pointOfSaleId, CancellationToken cancellationToken)
    {
        // SingleOrDefaultAsync throws if a point has more than one active cash register.
        return await db.Registers.SingleOrDefaultAsync(r => r.PointOfSaleId == pointOfSaleId && r.Type == RegisterType.Cash && r.IsActive, cancellationToken)
            ?? throw new DomainException("cash_register_missing");
    }

    /// <summary>Открытый кассовый отчёт кассы.</summary>
    private async Task<CashReport> OpenReportOfAsync(Register register, CancellationToken cancellationToken)
    {
        // Exactly one open report per register is expected; with none, the domain error carries
        // the register code.
        return await db.CashReports.SingleOrDefaultAsync(r => r.RegisterId == register.Id && r.Status == CashReportStatus.Open, cancellationToken)
            ?? throw new DomainException("cash_report_not_open", register.Code);
    }

    /// <summary>
    /// Loads the report, then checks access through its register; the returned register is
    /// discarded.
    /// </summary>
    private async Task<CashReport> ReportAsync(Guid reportId, CashAccess access, CancellationToken cancellationToken)
    {
        var report = await db.CashReports.SingleOrDefaultAsync(r => r.Id == reportId, cancellationToken) ?? throw new NotFoundException(nameof(CashReport), reportId);
        await RegisterAsync(report.RegisterId, access, cancellationToken);
        return report;
    }

    /// <summary>
    /// Without full access, only a cash register bound to one of the user's points passes. With no
    /// user id the point list is empty, so every register is refused.
    /// </summary>
    private async Task<Register> RegisterAsync(Guid registerId, CashAccess access, CancellationToken cancellationToken)
    {
        var register = await db.Registers.SingleOrDefaultAsync(r => r.Id == registerId, cancellationToken) ?? throw new NotFoundException(nameof(Register), registerId);
        if (!access.AllRegisters)
        {
            var mine = access.UserId is { } userId ? await points.GetIdsForUserAsync(userId, cancellationToken) : [];
            if (register.Type != RegisterType.Cash || register.PointOfSaleId is null || !mine.Contains(register.PointOfSaleId.Value))
            {
                throw new DomainException("register_not_assigned", register.Code);
            }
        }

        return register;
    }

    /// <summary>Активные кассы, доступные по правам: все или кассы точек пользователя по <see cref="IPointOfSaleDirectory"/>.</summary>
    private async Task<List<Register>> AccessibleAsync(CashAccess access, CancellationToken cancellationToken)
    {
        // Only active registers are listed.
        var query = db.Registers.AsNoTracking().Where(r => r.IsActive);
        if (access.AllRegisters)
        {
            return await query.OrderByDescending(r => r.Type).ThenBy(r => r.Code).ToListAsync(cancellationToken);
        }

        // With no user id the point list is empty, so the result is an empty list.
        var mine = access.UserId is { } userId ? await points.GetIdsForUserAsync(userId, cancellationToken) : [];
        // Without full access only POS registers of the user's points are listed, as RegisterAsync
        // allows; bank registers are not.
        var allowed = await query.Where(r => r.Type == RegisterType.Cash && r.PointOfSaleId != null && mine.Contains(r.PointOfSaleId.Value))
            .OrderByDescending(r => r.Type).ThenBy(r => r.Code).ToListAsync(cancellationToken);
        return allowed;
    }

    /// <summary>Полная проекция отчёта — <c>CashReportDto</c>.</summary>
    internal static CashReportDto ToDto(CashReport r) => new(r.Id, r.RegisterId, r.Number, r.FromDate, r.ToDate, r.OpeningBalance, r.Income, r.Expense, r.ClosingBalance, r.Status, r.OperationCount);
}
