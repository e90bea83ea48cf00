/*
 * Builds a printable cash-receipt or cash-payment notice for one register operation, looked up by
 * its id. GetAsync loads the operation, its register and cash report, and the settlements it was
 * allocated to, then fills a PrintDocument with header fields, parties, one table row per
 * allocation and an optional remainder row. The row dictionaries built by Row use the same keys as
 * the declared columns. FindLatestAsync supplies the id of the most recently created operation,
 * and Money formats every amount on the document.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using PrileNix.Contracts;
using PrileNix.Contracts.Localization;
using PrileNix.Contracts.Server;
using PrileNix.Domain;
using PrileNix.Finance.Contracts;
using PrileNix.Finance.Server.Domain;
using PrileNix.Finance.Server.Infrastructure;
using PrileNix.Sales.Contracts;

namespace PrileNix.Finance.Server.Printing;

/// <summary>
/// The cash-receipt / -payment notice: a register operation rendered as a legal note,
/// resolved by the operation id.
/// </summary>
internal sealed class OperationPrintProvider(
    FinanceDbContext db,
    ICustomerLookup customers,
    IStringLocalizer localizer)
    : IPrintDataProvider
{
    public async Task<PrintDocument> GetAsync(Guid id, PrintContext context, CancellationToken cancellationToken)
    {
        // A missing operation raises NotFoundException, so later steps can rely on a non-null
        // operation.
        var operation = await db.Operations.AsNoTracking().SingleOrDefaultAsync(o => o.Id == id, cancellationToken)
            ?? throw new NotFoundException(nameof(CashOperation), id);

        // SingleAsync throws if the referenced register or report row is absent, so the
        // operation's foreign keys must resolve.
        var register = await db.Registers.AsNoTracking().SingleAsync(r => r.Id == operation.RegisterId, cancellationToken);
        var report = await db.CashReports.AsNoTracking().SingleAsync(r => r.Id == operation.ReportId, cancellationToken);

        // Each allocation is paired with its settlement to get the settlement number; ordering by
        // allocation date fixes the row order on the printout.
        var allocations = await db.Allocations.AsNoTracking()
            .Join(db.Settlements.AsNoTracking(),
                a => a.SettlementId,
                s => s.Id,
                (a, s) => new { a, s })
            .Where(x => x.a.OperationId == id)
            .OrderBy(x => x.a.Date)
            .Select(x => new { x.s.Number, x.a.Amount })
            .ToListAsync(cancellationToken);

        // The title key is built from register type and direction, so each combination needs its
        // own localized entry.
        var document = new PrintDocument
        {
            Title = localizer[$"Finance.Print.{operation.RegisterType}{operation.Direction}"],
            Number = operation.Number,
            AmountInWords = $"{localizer["Print.AmountInWords"]}: {AmountInWords.Format(operation.Amount, context.Culture)}",
            Notes = operation.Description
        };

        document.Fields.Add(new PrintField(localizer["Common.Date"], operation.Date.ToString("d", context.Culture)));
        document.Fields.Add(new PrintField(localizer["Finance.Register"], $"{register.Code} – {register.Name}"));
        document.Fields.Add(new PrintField(localizer["Finance.Report"], report.Number));

        // The company's tax id line is added only when a tax id is set; otherwise that slot is
        // null.
        document.Parties.Add(new PrintParty(
            localizer["Finance.Print.Company"],
            context.Company.Name,
            context.Company.AddressLines,
            context.Company.TaxId is not null ? $"{localizer["Sales.Customer.TaxId"]}: {context.Company.TaxId}" : null));

        // A party for the customer appears only when the operation references one, labelled "paid
        // by" for income and "paid to" otherwise.
        if (operation.CustomerId is { } customerId)
        {
            // The stored CustomerName wins over the looked-up snapshot name; an unknown customer
            // leaves the snapshot null and the name empty.
            var snapshot = (await customers.GetAsync(new[] { customerId }, cancellationToken)).GetValueOrDefault(customerId);
            document.Parties.Add(new PrintParty(
                localizer[operation.Direction == CashDirection.Income ? "Finance.Print.PaidBy" : "Finance.Print.PaidTo"],
                operation.CustomerName ?? snapshot?.Name ?? "",
                Array.Empty<string>(),
                snapshot?.TaxId is not null ? $"{localizer["Sales.Customer.TaxId"]}: {snapshot.TaxId}" : null));
        }

        // Column keys "no", "title" and "amount" must match the dictionary keys produced by Row.
        document.Columns.AddRange(
        [
            new PrintColumn("no", localizer["Print.No"], PrintAlign.Right, 0.4f),
            new PrintColumn("title", localizer["Finance.Print.Title"], PrintAlign.Left, 4),
            new PrintColumn("amount", localizer["Finance.Settlement.Amount"], PrintAlign.Right, 1.2f)
        ]);

        // Pre-increment numbers the rows from 1.
        var row = 0;
        foreach (var allocation in allocations)
        {
            document.Rows.Add(Row(++row, localizer["Finance.Operation.PaymentFor", allocation.Number], allocation.Amount));
        }

        // Example: amount 100 with allocations of 30 and 50 leaves 20, printed as an "unallocated"
        // row. With no allocations the whole amount gets one row titled by the description or the
        // direction. A rest of zero or less adds no row.
        var rest = operation.Amount - allocations.Sum(p => p.Amount);
        if (rest > 0)
        {
            document.Rows.Add(Row(++row,
                allocations.Count != 0 ? localizer["Finance.Operation.Unallocated"] : operation.Description ?? localizer.Enum(operation.Direction),
                rest));
        }

        // The total shows the operation amount itself, not a sum of the rows.
        document.Totals.Add(new PrintField(localizer["Finance.Print.Total"], $"{Money(operation.Amount)} {localizer["Print.Currency"]}"));

        return document;
    }

    /// <summary>
    /// Returns the id of the newest operation by CreatedAt, or null when there are none.
    /// </summary>
    public async Task<Guid?> FindLatestAsync(CancellationToken cancellationToken)
        => await db.Operations.AsNoTracking().OrderByDescending(o => o.CreatedAt).Select(o => (Guid?)o.Id).FirstOrDefaultAsync(cancellationToken);

    private static Dictionary<string, string> Row(int number, string title, decimal amount) => new()
    {
        ["no"] = number.ToString(System.Globalization.CultureInfo.CurrentCulture),
        ["title"] = title,
        ["amount"] = Money(amount)
    };

    /// <summary>
    /// Formats with two decimals and group separators in the current thread culture, for example
    /// 1234.5 as "1,234.50" under en-US.
    /// </summary>
    internal static string Money(decimal value) => value.ToString("N2", System.Globalization.CultureInfo.CurrentCulture);
}
