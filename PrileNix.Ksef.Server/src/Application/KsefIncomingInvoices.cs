/*
 * Exposes KSeF purchase invoices to Finance under the source key "ksef", passing every call
 * straight to KsefPurchaseService.
 */
using PrileNix.Finance.Contracts;

namespace PrileNix.Ksef.Server.Application;

/// <summary>
/// Zakupy z KSeF – źródło dla widoku Zakupy w Finansach.
/// </summary>
public sealed class KsefIncomingInvoices(KsefPurchaseService purchases) : IIncomingInvoiceSource
{
    /// <summary>
    /// Source returns this constant, so the key cannot differ between instances.
    /// </summary>
    public const string SourceKey = "ksef";

    public string Source => SourceKey;

    public Task<IncomingInvoiceDto?> GetAsync(Guid id, CancellationToken cancellationToken = default) =>
        purchases.IncomingAsync(id, cancellationToken);

    public Task MarkTakenAsync(Guid id, Guid costDocumentId, string? costDocumentNumber,
        CancellationToken cancellationToken = default) =>
        purchases.MarkTakenAsync(id, costDocumentId, costDocumentNumber, cancellationToken);
}
