using FluentValidation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using PrileNix.Contracts.Server;
using PrileNix.Domain;
using PrileNix.Finance.Contracts;
using PrileNix.Finance.Server.Domain;
using PrileNix.Finance.Server.Infrastructure;
using PrileNix.Sales.Contracts;

namespace PrileNix.Finance.Server.Application;

/// <summary>
/// Касса и банк: именованные кассы и банковские счета (регистры) и их кассовые отчёты.
/// Касса привязана к точке продаж, банковский счёт — к расчётному счёту организации.
/// Подбор плана оплат и списание по оплатам — здесь же.
/// </summary>
public sealed partial class CashService(
    FinanceDbContext db,
    IUnitOfWork unitOfWork,
    INumberSequence numbers,
    ICustomerLookup customers,
    IPointOfSaleDirectory points,
    ICompanyProfile company,
    IBusinessCalendar calendar,
    IStringLocalizer localizer,
    SettlementService settlements,
    ISalesOrderLookup orders,
    IAdvanceInvoices advanceInvoices,
    TimeProvider clock,
    IEnumerable<IBankAccountVerifier> verifiers,
    IPluginSettings? pluginSettings = null)
{
    private const int MaxDescription = 500;

    /// <summary>
    /// Подбор оплаты: открытый отчёт кассы или банка нужного типа для выбранных начислений —
    /// в первую очередь по точке продаж из выбранных — и дата оплаты.
    /// </summary>
    public async Task<PaymentProposalDto> ProposePaymentAsync(
        IReadOnlyList<Guid> settlementIds, RegisterType type, CashAccess access,
        CancellationToken cancellationToken)
    {
        // The order of the loaded rows is not fixed, so the point picked below depends on the
        // order the database returns them in.
        var chosen = await db.Settlements.AsNoTracking()
            .Where(s => settlementIds.Contains(s.Id))
            .ToListAsync(cancellationToken);
        if (chosen.Count == 0)
        {
            // Rejected only when none of the ids are found. Ids that are missing from a partly
            // found list are ignored here.
            throw new NotFoundException("Settlement", string.Join(",", settlementIds));
        }

        var registers = (await AccessibleAsync(access, cancellationToken))
            .Where(r => r.Type == type).ToList();
        var ids = registers.Select(r => r.Id).ToList();
        var open = await db.CashReports.AsNoTracking()
            .Where(r => ids.Contains(r.RegisterId) && r.Status == CashReportStatus.Open)
            .ToDictionaryAsync(r => r.RegisterId, cancellationToken);

        // Кассовая — по точке из выбранных; банковский счёт ни к какой точке не привязан.
        var point = chosen.Select(s => s.PointOfSaleId).FirstOrDefault(p => p is not null);
        // Only registers with an open report qualify. False sorts before true, so descending puts
        // registers of the chosen point first, and Code breaks ties so the pick is repeatable.
        var register = registers
            .Where(r => open.ContainsKey(r.Id))
            .OrderByDescending(r => point is not null && r.PointOfSaleId == point)
            .ThenBy(r => r.Code)
            .FirstOrDefault()
            ?? throw new DomainException(type == RegisterType.Cash
                ? "payment_no_open_cash_report" : "payment_no_open_bank_report");
        var report = open[register.Id];

        // The kind comes from the first settlement, and the dates are the latest across the
        // selection. For example, due dates of the 3rd and the 5th give the 5th.
        var (paymentDate, error) = await PaymentDateAsync(
            chosen[0].Kind, chosen.Max(s => s.IssueDate), chosen.Max(s => s.DueDate),
            report, cancellationToken);
        return new PaymentProposalDto(register.Id, paymentDate, error);
    }

#if STALE_COPY // left out of the build: payment date over bank/cash movements this module does not have; PaymentDateAsync is in CashService.PaymentDates.cs
    /// <summary>
    /// Дата оплаты по открытому отчёту: для поступления — срок, если отчёт открыт в этот день;
    /// для платежа — дата первого документа отчёта; иначе — дата отчёта. Без отчёта — срок
    /// и сообщение.
    /// </summary>
    private async Task<(DateOnly Date, string? Error)> PaymentDateAsync(
        SettlementKind kind, DateOnly issueDate, DateOnly dueDate,
        CashReport? report, CancellationToken cancellationToken)
    {
        if (report is not null)
        {
            // A receivable takes its due date only when the report was opened on that same day.
            // Otherwise it falls through to the report date.
            if (kind == SettlementKind.Receivable && report.OpenedOn == dueDate)
            {
                return (dueDate, null);
            }
            if (kind == SettlementKind.Payable)
            {
                // Bank payments are searched first and cash expenses only when none is found. Both
                // count only documents linked to a settlement and carrying a document date,
                // earliest by the Ordinal column.
                var doc = await db.BankMovements.AsNoTracking()
                    .Where(m => m.CashReportId == report.Id && m.Type == BankMovementType.Payment
                        && m.SettlementId != null && m.DocumentDate != null)
                    .OrderBy(m => EF.Property<int>(m, nameof(BankMovement.Ordinal)))
                    .Select(m => (DateOnly?)m.DocumentDate)
                    .FirstOrDefaultAsync(cancellationToken)
                    ?? await db.CashMovements.AsNoTracking()
                        .Where(m => m.CashReportId == report.Id && m.Type == CashMovementType.Expense
                            && m.SettlementId != null && m.DocumentDate != null)
                        .OrderBy(m => EF.Property<int>(m, nameof(CashMovement.Ordinal)))
                        .Select(m => (DateOnly?)m.DocumentDate)
                        .FirstOrDefaultAsync(cancellationToken);
                if (doc is not null)
                {
                    return (doc.Value, null);
                }
            }
            return (report.OpenedOn, null);
        }
        // With no report, the due date is still returned, together with a localized message for
        // the caller to show.
        return (dueDate, ErrorMessage(kind == SettlementKind.Receivable
            ? "payment_receivable_other_day" : "payment_payable_other_day"));
    }
#endif

    /// <summary>
    /// Предпросмотр списания по оплатам: проверка выбранных начислений, отчёта и номеров
    /// документов.
    /// </summary>
    public async Task<SettleManyPreviewDto> PreviewSettleManyAsync(
        SettleManyRequest request, CashAccess access, CancellationToken cancellationToken)
    {
        // The plan runs untracked and outside a unit of work, so nothing is saved. It still
        // normalizes the request items in place.
        return (await PlanSettleManyAsync(request, access, tracked: false, cancellationToken)).Preview;
    }

#if STALE_COPY // left out of the build: settle-many over Items/CashMovement/BankMovement, register marks and detail slots, which this module does not have; SettleManyAsync is in CashService.Registers.cs, PlanSettleManyAsync in CashService.PaymentDates.cs, SupplierNumbersAsync in CashService.DocumentPayments.cs, DefaultDateModeAsync in CashService.Lookups.cs
    /// <summary>
    /// Списание по оплатам: отметка «оплачено» у выбранных начислений и документ кассы или
    /// банка для каждого — одной транзакцией.
    /// </summary>
    public Task<SettleManyResultDto> SettleManyAsync(
        SettleManyRequest request, CashAccess access, CancellationToken cancellationToken)
    {
        // Payment marks, new documents and the saldo update are committed together by the unit of
        // work, so a failure in any item leaves no partial settlement.
        return unitOfWork.ExecuteAsync(async ct =>
        {
            var (preview, register, report, chosen) =
                await PlanSettleManyAsync(request, access, tracked: true, ct);

            var created = new List<CashMovement>();
            var bankCreated = new List<BankMovement>();
            foreach (var item in request.Items)
            {
                // The settlement is paid on the open report's date, not on the item's document
                // date.
                chosen[item.SettlementId].Pay(report.OpenedOn);
                // Planning already turned a missing item number into an empty one, so an empty
                // number takes the preview's.
                var number = NumberOrEmpty(string.IsNullOrEmpty(item.DocumentNumber) ? preview.DocumentNumber : item.DocumentNumber);
                CashMovement? movement = null;
                BankMovement? bank = null;
                // A cash register gets an expense document. Any other register type gets a bank
                // payment.
                if (register.Type == RegisterType.Cash)
                {
                    movement = CashMovement.CreateExpense(
                        report, 1, item.DocumentDate, number, item.Description);
                    movement.LinkTo(item.SettlementId);
                    db.CashMovements.Add(movement);
                    created.Add(movement);
                }
                else
                {
                    bank = BankMovement.CreatePayment(
                        report, 1, item.DocumentDate, number, item.Description);
                    bank.LinkTo(item.SettlementId);
                    db.BankMovements.Add(bank);
                    bankCreated.Add(bank);
                }
            }

            // The amount is summed per request item from the accounting amount of its settlement.
            var saldo = settlements.ApplyCashSaldo(
                request.Items.Sum(i => chosen[i.SettlementId].AccountingAmount), register.Id);
            settlements.ApplyCashSaldoWarnings(saldo, await PointNamesAsync(
                saldo.Where(s => s.Point is not null).Select(s => s.Point!.Value),
                CancellationToken.None));
            return new SettleManyResultDto(
                register.Id, preview.DocumentNumber, report.OpenedOn, [.. created],
                [.. bankCreated]);
        }, cancellationToken);
    }

    private async Task<(SettleManyPreviewDto Preview, Register Register, CashReport Report,
        Dictionary<Guid, Settlement> Chosen)> PlanSettleManyAsync(
        SettleManyRequest request, CashAccess access, bool tracked, CancellationToken cancellationToken)
    {
        // An empty list is rejected before any database work.
        if (request.Items.Count == 0)
        {
            throw new DomainException("undefined", ErrorMessage("settle_no_items"));
        }
        foreach (var item in request.Items)
        {
            item.DocumentNumber = NumberOrEmpty(item.DocumentNumber);
            item.Description = NumberOrEmpty(item.Description);
        }

        // A register outside the caller's access gets the same error as one that does not exist.
        var registers = (await AccessibleAsync(access, cancellationToken))
            .Where(r => r.Id == request.RegisterId).ToList();
        var register = registers.FirstOrDefault()
            ?? throw new DomainException("undefined", ErrorMessage("register_unknown"));

        // If several reports are open, the newest by opening date is used.
        var open = await db.CashReports
            .Where(r => r.RegisterId == register.Id && r.Status == CashReportStatus.Open)
            .OrderByDescending(r => r.OpenedOn)
            .FirstOrDefaultAsync(cancellationToken);
        if (open is null)
        {
            throw new DomainException(register.Type == RegisterType.Cash
                ? "settle_no_open_cash_report" : "settle_no_open_bank_report");
        }

        var ids = request.Items.Select(i => i.SettlementId).Distinct().ToList();
        // The interpolated values become query parameters, and ids goes in as an array for ANY.
        // Only open receivables pass this filter.
        var found = await db.Database
            .SqlQuery<Guid>($"""
                SELECT DISTINCT
                    d."Id"
                FROM "Finance"."Settlements" d
                WHERE d."Type" = {(int)SettlementKind.Receivable}
                  AND d."Status" = {(int)SettlementStatus.Open}
                  AND d."Id" = ANY({ids})
                ORDER BY d."Id"
                """)
            .ToArrayAsync(cancellationToken);
        // Tracked when settling so that Pay is saved with the unit of work. Untracked for the
        // preview.
        var chosen = (tracked
                ? await db.Settlements.Where(s => found.Contains(s.Id)).ToListAsync(cancellationToken)
                : await db.Settlements.AsNoTracking()
                    .Where(s => found.Contains(s.Id)).ToListAsync(cancellationToken))
            .ToDictionary(s => s.Id);
        // ids is distinct, so this fails when any requested id is missing, is not a receivable, or
        // is not open.
        if (chosen.Count != ids.Count)
        {
            throw new DomainException("undefined", ErrorMessage("settle_item_invalid"));
        }

        // Document numbers must be unique within the request after normalization, using exact,
        // case-sensitive comparison.
        if (request.Items.Select(item => item.DocumentNumber).Distinct().Count() != request.Items.Count)
        {
            throw new DomainException("undefined", ErrorMessage("settle_documents_nonunique"));
        }

        var points = await PointNamesAsync(
            chosen.Values.Where(s => s.PointOfSaleId is not null).Select(s => s.PointOfSaleId!.Value),
            cancellationToken);
        var preview = new SettleManyPreviewDto(open.OpenedOn,
            await DocumentNumberAsync(register.Type, open.OpenedOn, cancellationToken),
            [.. ids.Select(id => new SettleResultLineDto(
                id, NumberOrEmpty(chosen[id].Document), CounterpartyName(chosen[id]),
                customers.GetDisplayName(chosen[id].CounterpartyId)))],
            [.. settlements.ResolveCashWarnings(chosen.Values.ToList(), chosen.Keys.ToList(),
                [], Array.Empty<Guid>()),
             .. settlements.CashSaldoWarnings([.. chosen.Values], points)]);
        return (preview, register, open, chosen);
    }

    private async Task<SettleDateMode> DefaultDateModeAsync(
        SettlementKind kind, CancellationToken cancellationToken)
    {
        // A register missing from this map counts as false, so only marks of registers with
        // CashReportOnNextDay set reach ResolveDateMode.
        var states = (await db.Registers
                .Where(r => r.Type == (RegisterType)kind).ToListAsync(cancellationToken)).ToDictionary(r => r.Id,
                r => r.CashReportOnNextDay);
        var marks = await db.RegisterMarks
            .AsNoTracking()
            .ToListAsync(cancellationToken);
        return settlements.ResolveDateMode(kind, marks
            .Where(m => states.GetValueOrDefault(m.RegisterId))
            .ToDictionary(m => m.RegisterId));
    }

    private async Task<Dictionary<Guid, string>> SupplierNumbersAsync(
        IEnumerable<Settlement> list, CancellationToken cancellationToken)
    {
        var orderIds = list
            .Where(s => s.SalesOrderId is not null && s.Document is not null)
            .Select(s => s.SalesOrderId!.Value).Distinct().ToList();
        // Payable, non-cancelled settlements of the same sales orders are the candidates for
        // numbering.
        var details = await db.Settlements.AsNoTracking()
            .Where(x => orderIds.Contains(x.SalesOrderId!.Value) && x.Kind == SettlementKind.Payable
                && x.Status != SettlementStatus.Cancelled)
            .Select(x => new { x.Id, x.SalesOrderId, x.Document, x.CounterKind, x.CounterId })
            .ToListAsync(cancellationToken);
        var hashes = Enumerable.Range(0, Settlement.DetailsSlots).Select(i => new
        {
            Slot = i,
            Hash = (System.Linq.Expressions.Expression<Func<Settlement, string?>>)
                Settlement.DetailsXPath(i),
        }).ToArray();
        // Only settlements from the given list end up in the result.
        var wanted = list.Select(s => s.Id).ToHashSet();
        var slots = await db.Settlements.AsNoTracking()
            .Where(x => orderIds.Contains(x.SalesOrderId!.Value) && x.Type == DocumentType.Details)
            .Select(x => new { x.SalesOrderId, x.KmId, Numbers = hashes.Select(h => EF.Property<string?>(x, "Data." + h.Hash)).ToArray() })
            .ToListAsync(cancellationToken);
        var ready = await advanceInvoices.GetAsync(orderIds.ToHashSet(), cancellationToken);
        var result = new Dictionary<Guid, string>();
        void Remember(Guid id, string number)
        {
            if (wanted.Contains(id))
            {
                result[id] = number;
            }
        }
        foreach (var group in details.GroupBy(s => s.SalesOrderId!.Value))
        {
            if (group.Count() == 1)
            {
                Remember(group.Single().Id, group.Single().Document!);
                continue;
            }
            // Documents are matched ignoring case. Two payables of one order whose documents
            // differ only by case would make ToDictionary throw.
            var by = group.Where(s => s.Document is not null)
                .ToDictionary(s => s.Document!, StringComparer.OrdinalIgnoreCase);
            foreach (var slot in slots.Where(s => s.SalesOrderId == group.Key))
            {
                for (var number = 0; number < Settlement.DetailsSlots; number++)
                {
                    if (slot.Numbers[number] is { } name && by.TryGetValue(name, out var match))
                    {
                        // Slots are numbered from 1 in the result. For example, slot index 2 of
                        // KmId "K7" gives "K7-3".
                        Remember(match.Id, slot.KmId + "-" + (number + 1));
                    }
                }
            }
            // These run after the slot matches, so an advance invoice number overwrites a slot
            // number for the same settlement.
            foreach (var line in ready.GetValueOrDefault(group.Key))
            {
                // A match needs the same document and the same counterparty kind and id, all
                // compared ignoring case.
                if (by.TryGetValue(line.Document, out var match)
                    && string.Equals(match.CounterKind, line.CounterKind,
                        StringComparison.OrdinalIgnoreCase)
                    && string.Equals(match.CounterId, line.CounterId,
                        StringComparison.OrdinalIgnoreCase))
                {
                    Remember(match.Id, line.Number);
                }
            }
        }
        return result;
    }
#endif

    /// <summary>Кассы и банковские счета с точками продаж.</summary>
    public async Task<IReadOnlyList<RegisterDto>> GetRegistersAsync(CancellationToken cancellationToken)
    {
        var pointsOfSale = await points.GetAllAsync(cancellationToken);
        var names = pointsOfSale.ToDictionary(p => p.Id, p => p.Code + " – " + p.Name);
        var registers = await db.Registers.AsNoTracking()
            .OrderBy(r => r.Order).ThenBy(r => r.Code)
            .ToListAsync(cancellationToken);
        // A register whose point is no longer in the directory shows "?" instead of a name.
        return [.. registers.Select(r => new RegisterDto(r.Id, r.Code, r.Name, r.Type,
            r.PointOfSaleId, r.PointOfSaleId is { } point ? names.GetValueOrDefault(point, "?") : null,
            r.BankAccountNumber, r.IsActive, r.Order))];
    }

    /// <summary>Точки продаж и расчётные счета для выбора кассы и банковского счёта.</summary>
    public async Task<RegisterChoicesDto> GetChoicesAsync(CancellationToken cancellationToken)
    {
        // Only active points are offered, and their ids are passed as strings. Bank accounts are
        // keyed by account number.
        var pointsOfSale = (await points.GetAllAsync(cancellationToken))
            .Where(p => p.IsActive)
            .Select(p => new RegisterChoiceDto(p.Id.ToString(), p.Code + " – " + p.Name))
            .ToList();
        var profile = await company.GetAsync(cancellationToken);
        var bankAccounts = profile.BankAccounts
            .Select(a => new RegisterChoiceDto(a.Number, a.Name + " (" + a.Number + ")"))
            .ToList();
        return new RegisterChoicesDto(pointsOfSale, bankAccounts);
    }

    public Task<Guid> CreateRegisterAsync(
        SaveRegisterRequest request, CancellationToken cancellationToken)
    {
        return unitOfWork.ExecuteAsync(async ct =>
        {
            var register = new Register(request.Code, request.Name, request.Type);
            // Codes are checked for uniqueness before the point and account rules in ApplyAsync
            // run.
            if (await db.Registers.AnyAsync(r => r.Code == register.Code, ct))
            {
                throw new DomainException("register_code_taken", register.Code);
            }
            await ApplyAsync(register, request, ct);
            db.Registers.Add(register);
            return register.Id;
        }, cancellationToken);
    }

    public Task UpdateRegisterAsync(
        Guid id, SaveRegisterRequest request, CancellationToken cancellationToken)
    {
        return unitOfWork.ExecuteAsync(async ct =>
        {
            var register = await db.Registers.SingleOrDefaultAsync(r => r.Id == id, ct)
                ?? throw new NotFoundException(nameof(Register), id);
            // Code and type cannot change after creation. The code is compared trimmed and
            // ignoring case, so only a change of case or surrounding spaces is accepted.
            if (!string.Equals(register.Code, request.Code?.Trim(), StringComparison.OrdinalIgnoreCase)
                || register.Type != request.Type)
            {
                throw new DomainException("register_code_fixed");
            }
            await ApplyAsync(register, request, ct);
        }, cancellationToken);
    }

    private async Task ApplyAsync(Register register, SaveRegisterRequest request, CancellationToken cancellationToken)
    {
        // Only a cash register keeps a point of sale, and only a bank register keeps an account.
        // The other field is cleared.
        var pointId = register.Type == RegisterType.Cash ? request.PointOfSaleId : null;
        if (pointId is { } point)
        {
            if ((await points.GetAllAsync(cancellationToken)).All(p => p.Id != point))
            {
                throw new DomainException("point_of_sale_unknown");
            }
            // One point of sale can belong to one register only, not counting the register being
            // saved.
            if (await db.Registers.AnyAsync(r => r.PointOfSaleId == point && r.Id != register.Id, cancellationToken))
            {
                throw new DomainException("register_point_taken");
            }
        }
        var account = register.Type == RegisterType.Bank ? request.BankAccountNumber?.Trim() : null;
        // An empty or blank account skips the check and is stored as given.
        if (!string.IsNullOrEmpty(account)
            && (await company.GetAsync(cancellationToken)).BankAccounts.All(a => a.Number != account))
        {
            throw new DomainException("register_bank_account_unknown");
        }
        register.Update(request.Name, pointId, account, request.IsActive, request.Order);
    }

#if STALE_COPY // left out of the build: register states of a shape PrileNix.Finance.Contracts does not have (12 fields); GetStatesAsync is in CashService.Registers.cs
    /// <summary>Открытые отчёты по доступным кассам и банковским счетам.</summary>
    public async Task<IReadOnlyList<RegisterStateDto>> GetStatesAsync(
        RegisterType? type, CashAccess access, CancellationToken cancellationToken)
    {
        var registers = await AccessibleAsync(access, cancellationToken);
        var pointsOfSale = (await points.GetAllAsync(cancellationToken)).ToDictionary(p => p.Id);
        var bankAccounts = (await company.GetAsync(cancellationToken)).BankAccounts
            .ToDictionary(a => a.Number, a => a.Name);
        var result = new List<RegisterStateDto>();
        foreach (var register in registers.Where(r => type is null || r.Type == type)
            .OrderBy(r => r.Order).ThenBy(r => r.Code))
        {
            var state = await settlements.GetStateFieldsAsync(register.Id, cancellationToken);
            var open = await db.CashReports.AsNoTracking()
                .Where(r => r.RegisterId == register.Id && r.Status == CashReportStatus.Open)
                .OrderByDescending(r => r.OpenedOn)
                .FirstOrDefaultAsync(cancellationToken);
            ResolvedCashAuto? auto = null;
            var lastClosed = await db.CashReports.AsNoTracking()
                .Where(r => r.RegisterId == register.Id && r.Status == CashReportStatus.Closed)
                .OrderByDescending(r => r.OpenedOn)
                .FirstOrDefaultAsync(cancellationToken);
            // Auto values are resolved only for an open report whose subject is a receivable,
            // anchored to the last closed report's date.
            if (open is not null && open.Subject is not null
                && open.Subject.Kind == SettlementKind.Receivable)
            {
                auto = await settlements.ResolveCashAutoAsync(open.Subject, lastClosed?.OpenedOn,
                    false, true, cancellationToken);
            }
            // The label is the point name for a cash register and the account name for a bank
            // register. Either is null when the point or account is not found.
            result.Add(new RegisterStateDto(register.Id, register.Code, register.Name, register.Type,
                register.Type == RegisterType.Cash && register.PointOfSaleId is { } pointId
                    ? pointsOfSale.GetValueOrDefault(pointId)?.Name
                    : register.BankAccountNumber is { } account
                        ? bankAccounts.GetValueOrDefault(account) : null,
                !register.IsActive, state.CashReportOnNextDay,
                state.CashReportOnNextDay ? await NextDayNumberAsync(
                    (SettlementKind)register.Type, cancellationToken) : "",
                state.DoNotClosePreviousDay, state.DaySwitch,
                open is null ? null : ToDto(open, await HoldingsAsync(open.RegisterId, cancellationToken)),
                auto is null ? null : ToDto(auto, null, calendar)));
        }
        return result;
    }
#endif

    /// <summary>Кассовые отчёты кассы, новые — вверху.</summary>
    public async Task<IReadOnlyList<CashReportDto>> GetReportsAsync(
        Guid registerId, CashAccess access, CancellationToken cancellationToken)
    {
        // The register is resolved against the caller's access before any reports are read.
        await RegisterAsync(registerId, access, cancellationToken);
        // Only the 200 newest reports by Ordinal are returned.
        var reports = await db.CashReports.AsNoTracking()
            .Where(r => r.RegisterId == registerId)
            .OrderByDescending(r => r.Ordinal).Take(200)
            .ToListAsync(cancellationToken);
        return [.. reports.Select(ToDto)];
    }
}
