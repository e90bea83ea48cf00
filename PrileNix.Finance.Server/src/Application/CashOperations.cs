using PrileNix.Finance.Contracts;

namespace PrileNix.Finance.Server.Application;

/// <summary>The register's pay-ins and pay-outs for other modules, carried out by
/// <see cref="CashService"/>.</summary>
internal sealed class CashOperations(CashService cash) : ICashOperations
{
    /// <summary>
    /// Both only forward to MoveAsync and differ solely in the direction handed over.
    /// </summary>
    public Task<CashMoveResult> PayOutAsync(CashMoveRequest request, CancellationToken cancellationToken = default)
        => cash.MoveAsync(request, CashDirection.Expense, cancellationToken);

    public Task<CashMoveResult> PayInAsync(CashMoveRequest request, CancellationToken cancellationToken = default)
        => cash.MoveAsync(request, CashDirection.Income, cancellationToken);
}
