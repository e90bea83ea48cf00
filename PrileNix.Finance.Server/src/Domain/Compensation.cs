/*
 * Records a compensation that offsets a customer's receivables against payables. Create takes a
 * snapshot of the party's name, tax id and address, trimming them and storing blanks as null. Add
 * appends a numbered line that pairs one receivable with one payable and recomputes Total.
 * Withdraw marks the compensation withdrawn and records who did it and when. Lines is read through
 * NumberedLines.InOrder.
 */
using PrileNix.Domain;
using PrileNix.Finance.Contracts;

namespace PrileNix.Finance.Server.Domain;

public sealed class Compensation : AggregateRoot
{
    public string Number { get; private set; } = "";
    public string CustomerName { get; private set; } = "";

    private readonly List<CompensationLine> _lines = [];

    private Compensation() { }

    public Guid CustomerId { get; private set; }
    public string? CustomerTaxId { get; private set; }
    public string? CustomerAddress { get; private set; }
    public DateOnly Date { get; private set; }
    public decimal Total { get; private set; }
    public CompensationStatus Status { get; private set; }
    public DateTimeOffset CreatedAt { get; private set; }
    public string? CreatedBy { get; private set; }
    public DateTimeOffset? WithdrawnAt { get; private set; }
    public string? WithdrawnBy { get; private set; }
    public uint Version { get; private set; }
    public IReadOnlyList<CompensationLine> Lines => NumberedLines.InOrder(_lines);

    public static Compensation Create(string number, NoteParty party, DateOnly date, string user, DateTimeOffset now) =>
        new()
        {
            Number = Guard.NotEmpty(number, nameof(Number)),
            CustomerId = party.Id,
            CustomerName = Guard.NotEmpty(party.Name, nameof(CustomerName)).Trim(),
            CustomerTaxId = string.IsNullOrWhiteSpace(party.TaxId) ? null : party.TaxId.Trim(),
            CustomerAddress = string.IsNullOrWhiteSpace(party.Address) ? null : party.Address.Trim(),
            Date = date,
            Status = CompensationStatus.Active,
            CreatedAt = now,
            CreatedBy = user,
        };

    /// <summary>
    /// Line numbers start at 1 and follow the line count. Total is summed again over all lines, so
    /// two lines of 30 and 20 give 50.
    /// </summary>
    public void Add(Guid group, Settlement receivable, Settlement payable, decimal amount)
    {
        _lines.Add(new CompensationLine(Id, _lines.Count + 1, group, receivable, payable, amount));
        Total = _lines.Sum(l => l.Amount);
    }

    public void Withdraw(string user, DateTimeOffset now)
    {
        // Withdrawing a second time throws instead of overwriting WithdrawnAt and WithdrawnBy.
        if (Status == CompensationStatus.Withdrawn) throw new DomainException("compensation_withdrawn", Number);
        Status = CompensationStatus.Withdrawn;
        WithdrawnAt = now;
        WithdrawnBy = user;
    }
}

public sealed class CompensationLine : Entity, INumberedLine
{
    public string ReceivableNumber { get; private set; } = "";
    public string PayableNumber { get; private set; } = "";

    private CompensationLine() { }

    /// <summary>
    /// The settlements' numbers and Remaining values are copied at construction, so later changes
    /// to either settlement do not alter the line.
    /// </summary>
    internal CompensationLine(Guid compensationId, int no, Guid group,
        Settlement receivable, Settlement payable, decimal amount)
    {
        CompensationId = compensationId;
        No = no;
        Group = group;
        ReceivableId = receivable.Id;
        ReceivableNumber = receivable.Number;
        PayableId = payable.Id;
        PayableNumber = payable.Number;
        Amount = amount;
        ReceivableRemaining = receivable.Remaining;
        PayableRemaining = payable.Remaining;
    }

    public Guid CompensationId { get; private set; }
    public int No { get; private set; }
    public Guid Group { get; private set; }
    public Guid ReceivableId { get; private set; }
    public Guid PayableId { get; private set; }
    public decimal Amount { get; private set; }

    public decimal ReceivableRemaining { get; private set; }
    public decimal PayableRemaining { get; private set; }
}
