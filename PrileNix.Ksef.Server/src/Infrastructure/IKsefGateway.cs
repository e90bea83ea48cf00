namespace PrileNix.Ksef.Server.Infrastructure;

/// <summary>
/// Komunikacja z KSeF.
/// </summary>
public interface IKsefGateway
{
    /// <returns>Czy połączenie z KSeF jest skonfigurowane</returns>
    Task<bool> IsConfiguredAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Sends a batch of invoices for the given seller NIP and returns their outcomes.
    /// </summary>
    Task<IReadOnlyList<KsefSendOutcome>> SendAsync(string sellerNip, IReadOnlyList<KsefOutgoing> invoices, CancellationToken cancellationToken);

    /// <summary>
    /// Faktury zakupu dla podanego NIP nabywcy w podanym przedziale.
    /// </summary>
    Task<IReadOnlyList<KsefIncoming>> QueryPurchasesAsync(string buyerNip, DateTimeOffset from, DateTimeOffset to, CancellationToken cancellationToken);

    /// <summary>
    /// Faktury sprzedaży dla podanego NIP sprzedawcy w podanym przedziale.
    /// </summary>
    Task<IReadOnlyList<KsefIncomingSale>> QuerySalesAsync(string sellerNip, DateTimeOffset from, DateTimeOffset to, CancellationToken cancellationToken);

    /// <summary>
    /// Fetches one document by KSeF number for the given NIP; the result may be null.
    /// </summary>
    Task<string?> DownloadAsync(string nip, string ksefNumber, CancellationToken cancellationToken);

    /// <summary>
    /// Stan usługi KSeF.
    /// </summary>
    Task<KsefLighthouse> StatusAsync(CancellationToken cancellationToken);
}
