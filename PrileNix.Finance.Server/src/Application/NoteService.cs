/*
 * Issues, edits, deletes and reads accounting notes, and keeps each note paired with a settlement
 * under the same number. Every write runs inside the unit of work's ExecuteAsync, so a note and
 * its settlement change together. Issuing turns the customer into a party snapshot, draws the next
 * number for the note's kind, adds the note, then creates and links its settlement. Update and
 * delete refuse notes that came from a source or whose settlement already has allocations;
 * otherwise they pass the change on to the settlement or remove it.
 */
using Microsoft.EntityFrameworkCore;
using PrileNix.Contracts.Server;
using PrileNix.Domain;
using PrileNix.Finance.Contracts;
using PrileNix.Finance.Server.Domain;
using PrileNix.Finance.Server.Infrastructure;
using PrileNix.Sales.Contracts;

namespace PrileNix.Finance.Server.Application;

/// <summary>
/// The accounting notes: manual issue, and the common write the order source reuses — number,
/// customer snapshot, the settlement under the same number (or the note's share of the order's,
/// which it already carries).
/// </summary>
public sealed class NoteService(
    FinanceDbContext db,
    IUnitOfWork unitOfWork,
    INumberSequence numbers,
    ICustomerLookup customers,
    ICurrentUser currentUser,
    TimeProvider clock) : IAccountingNotes
{
    /// <summary>The payment deadline a manual note starts with, days, until the operator types another.</summary>
    public const int DefaultPaymentDays = 14;

    /// <summary>
    /// Reads without tracking, and loads the settlement with its allocations only when the note is
    /// linked to one.
    /// </summary>
    public async Task<AccountingNoteDto> GetAsync(Guid id, CancellationToken cancellationToken)
    {
        var note = await db.AccountingNotes.AsNoTracking().Include(n => n.Lines)
            .SingleOrDefaultAsync(n => n.Id == id, cancellationToken)
            ?? throw new NotFoundException("AccountingNote", id);

        var settlement = note.SettlementId is { } sid
            ? await db.Settlements.AsNoTracking().Include(s => s.Allocations).SingleOrDefaultAsync(s => s.Id == sid, cancellationToken)
            : null;

        // Paid falls back to 0 when no settlement is found. Editable is true only for a manual
        // note whose settlement is missing or has no allocations.
        return Map(note) with
        {
            SettlementId = note.SettlementId,
            Paid = settlement?.SettledAmount ?? 0,
            // An order's share is renewed from the order on every change: the operator can't
            // fix it by hand (and a payment made against it would be swept away silently).
            Editable = note.Source is null && (settlement is null || settlement.Allocations.Count == 0),
        };
    }

    /// <summary>
    /// Manual issue: with no source, the note is left unmarked, so it can later be updated and
    /// deleted.
    /// </summary>
    public Task<Guid> CreateAsync(SaveAccountingNoteRequest request, CancellationToken cancellationToken) =>
        unitOfWork.ExecuteAsync(async ct => (await IssueNoteAsync(request, null, ct)).Id, cancellationToken);

    /// <summary>
    /// Issue on behalf of a source: the source fields are stamped on the note, and RequireManual
    /// then blocks UpdateAsync and DeleteAsync for it.
    /// </summary>
    public Task<(Guid Id, string Number)> IssueAsync(
        IssueAccountingNoteRequest request, CancellationToken cancellationToken = default) =>
        unitOfWork.ExecuteAsync(async ct =>
        {
            var note = await IssueNoteAsync(request.Note, request, ct);
            return (note.Id, note.Number);
        }, cancellationToken);

    public Task UpdateAsync(Guid id, SaveAccountingNoteRequest request, CancellationToken cancellationToken) =>
        unitOfWork.ExecuteAsync(async ct =>
        {
            // Loaded tracked, with its lines, so that Change can rewrite them and the unit of work
            // saves the result.
            var note = await db.AccountingNotes.Include(n => n.Lines)
                .SingleOrDefaultAsync(n => n.Id == id, ct) ?? throw new NotFoundException("AccountingNote", id);
            RequireManual(note);
            // The kind is fixed because the number was drawn from the sequence chosen by
            // NoteLists.DocumentType for that kind.
            if (request.Kind != note.Kind) throw new DomainException("note_kind_fixed");

            // Checked before anything is changed: a settlement with allocations throws note_paid
            // and leaves the note as it was.
            var settlement = await SettlementOfAsync(note, ct);
            var party = await PartyAsync(request.CustomerId, ct);
            note.Change(party, request.Title, request.IssueDate, DueDate(request), request.PaymentMethod,
                request.Notes, request.PointOfSaleId, request.Lines);
            // The settlement is brought in line with the changed note's party, dates, payment
            // method and total. This is skipped when no linked settlement was found.
            settlement?.UpdateFromNote(party.Id, party.Name, party.TaxId, Describe(note), note.IssueDate,
                note.DueDate, note.PaymentMethod, note.Total, note.PointOfSaleId);
        }, cancellationToken);

    public Task DeleteAsync(Guid id, CancellationToken cancellationToken) =>
        unitOfWork.ExecuteAsync(async ct =>
        {
            var note = await db.AccountingNotes.SingleOrDefaultAsync(n => n.Id == id, ct)
                ?? throw new NotFoundException("AccountingNote", id);
            RequireManual(note);
            var settlement = await SettlementOfAsync(note, ct);
            // The settlement is removed in the same unit of work as the note, and only after
            // SettlementOfAsync has confirmed nothing was allocated to it.
            if (settlement is not null) db.Settlements.Remove(settlement);
            db.AccountingNotes.Remove(note);
        }, cancellationToken);

    /// <summary>Numbers, snapshots and the settlement under the same number.</summary>
    private async Task<AccountingNote> IssueNoteAsync(
        SaveAccountingNoteRequest request, IssueAccountingNoteRequest? source, CancellationToken ct)
    {
        var party = await PartyAsync(request.CustomerId, ct);
        // One timestamp serves the number sequence and the creation stamps of both the note and
        // its settlement.
        var now = clock.GetUtcNow();
        var note = AccountingNote.Issue(
            request.Kind, await numbers.NextAsync(NoteLists.DocumentType(request.Kind), now, ct),
            party, request.Title, request.IssueDate, DueDate(request), request.PaymentMethod,
            request.Notes, request.PointOfSaleId, request.Lines, currentUser.UserName, now);

        if (source is not null) note.MarkSource(source.Source, source.SourceId, source.SourceNumber);
        db.AccountingNotes.Add(note);

        // Its settlement, under the same number.
        var settlement = Settlement.FromNote(note.Id, note.Kind, note.Number, party.Id, party.Name, party.TaxId,
            Describe(note), note.IssueDate, note.DueDate, note.PaymentMethod, note.Total, note.PointOfSaleId, now);
        db.Settlements.Add(settlement);
        // The settlement is built after the note so it can carry note.Id; the link back stores the
        // settlement's id on the note.
        note.LinkSettlement(settlement.Id);
        return note;
    }

    // Without a deadline given, a debit note gets the default payment term; a credit note is due on its issue date.
    private static DateOnly DueDate(SaveAccountingNoteRequest request) =>
        request.DueDate ?? (request.Kind == AccountingNoteKind.Debit
            ? request.IssueDate.AddDays(DefaultPaymentDays) : request.IssueDate);

    private async Task<NoteParty> PartyAsync(Guid? customerId, CancellationToken ct)
    {
        // A null id and an id the lookup does not return both end in note_customer_required.
        var customer = customerId is null ? null
            : (await customers.GetAsync([customerId.Value], ct)).GetValueOrDefault(customerId.Value);
        if (customer is null) throw new DomainException("note_customer_required");

        // Blank parts are dropped. For example, with no street and only a city, the address is
        // just the city, with no stray space or leading newline.
        var city = string.Join(" ", new[] { customer.PostalCode, customer.City }.Where(x => !string.IsNullOrWhiteSpace(x)));
        var address = string.Join("\n", new[] { customer.Street, city }.Where(x => !string.IsNullOrWhiteSpace(x)));
        return new NoteParty(customer.Id, customer.Name, customer.TaxId, address);
    }

    private async Task<Settlement?> SettlementOfAsync(AccountingNote note, CancellationToken ct)
    {
        // A note with no linked settlement gives null, and so does a linked settlement that is not
        // found; callers then skip the settlement step.
        if (note.SettlementId is not { } sid) return null;

        var settlement = await db.Settlements.Include(s => s.Allocations).SingleOrDefaultAsync(s => s.Id == sid, ct);
        // Any allocation means a payment was matched to the settlement, so update and delete are
        // refused.
        if (settlement is { Allocations: { Count: > 0 } }) throw new DomainException("note_paid");
        return settlement;
    }

    private static void RequireManual(AccountingNote note)
    {
        // An order's note carries the order's shares, and disappears and reappears with them.
        if (note.Source is not null) throw new DomainException("note_from_source", note.SourceNumber ?? note.Source);
    }

    /// <summary>
    /// The settlement's description is the note's title, both on issue and on update.
    /// </summary>
    private static string Describe(AccountingNote note) => note.Title;

    /// <summary>
    /// Lines come out in line-number order. SettlementId, Paid and Editable are not set here;
    /// GetAsync adds them with a with-expression.
    /// </summary>
    internal static AccountingNoteDto Map(AccountingNote n) => new(
        n.Id, n.Kind, n.Number, n.CustomerId, n.CustomerName, n.CustomerTaxId, n.CustomerAddress,
        n.Title, n.IssueDate, n.DueDate, n.PaymentMethod, n.Notes, n.PointOfSaleId, n.Total,
        [.. n.Lines.OrderBy(l => l.No).Select(l => new NoteLineDto(l.No, l.Description, l.Amount))],
        n.Source, n.SourceNumber, n.CreatedAt, n.CreatedBy);
}
