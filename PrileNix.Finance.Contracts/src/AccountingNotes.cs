using FluentValidation;
using Microsoft.Extensions.Localization;

namespace PrileNix.Finance.Contracts;

/// <summary>
/// Why a note was issued: debit (you, the user, owe me) or credit (I owe you).
/// </summary>
public enum AccountingNoteKind
{
    /// <summary>A debt note — you, the user, owe me / payment demand / an invoice correction up.</summary>
    Debit = 0,
    /// <summary>A credit note — I owe you / a correcting invoice down.</summary>
    Credit = 1
}

// NoteLineDto and IssueAccountingNoteRequest stood here a second time as stale records; the
// shapes the callers use are in AccountingNoteDtos.cs.
#if STALE_COPY // left out of the build: see the comment above
/// <summary>A single note line — it shows on the document exactly as it is written, it comes back unchanged.</summary>
public sealed record NoteLineDto(string Description, decimal Amount);

/// <summary>A settlement evidence document at the boundary of another module (POS, the orders bridge) (debit).</summary>
public sealed record IssueAccountingNoteRequest(
    Guid CustomerId,
    string Title,
    IReadOnlyList<NoteLineDto> Lines,
    DateOnly? DueDate = null,
    string? Notes = null,
    string? Source = null,
    string? SourceNumber = null,
    Guid? PointOfSaleId = null,
    string PaymentMethod = "transfer",
    AccountingNoteKind Kind = AccountingNoteKind.Debit,
    DateTimeOffset? CreatedAt = null,
    string? CreatedBy = null,
    Guid? Id = null);
#endif

/// <summary>Issues accounting notes on behalf of other modules.</summary>
public interface IAccountingNotes
{
    /// <summary>Issues a note and returns its identifier and its number.</summary>
    Task<(Guid Id, string Number)> IssueAsync(IssueAccountingNoteRequest request, CancellationToken cancellationToken = default);
}

// SaveAccountingNoteRequest and SaveNoteLineRequest stood here a second time as stale records;
// the classes the callers use are in AccountingNoteDtos.cs.
#if STALE_COPY // left out of the build: see the comment above
/// <summary>A free-form note from the "Finance → Notes" screen — the user picks the customer, the kind and the lines.</summary>
public sealed record SaveAccountingNoteRequest(
    Guid? CustomerId,
    string Title,
    DateOnly IssueDate,
    DateOnly? DueDate,
    AccountingNoteKind Kind,
    string? PaymentMethod,
    string? Notes,
    List<SaveNoteLineRequest> Lines);

/// <summary>A line as entered by the user.</summary>
public sealed record SaveNoteLineRequest(string Description, decimal Amount);
#endif

/// <summary>Note line validation — consistent with what the API offers.</summary>
public sealed class SaveNoteLineRequestValidator : AbstractValidator<SaveNoteLineRequest>
{
    public SaveNoteLineRequestValidator(IStringLocalizer localizer)
    {
        // A description is required and capped at 500 characters. The limit is passed to the
        // localizer so the message can show it.
        RuleFor(x => x.Description).NotEmpty().WithMessage(_ => localizer["Validation.Required"]).MaximumLength(500).WithMessage(_ => localizer["Validation.MaxLength", 500]);
        // Zero and negative amounts are rejected, so a line never carries a sign. Whether the note
        // is a debit or a credit is set only by Kind.
        RuleFor(x => x.Amount).GreaterThan(0).WithMessage(_ => localizer["Finance.Note.Validation.Amount"]);
    }
}

/// <summary>
/// Checks a note saved from the notes screen. Each line is checked by the line rules above.
/// </summary>
public sealed class SaveAccountingNoteRequestValidator : AbstractValidator<SaveAccountingNoteRequest>
{
    public SaveAccountingNoteRequestValidator(IStringLocalizer localizer)
    {
        // CustomerId is nullable in the request, but saving still requires it. NotEmpty rejects
        // both null and an empty Guid.
        RuleFor(x => x.CustomerId).NotEmpty().WithMessage(_ => localizer["Validation.Required"]);
        RuleFor(x => x.Title).NotEmpty().WithMessage(_ => localizer["Validation.Required"]).MaximumLength(200).WithMessage(_ => localizer["Validation.MaxLength", 200]);
        // IssueDate cannot be null, so an unset value arrives as default(DateOnly). That default
        // is treated as a missing date.
        RuleFor(x => x.IssueDate).NotEqual(default(DateOnly)).WithMessage(_ => localizer["Validation.Required"]);
        // The due date is optional. When it is given, it may fall on the issue date but not before
        // it. For example, issue on the 10th with due on the 10th passes, while due on the 9th
        // fails.
        RuleFor(x => x.DueDate).GreaterThanOrEqualTo(x => x.IssueDate).When(x => x.DueDate is not null).WithMessage(_ => localizer["Finance.Note.Validation.DueDate"]);
        // Notes may be null, and a null value passes the length check.
        RuleFor(x => x.Notes).MaximumLength(1000).WithMessage(_ => localizer["Validation.MaxLength", 1000]);
        // At least one line is required. A null list also fails this rule.
        RuleFor(x => x.Lines).NotEmpty().WithMessage(_ => localizer["Finance.Note.Validation.Lines"]);
        // Every line gets the same line rules, and errors are reported per item index, such as
        // Lines[0].
        RuleForEach(x => x.Lines).SetValidator(new SaveNoteLineRequestValidator(localizer));
    }
}

/// <summary>A note as shown in the "Finance → Notes" list and in its detail form.</summary>
public sealed record AccountingNoteDto(Guid Id, AccountingNoteKind Kind, string Number, Guid CustomerId, string CustomerName,
    string? CustomerTaxId, string? CustomerAddress, string Title, DateOnly IssueDate, DateOnly DueDate,
    string? PaymentMethod, string? Notes, Guid? PointOfSaleId, decimal Total, IReadOnlyList<NoteLineDto> Lines,
    string? Source, string? SourceNumber, DateTimeOffset CreatedAt, string CreatedBy)
{
    /// <summary>The settlement the note got.</summary>
    public Guid? SettlementId { get; init; }

    /// <summary>How much the note helped pay its own customer's documents.</summary>
    public decimal Paid { get; init; }

    /// <summary>Whether the user may still change the note — its customer or total.</summary>
    public bool Editable { get; init; }
}
