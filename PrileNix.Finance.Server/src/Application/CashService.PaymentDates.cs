using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using PrileNix.Contracts.Server;
using PrileNix.Domain;
using PrileNix.Finance.Contracts;
using PrileNix.Finance.Server.Domain;
using PrileNix.Sales.Contracts;

namespace PrileNix.Finance.Server.Application;

/// <summary>Kasy: stan rejestrów, daty operacji kasowych i zbiorcze rozliczenia.</summary>
public sealed partial class CashService
{
#if STALE_COPY // left out of the build: register states with Title/CurrencyCode, a shape PrileNix.Finance.Contracts does not have; GetStatesAsync is in CashService.Registers.cs
    public async Task<IReadOnlyList<RegisterStateDto>> StateAsync(
        RegisterType? type, CashAccess access, CancellationToken cancellationToken)
    {
        var registers = (await AccessibleAsync(access, cancellationToken))
            .Where(r => type is null || r.Type == type)
            .ToList();
        var ids = registers.Select(r => r.Id).ToList();

        // Takes the highest-Ordinal report per register. Registers without reports get null below.
        var reports = await db.CashReports.AsNoTracking()
            .Where(r => ids.Contains(r.RegisterId))
            .GroupBy(r => r.RegisterId)
            .Select(g => g.OrderByDescending(r => r.Ordinal).First())
            .ToDictionaryAsync(r => r.RegisterId, cancellationToken);

        return registers.Select(r => new RegisterStateDto(r.Type, r.Title, r.CurrencyCode, reports.GetValueOrDefault(r.Id))).ToList();
    }
#endif

    /// <summary>Data wpłaty/wypłaty na kasę: najpóźniej dziś, najwcześniej początek otwartego raportu.
    /// Opcje <c>payment.receivable_date</c> i <c>payment.payable_date</c> wybierają datę wystawienia, termin albo dziś.</summary>
    public async Task<(DateOnly Date, string? Error)> PaymentDateAsync(
        SettlementKind kind, DateOnly issueDate, DateOnly dueDate, CashReport report,
        CancellationToken cancellationToken)
    {
        var settings = pluginSettings is null
            ? null
            : await pluginSettings.GetAsync("finance", cancellationToken);
        // A missing plugin or setting means today. Values other than "issue" and "due" also fall
        // back to today.
        var configured = settings?.Text(kind == SettlementKind.Receivable
            ? "payment.receivable_date"
            : "payment.payable_date") ?? "today";
        var today = calendar.Today;
        var date = configured switch
        {
            var option when option == "issue" => issueDate,
            var option when option == "due" => dueDate,
            _ => today,
        };
        return date > today ? (today, "Finance.Payment.DateFuture")
            : date < report.FromDate ? (report.FromDate, "Finance.Payment.DateBeforeReport")
            : (date, null);
    }

    /// <summary>Podgląd zbiorczego rozliczenia: kwota każdej pozycji, blokady i łączna kwota
    /// pozycji do rozliczenia.</summary>
    private async Task<(
        SettleManyPreviewDto Preview, Register Register, CashReport Report,
        Dictionary<Guid, Settlement> Found)> PlanSettleManyAsync(
        SettleManyRequest request, CashAccess access, bool tracked, CancellationToken cancellationToken)
    {
        // Duplicate ids collapse, so each settlement gets one line and is counted once in the
        // totals.
        var ids = request.SettlementIds.Distinct().ToList();
        var query = db.Settlements.Include(s => s.Allocations)
            .Where(s => ids.Contains(s.Id));
        var found = await (tracked ? query : query.AsNoTracking())
            .ToDictionaryAsync(s => s.Id, cancellationToken);
        // FirstOrDefault yields Guid.Empty when every requested id was found, so only a non-empty
        // result means a missing settlement.
        if (ids.FirstOrDefault(id => !found.ContainsKey(id)) is var missing
            && missing != Guid.Empty)
            throw new NotFoundException(nameof(Settlement), missing);

        var kinds = found.Values.Select(s => s.Kind).Distinct().ToList();
        // Zero kinds means nothing was requested. Two kinds means receivables and payables were
        // mixed in one batch.
        if (kinds.Count != 1)
            throw new DomainException(kinds.Count == 0 ? "settle_many_nothing" : "settle_many_mixed_kinds");
        if (request.OneOperation && found.Values.Select(s => s.CustomerId).Distinct().Count() > 1)
            throw new DomainException("settle_many_one_customer");

        var register = await RegisterAsync(request.RegisterId, access, cancellationToken);
        var report = await OpenReportOfAsync(register, cancellationToken);
        var kind = kinds[0];

        var today = calendar.Today;
        var mode = request.DateMode ?? await DefaultDateModeAsync(kind, cancellationToken);
        // A custom date must be given and must not be in the future. Past dates are clamped per
        // line later.
        if (mode == SettleDateMode.Chosen && (request.Date is null || request.Date > today))
            throw new DomainException(request.Date is null ? "settle_many_date_required" : "settle_many_date_future");

        var lines = ids.Select(id =>
        {
            var settlement = found[id];
            var signed = settlement.Kind == SettlementKind.Receivable ? settlement.Amount : -settlement.Amount;
            // Without a due date the line is blocked with zero amounts, whatever the date mode.
            var dueDate = settlement.DueDate;
            if (dueDate == default)
                return new SettleManyLineDto(id, settlement.Number, settlement.CustomerName, settlement.IssueDate, dueDate,
                    0m, settlement.Currency ?? "", null, "settle_many_no_due_date", Blocking: true, Skipped: true);

            var payDate = mode switch
            {
                SettleDateMode.Today => today,
                SettleDateMode.IssueDate => settlement.IssueDate,
                SettleDateMode.Chosen => request.Date ?? today,
                _ => dueDate,
            };
            // Clamp into the open report: a date after today becomes today, and one before
            // report.FromDate becomes FromDate. Unlike PaymentDateAsync, no error is
            // returned.
            payDate = payDate > today ? today : payDate < report.FromDate ? report.FromDate : payDate;
            // The remaining unallocated amount, unsigned. For example, Amount 100 with 40
            // allocated gives 60. A fully allocated settlement gives 0 and is blocked.
            var payAmount = Math.Abs(settlement.Amount - settlement.SettledAmount);

            string? block = null;
            if (payAmount == 0m)
                block = "settle_many_zero";

            // A line with nothing left to pay is skipped; the others are settled.
            return new SettleManyLineDto(id, settlement.Number, settlement.CustomerName, settlement.IssueDate, dueDate,
                payAmount, settlement.Currency ?? "", payDate, block, Blocking: false, Skipped: block is not null);
        }).ToList();

        var toSettle = lines.Where(l => !l.Skipped).ToList();
        // The preview can go ahead only with at least one line to settle and no blocking line.
        var preview = new SettleManyPreviewDto(kind, mode, lines,
            toSettle.Count, toSettle.Sum(l => l.Amount),
            toSettle.Count > 0 && !lines.Any(l => l.Blocking));
        return (preview, register, report, found);
    }
}
