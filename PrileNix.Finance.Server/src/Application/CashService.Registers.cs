/*
 * Lists the active registers a caller may see, reports each register's latest cash report, and
 * pays several settlements in one go. RegistersAsync applies the access filter, and GetStatesAsync
 * builds on its result. SettleManyAsync runs inside a unit of work, gets a plan from
 * PlanSettleManyAsync, then records cash operations and settles the matched documents against
 * them.
 */
using System.Linq.Expressions;
using FluentValidation;
using Microsoft.EntityFrameworkCore;
using PrileNix.Contracts;
using PrileNix.Finance.Contracts;
using PrileNix.Finance.Server.Infrastructure;
using PrileNix.Finance.Server.Domain;
using PrileNix.Contracts.Server;
using PrileNix.Domain;
using PrileNix.Sales.Contracts;

namespace PrileNix.Finance.Server.Application;

/// <summary>Касса: свои открытые документы, остаток по регистрам, движения, удержание на гриде.</summary>
public sealed partial class CashService
{
    public async Task<List<Register>> RegistersAsync(CashAccess access, CancellationToken cancellationToken)
    {
        // Read-only query, so entities are not tracked; inactive registers never appear.
        IQueryable<Register> query = db.Registers.AsNoTracking().Where(r => r.IsActive);
        if (!access.AllRegisters)
        {
            // A caller without a user id gets an empty list, so the filter below matches no
            // register.
            List<Guid> mine = access.UserId is { } userId
                ? (await points.GetIdsForUserAsync(userId, cancellationToken)).ToList()
                : [];

            // Без полного доступа — только кассы своих точек продаж
            query = query.Where(r => r.Type == RegisterType.Cash && r.PointOfSaleId != null && mine.Contains(r.PointOfSaleId.Value));
        }
        return await query.OrderBy(r => r.Order).ThenBy(r => r.Code).ToListAsync(cancellationToken);
    }

    /// <summary>Состояния регистров: открытый день или «закрыта» (для выбора на карточке).</summary>
    public async Task<IReadOnlyList<RegisterStateDto>> GetStatesAsync(RegisterType? type, CashAccess access, CancellationToken cancellationToken)
    {
        List<Register> registers = await RegistersAsync(access, cancellationToken);
        List<Guid> ids = registers.Select(r => r.Id).ToList();

        // The state is the register's last report, open or closed: the cash book works while it is
        // open and offers reopening once it is closed. Registers with no report get a null report.
        IQueryable<CashReport> visible = db.CashReports
            .Where(r => ids.Contains(r.RegisterId));

        // For each register the report with the highest Ordinal counts as its last one, keyed by
        // RegisterId.
        Dictionary<Guid, CashReport> last = await visible
            .GroupBy(r => r.RegisterId)
            .Select(g => g.OrderByDescending(r => r.Ordinal).First())
            .ToDictionaryAsync(r => r.RegisterId, cancellationToken);
        // The type filter runs in memory on the already visible registers; a null type keeps them
        // all. The closed flag is true only when a last report exists and its status is Closed.
        return registers
            .Where(r => type == null || r.Type == type)
            .Select(r =>
            {
                return new RegisterStateDto(r.Id, r.Code, r.Name, r.Type,
                    last.GetValueOrDefault(r.Id) is { } rep ? ToDto(rep) : null,
                    last.GetValueOrDefault(r.Id)?.Status == CashReportStatus.Closed);
            })
            .ToList();
    }

    /// <summary>Оплата нескольких документов: по операции на документ или одной операцией на все.</summary>
    public Task<SettleManyResultDto> SettleManyAsync(SettleManyRequest request, CashAccess access, CancellationToken cancellationToken) =>
        unitOfWork.ExecuteAsync(async ct =>
        {
            (SettleManyPreviewDto preview, Register register, CashReport report, Dictionary<Guid, Settlement> found) =
                await PlanSettleManyAsync(request, access, true, ct);
            // One blocking line aborts the whole batch before any operation is recorded.
            if (preview.Lines.Any(l => l.Blocking))
                throw new DomainException("settle_many_date_future");

            // Skipped lines are left out here and returned separately in the result.
            List<SettleManyLineDto> lines = preview.Lines.Where(l => !l.Skipped).ToList();
            if (lines.Count == 0)
                throw new DomainException("settle_many_nothing");

            // Receivables bring money in; every other kind is paid out.
            CashDirection direction = preview.Kind == SettlementKind.Receivable ? CashDirection.Income : CashDirection.Expense;
            Dictionary<Guid, string> suppliers = await SupplierNumbersAsync(found.Values, ct);

            string Describe(Settlement s) =>
                suppliers.TryGetValue(s.Id, out string? supplier) ? $"{s.Number} ({supplier})" : s.Number;

            // With OneOperation all lines form one group; otherwise each line gets its own group,
            // so three lines give three operations.
            List<List<SettleManyLineDto>> groups = request.OneOperation
                ? [lines]
                : lines.Select(l => new List<SettleManyLineDto> { l }).ToList();

            foreach (List<SettleManyLineDto> group in groups)
            {
                List<Settlement> settlements = group.Select(l => found[l.SettlementId]).ToList();
                string description = localizer["Finance.Operation.PaymentFor", string.Join(", ", settlements.Select(Describe))].Value;
                // Long descriptions are cut to their first 499 characters followed by an ellipsis.
                if (description.Length > MaxDescription)
                    description = description[..499] + "…";

                // A group's operation takes the latest line date and the sum of the line amounts,
                // so lines of 100 and 250 give one operation of 350. The counterparty comes from
                // the group's first settlement.
                CashOperation operation = await RecordAsync(register, report, direction,
                    group.Max(l => l.Date!.Value), group.Sum(l => l.Amount),
                    settlements[0].CustomerId, settlements[0].CustomerName, description, null, ct);
                // Each settlement is settled for its whole Remaining amount.
                foreach (Settlement settlement in settlements)
                    operation.Settle(settlement, settlement.Remaining, null);
            }

            // The result holds the operation count, the document count, the total paid and the
            // skipped lines.
            return new SettleManyResultDto(groups.Count, lines.Count, lines.Sum(l => l.Amount),
                [.. preview.Lines.Where(l => l.Skipped)]);
        }, cancellationToken);
}
