using FluentValidation;
using Microsoft.Extensions.Localization;

namespace PrileNix.Finance.Contracts;

/// <summary>"Operational costs" — cost documents issued to a supplier. The register takes a document with any number of its lines
/// as a document in payables and balances it with the counterparty's settlement in the Finance ledger.</summary>
public interface ICostRegister
{
    /// <summary>
    /// Issues a document, takes it into payables and balances it with the supplier's ledger.
    /// Returns the identifier of the new document and its settlement number.
    /// </summary>
    Task<(Guid Id, string Number)> RegisterAsync(SaveCostDocumentRequest request, CancellationToken cancellationToken = default);

    /// <summary>
    /// How much of each of the documents — identified by <paramref name="ids"/> — is still left to write off.
    /// </summary>
    Task<IReadOnlyList<CostDocumentSummary>> GetSummariesAsync(IEnumerable<Guid> ids, CancellationToken cancellationToken = default);

    /// <summary>
    /// Supplier documents not written off anywhere yet.
    /// </summary>
    Task<IReadOnlyList<CostDocumentSummary>> FindFreeAsync(Guid supplierId, CancellationToken cancellationToken = default);

    /// <summary>Bind a document to the origin that produced it.</summary>
    Task SetSourceAsync(Guid id, string source, Guid? sourceId, string sourceNumber, CancellationToken cancellationToken = default);

    /// <summary>
    /// Replaces the header and lines of an existing document.
    /// </summary>
    Task UpdateAsync(Guid id, SaveCostDocumentRequest request, CancellationToken cancellationToken = default);

    /// <summary>
    /// The cost categories that may be assigned to a document line.
    /// </summary>
    Task<IReadOnlyList<CostCategoryDto>> GetCategoriesAsync(CancellationToken cancellationToken = default);
}

/// <summary>The kind of proof a cost document is.</summary>
public enum CostProofType
{
    /// <summary>
    /// Invoice is 0, so an unset CostProofType defaults to Invoice. The numbers are fixed
    /// explicitly. New kinds should take new values, because reordering would change what existing
    /// numeric values mean.
    /// </summary>
    Invoice = 0,
    OtherProof = 1,
    VatRr = 2,
    Internal = 3,
    CashMethod = 4,
    Import = 5
}
