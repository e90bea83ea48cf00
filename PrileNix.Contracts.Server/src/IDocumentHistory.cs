using PrileNix.Contracts.Documents;

namespace PrileNix.Contracts.Server;

/// <summary>The change ledger of documents: who did what, when, and which fields it changed.</summary>
public interface IDocumentHistory
{
    /// <summary>
    /// Adds an entry comparing <paramref name="before"/> and <paramref name="after"/> (null for a
    /// document created or deleted); it is saved with the caller's own changes.
    /// </summary>
    void Record(string documentType, Guid documentId, string number, string action,
        object? before, object? after = null, string? note = null);

    Task<IReadOnlyList<DocumentHistoryEntryDto>> ListAsync(string documentType, Guid documentId,
        CancellationToken cancellationToken = default);
}
