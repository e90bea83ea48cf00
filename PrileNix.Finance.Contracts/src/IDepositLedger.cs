namespace PrileNix.Finance.Contracts;

/// <summary>
/// Customer deposits, identified by payableId. RemainingAsync gives the part not yet used against
/// orders. RefundAsync returns that part in cash at a point of sale.
/// </summary>
public interface IDepositLedger
{
    /// <summary>
    /// Takes a deposit.
    /// The deposit is then available against any later order (<see cref="RemainingAsync"/> above zero).
    /// </summary>
    Task<DepositPosting> TakeAsync(DepositRequest request, CancellationToken cancellationToken = default);

    /// <summary>
    /// Refunds the unspent part of a deposit in cash at the given point of sale.
    /// </summary>
    Task<CashPosting> RefundAsync(Guid payableId, Guid pointOfSaleId, decimal amount, string description, CancellationToken cancellationToken = default);

    /// <summary>What is left of a deposit that has not been used against an order.</summary>
    Task<decimal> RemainingAsync(Guid payableId, CancellationToken cancellationToken = default);
}
