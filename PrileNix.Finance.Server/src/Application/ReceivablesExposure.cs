namespace PrileNix.Finance.Server.Application;

/// <summary>
/// Tells the sales side how much a customer still has open in receivables.
/// </summary>
public sealed class ReceivablesExposure(SettlementService settlements) : PrileNix.Sales.Contracts.ICustomerExposure
{
    /// <summary>
    /// This passes SettlementService's open total straight through, with no filtering added here.
    /// </summary>
    public Task<decimal> GetOpenAmountAsync(Guid customerId, CancellationToken cancellationToken = default)
        => settlements.OpenReceivablesAsync(customerId, cancellationToken);
}
