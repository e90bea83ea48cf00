/*
 * Models an accounting note: a debit or credit note issued to a party, holding a list of
 * amount-only lines and their total. Issue fixes the number and creation data, then hands off to
 * Change, which validates the input, refreshes the party and header fields, and rebuilds the lines
 * and total from the request. MarkSource and LinkSettlement attach the source-document and
 * settlement links later, independently of Change.
 */
using PrileNix.Domain;
using PrileNix.Finance.Contracts;

namespace PrileNix.Finance.Server.Domain;

/// <summary>Strona noty — kontrahent, któremu nota jest wystawiana.</summary>
public sealed record NoteParty(Guid Id, string Name, string? TaxId, string? Address);

/// <summary>
/// Nota księgowa — kwotowa nota obciążeniowa albo uznaniowa.
/// Nie jest fakturą ani fakturą korygującą.
/// </summary>
public sealed class AccountingNote : AggregateRoot
{
    private readonly List<AccountingNoteLine> _lines = [];

    private AccountingNote()
    {
    }

    public AccountingNoteKind Kind { get; private set; }
    public string Number { get; private set; } = "";
    public Guid CustomerId { get; private set; }
    public string CustomerName { get; private set; } = "";
    public string? CustomerTaxId { get; private set; }
    public string? CustomerAddress { get; private set; }
    public string Title { get; private set; } = "";
    public DateOnly IssueDate { get; private set; }
    public DateOnly DueDate { get; private set; }
    public string? PaymentMethod { get; private set; }
    public string? Notes { get; private set; }
    public Guid? PointOfSaleId { get; private set; }
    public decimal Total { get; private set; }
    public Guid? SettlementId { get; private set; }
    public string? Source { get; private set; }
    /// <summary>Dokument źródłowy (<see cref="AccountingLinks"/>) — null = pozasystemowy.</summary>
    public Guid? SourceId { get; private set; }
    public string? SourceNumber { get; private set; }

    public DateTimeOffset CreatedAt { get; private set; }
    public string? CreatedBy { get; private set; }
    public uint Version { get; private set; }
    public IReadOnlyList<AccountingNoteLine> Lines => NumberedLines.InOrder(_lines);

    /// <summary>Wystawia notę.</summary>
    public static AccountingNote Issue(
        AccountingNoteKind kind,
        string number,
        NoteParty party,
        string title,
        DateOnly issueDate,
        DateOnly dueDate,
        string? paymentMethod,
        string? notes,
        Guid? pointOfSaleId,
        IReadOnlyList<SaveNoteLineRequest> lines,
        string? user,
        DateTimeOffset now)
    {
        // Change never touches Number, CreatedAt or CreatedBy, so later edits keep the values set
        // here.
        var note = new AccountingNote
        {
            Kind = kind,
            Number = Guard.NotEmpty(number, nameof(Number)),
            CreatedAt = now,
            CreatedBy = user,
        };
        // If Change throws, Issue throws too and no note is returned.
        note.Change(party, title, issueDate, dueDate, paymentMethod, notes, pointOfSaleId, lines);
        return note;
    }

    public void Change(
        NoteParty party,
        string title,
        DateOnly issueDate,
        DateOnly dueDate,
        string? paymentMethod,
        string? notes,
        Guid? pointOfSaleId,
        IReadOnlyList<SaveNoteLineRequest> lines)
    {
        // Both checks run before any field is assigned, so these two failures leave an existing
        // note unchanged.
        if (lines.Count == 0)
        {
            throw new DomainException("note_lines_required");
        }

        // An equal due date and issue date is allowed; only a due date earlier than the issue date
        // is rejected.
        if (dueDate < issueDate)
        {
            throw new DomainException("note_dates_invalid");
        }

        CustomerId = party.Id;
        CustomerName = Guard.NotEmpty(party.Name, nameof(CustomerName)).Trim();
        CustomerTaxId = Clean(party.TaxId);
        CustomerAddress = Clean(party.Address);
        Title = Guard.NotEmpty(title, nameof(Title)).Trim();
        IssueDate = issueDate;
        DueDate = dueDate;
        PaymentMethod = Clean(paymentMethod);
        Notes = Clean(notes);
        PointOfSaleId = pointOfSaleId;
        // The old lines are discarded and numbering restarts, so a request with three lines always
        // yields lines numbered 1, 2 and 3.
        _lines.Clear();
        var no = 0;
        foreach (var line in lines)
        {
            _lines.Add(new AccountingNoteLine(Id, ++no, line.Description, line.Amount));
        }

        // The total sums the already rounded line amounts. For example, 10.005 becomes 10.01 and
        // 5.004 becomes 5.00, giving a total of 15.01.
        Total = _lines.Sum(l => l.Amount);
    }

    /// <summary>Notę z dokumentu sprzedaży oznacza jego tożsamość (<see cref="AccountingLinks"/>).</summary>
    public void MarkSource(string source, Guid sourceId, string? sourceNumber)
    {
        // A later call replaces any earlier source link without any check.
        Source = Guard.NotEmpty(source, nameof(Source)).Trim();
        SourceId = sourceId;
        SourceNumber = Clean(sourceNumber);
    }

    /// <summary>
    /// Calling this again overwrites the previous settlement link.
    /// </summary>
    public void LinkSettlement(Guid settlementId) => SettlementId = settlementId;

    /// <summary>
    /// Whitespace-only or null input becomes null, and other text is trimmed. For example, "  "
    /// gives null and " ab " gives "ab".
    /// </summary>
    private static string? Clean(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}

/// <summary>Pozycja noty — tylko opis i kwota (bez stawek, nota nie jest fakturą).</summary>
public sealed class AccountingNoteLine : Entity, INumberedLine
{
    private AccountingNoteLine()
    {
    }

    public AccountingNoteLine(Guid noteId, int no, string description, decimal amount)
    {
        NoteId = noteId;
        No = no;
        Description = Guard.NotEmpty(description, nameof(Description)).Trim();
        // The amount is rounded before it is checked. So 0.004 becomes 0.00 and is rejected, while
        // 0.005 becomes 0.01 and is accepted.
        Amount = Math.Round(amount, 2, MidpointRounding.AwayFromZero);
        if (Amount <= 0)
        {
            throw new DomainException("note_amount_invalid");
        }
    }

    public Guid NoteId { get; private set; }
    public int No { get; private set; }
    public string Description { get; private set; } = "";
    public decimal Amount { get; private set; }
}
