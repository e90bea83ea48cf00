/*
 * Builds a printable compensation document from a stored compensation and the settlements its
 * lines offset. GetAsync loads the compensation with its lines, then fetches every referenced
 * receivable and payable in one query. It passes both to SettlementService.Items, which returns
 * one item per settlement. Those items drive the table rows and the closing balances.
 * FindLatestAsync returns the newest compensation's id so a caller can print it without knowing
 * the id.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using PrileNix.Contracts;
using PrileNix.Contracts.Server;
using PrileNix.Domain;
using PrileNix.Finance.Contracts;
using PrileNix.Finance.Server.Application;
using PrileNix.Finance.Server.Infrastructure;

namespace PrileNix.Finance.Server.Printing;

internal sealed class CompensationPrintProvider(FinanceDbContext db, IStringLocalizer localizer) : IPrintDataProvider
{
    public async Task<PrintDocument> GetAsync(Guid id, PrintContext context, CancellationToken cancellationToken)
    {
        // The read is untracked because nothing is saved, and an unknown id throws
        // NotFoundException instead of returning null.
        var compensation = await db.Compensations.AsNoTracking()
            .Include(c => c.Lines)
            .SingleOrDefaultAsync(c => c.Id == id, cancellationToken)
            ?? throw new NotFoundException("Compensation", id);

        // Each line references one receivable and one payable, and Distinct keeps a settlement
        // shared by several lines from being requested twice.
        var ids = compensation.Lines.SelectMany(l => new[] { l.ReceivableId, l.PayableId }).Distinct().ToList();
        var related = await db.Settlements.AsNoTracking()
            .Where(s => ids.Contains(s.Id))
            .ToDictionaryAsync(s => s.Id, cancellationToken);

        var items = SettlementService.Items(compensation, related);
        var L = localizer;
        // Notes and totals get the currency label appended, while table cells show the bare figure
        // from Money.
        string Amount(decimal value) => OperationPrintProvider.Money(value) + " " + L["Print.Currency"];
        var ours = items.Where(i => i.Kind == SettlementKind.Receivable).ToList();
        var yours = items.Where(i => i.Kind == SettlementKind.Payable).ToList();

        var notes = new List<string>
        {
            L["Finance.Print.Compensation.Statement", Amount(compensation.Total)],
        };
        // The withdrawal note is added only when the status is Withdrawn and a date is recorded.
        // Inserting it at index 0 puts it above the statement, and the notes are joined with
        // newlines.
        if (compensation.Status == CompensationStatus.Withdrawn && compensation.WithdrawnAt is { } withdrawn)
            notes.Insert(0, L["Finance.Print.Compensation.Withdrawn", withdrawn.ToString("d", context.Culture)]);

        var document = new PrintDocument
        {
            Title = L["Finance.Print.Compensation.Title"],
            Number = compensation.Number,
            AmountInWords = $"{L["Print.AmountInWords"]}: " + AmountInWords.Format(compensation.Total, context.Culture),
            Notes = string.Join("\n", notes),
        };

        document.Fields.Add(new PrintField(L["Common.Date"], compensation.Date.ToString("d", context.Culture)));

        // Returns null when there is no tax id, so the party is printed without that line.
        string? TaxIdLine(string? taxId) => taxId is null ? null : $"{L["Sales.Customer.TaxId"]}: {taxId}";

        document.Parties.Add(new PrintParty(L["Finance.Print.Compensation.Issuer"], context.Company.Name,
            context.Company.AddressLines, TaxIdLine(context.Company.TaxId)));
        // The customer address is kept as newline-separated text, and a null address yields no
        // address lines, with blank lines dropped.
        document.Parties.Add(new PrintParty(L["Finance.Print.Compensation.Recipient"], compensation.CustomerName,
            (compensation.CustomerAddress ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries),
            TaxIdLine(compensation.CustomerTaxId)));

        // Each column key must match a key in the row dictionaries built below, or that cell has
        // nothing to pick up.
        document.Columns.AddRange(new[]
        {
            new PrintColumn("side", L["Finance.Print.Compensation.Side"], PrintAlign.Left, 2.2f),
            new PrintColumn("number", L["Common.Number"], PrintAlign.Left, 1.8f),
            new PrintColumn("date", L["Finance.Settlement.IssueDate"], PrintAlign.Left, 1.1f),
            new PrintColumn("due", L["Finance.Settlement.DueDate"], PrintAlign.Left, 1.1f),
            new PrintColumn("amount", L["Finance.Settlement.Amount"], PrintAlign.Right, 1.2f),
            new PrintColumn("offset", L["Finance.Print.Compensation.Offset"], PrintAlign.Right, 1.2f),
            new PrintColumn("left", L["Finance.Print.Compensation.Left"], PrintAlign.Right, 1.2f),
        });

        foreach (var item in items)
            document.Rows.Add(new Dictionary<string, string>
            {
                ["side"] = L[item.Kind == SettlementKind.Receivable ? "Finance.Print.Compensation.Ours" : "Finance.Print.Compensation.Yours"],
                ["number"] = item.Number,
                ["date"] = item.IssueDate.ToString("d", context.Culture),
                ["due"] = item.DueDate.ToString("d", context.Culture),
                ["amount"] = OperationPrintProvider.Money(item.Amount),
                ["offset"] = OperationPrintProvider.Money(item.Offset),
                ["left"] = OperationPrintProvider.Money(item.RemainingAfter),
            });

        document.Totals.Add(new PrintField(L["Finance.Print.Compensation.Total"], Amount(compensation.Total)));
        // For example, a receivable of 1000 offset by 400 leaves 600, which adds to the amount the
        // customer still owes.
        document.Totals.Add(new PrintField(L["Finance.Print.Compensation.YouOwe"], Amount(ours.Sum(i => i.RemainingAfter))));
        document.Totals.Add(new PrintField(L["Finance.Print.Compensation.WeOwe"], Amount(yours.Sum(i => i.RemainingAfter))));

        document.Signatures.Add(L["Finance.Print.Note.SignatureIssuer"]);
        return document;
    }

    /// <summary>
    /// The cast to Guid? makes an empty table yield null instead of Guid.Empty.
    /// </summary>
    public async Task<Guid?> FindLatestAsync(CancellationToken cancellationToken) =>
        await db.Compensations.AsNoTracking().OrderByDescending(c => c.CreatedAt).Select(c => (Guid?)c.Id).FirstOrDefaultAsync(cancellationToken);
}
