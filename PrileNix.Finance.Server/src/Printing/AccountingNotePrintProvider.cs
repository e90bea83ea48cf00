/*
 * Builds the printable form of an accounting note (debit or credit kind) from the database and the
 * caller's print context. GetAsync loads the note with its lines and then fills the PrintDocument
 * in this order: header text, fields, the two parties, columns, one row per line, the total,
 * optional payment details and a signature line. Money text comes from
 * OperationPrintProvider.Money.
 */
using System.Globalization;
using System.Threading;
using FluentValidation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using PrileNix.Contracts.Server;
using PrileNix.Domain;
using PrileNix.Finance.Contracts;
using PrileNix.Finance.Server.Domain;
using PrileNix.Finance.Server.Infrastructure;

namespace PrileNix.Finance.Server.Printing;

/// <summary>Печатная форма справки ДБК/КБК: шапка, строки расшифровки, итог прописью.</summary>
internal sealed class AccountingNotePrintProvider(FinanceDbContext db, IStringLocalizer localizer)
    : IPrintDataProvider
{
    public async Task<PrintDocument> GetAsync(Guid id, PrintContext context, CancellationToken cancellationToken)
    {
        // Reads without change tracking and eagerly loads Lines, which the row loop below needs; a
        // missing id raises NotFoundException rather than returning null.
        var note = await db.AccountingNotes.AsNoTracking()
            .Include(n => n.Lines)
            .SingleOrDefaultAsync(n => n.Id == id, cancellationToken)
            ?? throw new NotFoundException(nameof(AccountingNote), id);

        // The title resource key is built from the note kind, so each kind needs its own localized
        // entry. Notes joins the note's own text and the fixed not-an-invoice notice with newlines
        // and drops blank entries, so with no note text only the notice is printed.
        var document = new PrintDocument
        {
            Title = localizer[$"Finance.Print.Note.{note.Kind}"],
            Number = note.Number,
            AmountInWords = $"{localizer["Print.AmountInWords"]}: {AmountInWords.Format(note.Total, context.Culture)}",
            Notes = string.Join("\n", new[] { note.Notes, localizer["Finance.Print.Note.NotInvoice"].Value }
                .Where(x => !string.IsNullOrWhiteSpace(x)))
        };

        document.Fields.Add(new PrintField(localizer["Finance.Note.IssueDate"], note.IssueDate.ToString("d", context.Culture)));
        document.Fields.Add(new PrintField(localizer["Finance.Settlement.DueDate"], note.DueDate.ToString("d", context.Culture)));
        // The source number field appears only when the note carries one.
        if (note.SourceNumber is { } source)
            document.Fields.Add(new PrintField(localizer["Finance.Note.SourceNumber"], source));

        var issuerTaxId = context.Company.TaxId is { } issuerTax ? $"{localizer["Sales.Customer.TaxId"]}: {issuerTax}" : null;
        var customerTaxId = note.CustomerTaxId is { } customerTax ? $"{localizer["Sales.Customer.TaxId"]}: {customerTax}" : null;
        // A null address becomes an empty string and so an empty line list; blank lines between
        // newline separators are removed.
        var address = (note.CustomerAddress ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries);
        document.Parties.Add(new PrintParty(localizer["Finance.Print.Note.Issuer"], context.Company.Name, context.Company.AddressLines, issuerTaxId));
        document.Parties.Add(new PrintParty(localizer["Finance.Print.Note.Recipient"], note.CustomerName, address, customerTaxId));
        document.Fields.Add(new PrintField(localizer["Finance.Note.Title"], note.Title));

        // Column keys must match the dictionary keys of every row; the floats are relative column
        // widths.
        document.Columns.AddRange([
            new PrintColumn("no", localizer["Print.No"], PrintAlign.Right, 0.4f),
            new PrintColumn("description", localizer["Finance.Note.Line"], PrintAlign.Left, 5f),
            new PrintColumn("amount", localizer["Finance.Settlement.Amount"], PrintAlign.Right, 1.2f)]);
        // Rows are printed in the order of each line's No value, not in load order.
        foreach (var line in note.Lines.OrderBy(l => l.No))
        {
            document.Rows.Add(new Dictionary<string, string>
            {
                ["no"] = line.No.ToString(CultureInfo.CurrentCulture),
                ["description"] = line.Description,
                ["amount"] = Money(line.Amount)
            });
        }

        document.Totals.Add(new PrintField(localizer["Finance.Print.Total"], $"{Money(note.Total)} {localizer["Print.Currency"]}"));
        // Payment details are printed only for debit notes when the company has a default bank
        // account. They show the account number, followed by the bank name in parentheses when it
        // is known.
        if (note.Kind == AccountingNoteKind.Debit && context.Company.DefaultBankAccount is { } account)
            document.Payment.Add(new PrintField(localizer["Finance.Print.Note.PayTo"], account.Number + (account.BankName is { } bank ? $" ({bank})" : "")));
        document.Signatures.Add(localizer["Finance.Print.Note.SignatureIssuer"]);
        return document;
    }

    /// <summary>
    /// Returns the id of the most recently created note, or null when there are none.
    /// </summary>
    public async Task<Guid?> FindLatestAsync(CancellationToken cancellationToken) =>
        await db.AccountingNotes.AsNoTracking()
            .OrderByDescending(n => n.CreatedAt)
            .Select(n => (Guid?)n.Id)
            .FirstOrDefaultAsync(cancellationToken);

    internal static string Money(decimal value) => OperationPrintProvider.Money(value);
}
