/*
 * Builds the printable cash or bank report for one period, with one row per operation and a
 * running balance. GetAsync loads the report, its register and its operations, then fills the
 * PrintDocument with header fields, the company party, columns, rows and totals. The totals are
 * read from the stored report figures rather than summed from the rows. FindLatestAsync gives the
 * id of the most recently opened report.
 */
using System.Globalization;
using System.Threading;
using FluentValidation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using PrileNix.Contracts.Localization;
using PrileNix.Contracts.Server;
using PrileNix.Domain;
using PrileNix.Finance.Contracts;
using PrileNix.Finance.Server.Domain;
using PrileNix.Finance.Server.Infrastructure;

namespace PrileNix.Finance.Server.Printing;

/// <summary>Печатная форма кассового (банковского) отчёта: шапка, операции, итоги.</summary>
internal sealed class CashReportPrintProvider(FinanceDbContext db, IStringLocalizer localizer)
    : IPrintDataProvider
{
    public async Task<PrintDocument> GetAsync(Guid id, PrintContext context, CancellationToken cancellationToken)
    {
        var report = await db.CashReports.AsNoTracking()
            .SingleOrDefaultAsync(r => r.Id == id, cancellationToken)
            ?? throw new NotFoundException(nameof(CashReport), id);

        // The register is required: SingleAsync throws if the report's RegisterId matches no row,
        // unlike the not-found handling for the report itself.
        var register = await db.Registers.AsNoTracking()
            .SingleAsync(r => r.Id == report.RegisterId, cancellationToken);

        // Sorting by date and then by creation time fixes the order in which the running balance
        // builds up; operations on the same date keep their entry order.
        var operations = await db.Operations.AsNoTracking()
            .Where(o => o.ReportId == id)
            .OrderBy(o => o.Date).ThenBy(o => o.CreatedAt)
            .ToListAsync(cancellationToken);

        var document = new PrintDocument
        {
            Title = localizer[register.Type == RegisterType.Cash ? "Finance.Print.CashReport" : "Finance.Print.BankReport"],
            Number = report.Number
        };
        document.Fields.Add(new PrintField(localizer["Finance.Register"], $"{register.Code} – {register.Name}"));
        // An open report with no end date shows the localized Open status as the period end.
        document.Fields.Add(new PrintField(localizer["Finance.Report.Period"], $"{report.FromDate.ToString("d", context.Culture)} – {report.ToDate?.ToString("d", context.Culture) ?? localizer.Enum(CashReportStatus.Open)}"));
        document.Fields.Add(new PrintField(localizer["Finance.Report.Opening"], Money(report.OpeningBalance)));
        document.Parties.Add(new PrintParty(localizer["Finance.Print.Company"], context.Company.Name, context.Company.AddressLines));
        document.Columns.AddRange([
            new PrintColumn("no", localizer["Print.No"], PrintAlign.Right, 0.4f),
            new PrintColumn("date", localizer["Common.Date"], PrintAlign.Left, 0.9f),
            new PrintColumn("number", localizer["Common.Number"], PrintAlign.Left, 1.6f),
            new PrintColumn("partner", localizer["Finance.Partner"], PrintAlign.Left, 1.8f),
            new PrintColumn("description", localizer["Finance.Settlement.Description"], PrintAlign.Left, 2f),
            new PrintColumn("income", localizer["Enum.CashDirection.Income"], PrintAlign.Right, 1f),
            new PrintColumn("expense", localizer["Enum.CashDirection.Expense"], PrintAlign.Right, 1f),
            new PrintColumn("balance", localizer["Finance.Report.Balance"], PrintAlign.Right, 1f)]);

        // balance starts at the opening balance and changes with each row. For example, opening
        // 100 plus an income of 50 gives 150, and a following expense of 30 gives 120. number
        // counts rows from 1 in print order.
        var balance = report.OpeningBalance;
        var number = 0;
        foreach (var o in operations)
        {
            var isIncome = o.Direction == CashDirection.Income;
            balance += isIncome ? o.Amount : -o.Amount;
            // A null partner or description prints as empty text. Each amount goes into either the
            // income or the expense column, and the other stays blank.
            document.Rows.Add(new Dictionary<string, string>
            {
                ["no"] = (++number).ToString(CultureInfo.CurrentCulture),
                ["date"] = o.Date.ToString("d", context.Culture),
                ["number"] = o.Number,
                ["partner"] = o.CustomerName ?? "",
                ["description"] = o.Description ?? "",
                ["income"] = isIncome ? Money(o.Amount) : "",
                ["expense"] = isIncome ? "" : Money(o.Amount),
                ["balance"] = Money(balance)
            });
        }

        // These totals use the report's stored Income, Expense and ClosingBalance, not the loop's
        // balance; only the closing line carries the currency label.
        document.Totals.Add(new PrintField(localizer["Finance.Report.Opening"], Money(report.OpeningBalance)));
        document.Totals.Add(new PrintField(localizer["Enum.CashDirection.Income"], Money(report.Income)));
        document.Totals.Add(new PrintField(localizer["Enum.CashDirection.Expense"], Money(report.Expense)));
        document.Totals.Add(new PrintField(localizer["Finance.Report.Closing"], $"{Money(report.ClosingBalance)} {localizer["Print.Currency"]}"));
        return document;
    }

    /// <summary>
    /// Returns the id of the report with the latest OpenedAt, or null when none exist.
    /// </summary>
    public async Task<Guid?> FindLatestAsync(CancellationToken cancellationToken) =>
        await db.CashReports.AsNoTracking()
            .OrderByDescending(r => r.OpenedAt)
            .Select(r => (Guid?)r.Id)
            .FirstOrDefaultAsync(cancellationToken);

    internal static string Money(decimal value) => OperationPrintProvider.Money(value);
}
