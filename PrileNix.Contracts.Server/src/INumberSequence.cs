using PrileNix.Contracts.Documents;

namespace PrileNix.Contracts.Server;

/// <summary>
/// The only place a document number is produced. Modules depend on this abstraction;
/// the implementation is bound elsewhere.
/// </summary>
public interface INumberSequence
{
    /// <summary>Next formatted number under the given point-of-sale / warehouse context.</summary>
    Task<string> NextAsync(string documentType,
        NumberingContext context, DateTimeOffset? date = null, CancellationToken cancellationToken = default)
        => NextAsync(documentType, date, cancellationToken);

    /// <summary>Next number, applying the document type's scope and numbering period.</summary>
    Task<string> NextAsync(string documentType, DateTimeOffset? date = null,
        CancellationToken cancellationToken = default);

    /// <summary>Next number drawn from the sequence of the given <paramref name="scope"/>.</summary>
    Task<string> NextScopedAsync(string documentType, string scope,
        DateTimeOffset? date = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Scope a document type's numbers are drawn from. Without an implementation this yields None.
    /// </summary>
    Task<NumberingScope> ScopeAsync(string documentType,
        CancellationToken cancellationToken = default) => Task.FromResult(NumberingScope.None);

    /// <summary>
    /// Whether a customer code is already taken. Codes stay unique even though <see
    /// cref="NumberingScope.PointOfSale"/> makes document numbers repeat across point-of-sale
    /// offices — a code is a customer's identity and is never scoped.
    /// </summary>
    Task<bool> IsCodeUsedAsync(string code,
        CancellationToken cancellationToken = default) => Task.FromResult(false);

    /// <summary>Restart numbering at <paramref name="date"/> and carry the sequence on from <paramref name="lastNumber"/>.</summary>
    Task ContinueAsync(string documentType, DateTimeOffset date, long lastNumber,
        CancellationToken cancellationToken = default);
}
