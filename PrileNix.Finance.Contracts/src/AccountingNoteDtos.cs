/*
 * Defines the permission codes and the list and document-type keys for debit and credit notes,
 * along with the request shapes used to save or issue a note. NoteLists.DocumentType turns a note
 * kind into one of the two document-type keys. IssueAccountingNoteRequest wraps a
 * SaveAccountingNoteRequest together with the source it was issued from.
 */
using PrileNix.Contracts.Security;

namespace PrileNix.Finance.Contracts;

/// <summary>Permisos del módulo preparatorio de débitos/créditos fiscales.</summary>
public static class NotePermissions
{
    public const string View = "finance.notes.view";
    public const string Manage = "finance.notes.manage";

    /// <summary>
    /// Pairs each permission code with its resource key and the Menu.Finance group, in the order
    /// View then Manage.
    /// </summary>
    public static readonly PermissionDefinition[] All =
    [
        new(View, "Permission.finance.notes.view", "Menu.Finance"),
        new(Manage, "Permission.finance.notes.manage", "Menu.Finance")
    ];
}

/// <summary>Claves de listas y tipos de documento para débitos y créditos.</summary>
public static class NoteLists
{
    public const string Entity = "finance.note";
    public const string Notes = "finance.notes";
    public const string DebitDocumentType = "finance.note.debit";
    public const string CreditDocumentType = "finance.note.credit";
    /// <summary>
    /// Print has the same value as Entity.
    /// </summary>
    public const string Print = "finance.note";

    /// <summary>
    /// Any kind other than Debit, including an undefined enum value, maps to the credit document
    /// type.
    /// </summary>
    public static string DocumentType(AccountingNoteKind kind) =>
        kind is AccountingNoteKind.Debit ? DebitDocumentType : CreditDocumentType;
}

public sealed class SaveNoteLineRequest
{
    public string Description { get; set; } = "";
    public decimal Amount { get; set; }
}

public sealed class SaveAccountingNoteRequest
{
    /// <summary>
    /// An unset kind stays Debit.
    /// </summary>
    public AccountingNoteKind Kind { get; set; } = AccountingNoteKind.Debit;
    public Guid? CustomerId { get; set; }
    public DateOnly IssueDate { get; set; }
    public DateOnly? DueDate { get; set; }
    public string Title { get; set; } = "";
    public string? PaymentMethod { get; set; }
    public string? Notes { get; set; }
    public Guid? PointOfSaleId { get; set; }
    public List<SaveNoteLineRequest> Lines { get; set; } = [];
}

public sealed class IssueAccountingNoteRequest
{
    /// <summary>
    /// Being required, Note, Source and SourceId must all be set in the object initializer.
    /// </summary>
    public required SaveAccountingNoteRequest Note { get; init; }

    /// <summary>Origen funcional de la nota dentro del sistema.</summary>
    public required string Source { get; init; }

    public required Guid SourceId { get; init; }
    public string? SourceNumber { get; init; }
}

public sealed record NoteLineDto(int No, string Description, decimal Amount);
