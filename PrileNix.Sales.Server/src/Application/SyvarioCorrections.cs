/*
 * Adapts the public correction contract to the server's correction service, and forwards each call
 * without adding any logic of its own.
 */
using System.Security.Claims;
using PrileNix.Sales.Contracts;

namespace PrileNix.Sales.Server.Application;

// Implementacja publicznego kontraktu ISalesSyvarioCorrections — korekta dokumentu
// sprzedaży do zera (syvario), przekazywana do SalesCorrectionService.
internal sealed class SyvarioCorrections : ISalesSyvarioCorrections
{
    private readonly SalesCorrectionService _corrections;

    public SyvarioCorrections(SalesCorrectionService corrections) => _corrections = corrections;

    /// <summary>
    /// The request and cancellation token reach CorrectToSyvarioAsync unchanged, so any validation,
    /// exception or cancellation comes from that service.
    /// </summary>
    public Task<IssuedSalesDocument> CorrectToZeroAsync(
        SyvarioCorrectionRequest request,
        CancellationToken cancellationToken = default)
        => _corrections.CorrectToSyvarioAsync(request, cancellationToken);
}
