/*
 * Adapts the cash service to contracts other modules call. DepositLedger runs each deposit take
 * and refund through the unit of work's ExecuteAsync, and reads what is still open on a
 * settlement. CostPayments pays a purchase cost from a register under the current user's access
 * and returns only the operation id and number.
 */
using Microsoft.EntityFrameworkCore;
using PrileNix.Contracts.Server;
using PrileNix.Domain;
using PrileNix.Finance.Contracts;
using PrileNix.Finance.Server.Domain;
using PrileNix.Finance.Server.Infrastructure;

namespace PrileNix.Finance.Server.Application;

/// <summary>Finance's side of the deposit contract, <see cref="IDepositLedger"/>.</summary>
internal sealed class DepositLedger(FinanceDbContext db, CashService cash, IUnitOfWork unitOfWork) : IDepositLedger
{
    public Task<DepositPosting> TakeAsync(DepositRequest request, CancellationToken cancellationToken = default)
        => unitOfWork.ExecuteAsync(ct => cash.TakeDepositAsync(request, ct), cancellationToken);

    public Task<CashPosting> RefundAsync(Guid payableId, Guid pointOfSaleId, decimal amount, string description, CancellationToken cancellationToken = default)
        => unitOfWork.ExecuteAsync(ct => cash.RefundDepositAsync(payableId, pointOfSaleId, amount, description, ct), cancellationToken);

    /// <summary>
    /// Reads Amount minus SettledAmount without tracking; an unknown id yields 0, the decimal
    /// default, the same as a fully settled settlement.
    /// </summary>
    public async Task<decimal> RemainingAsync(Guid payableId, CancellationToken cancellationToken = default)
        => await db.Settlements.AsNoTracking().Where(s => s.Id == payableId).Select(s => s.Amount - s.SettledAmount).SingleOrDefaultAsync(cancellationToken);
}

/// <summary>
/// Pays a purchase cost from a cash register, under the access of the current user.
/// </summary>
internal sealed class CostPayments(CashService cash, ICurrentUser user) : ICostPayments
{
    public async Task<(Guid SettlementId, string Number)> PayAsync(Guid costDocumentId, Guid registerId, bool allRegisters, CancellationToken cancellationToken = default)
    {
        // The caller's allRegisters flag goes into CashAccess with the current user's id.
        var result = await cash.PayCostAsync(costDocumentId, registerId, new CashAccess(user.UserId, allRegisters), cancellationToken);
        return (result.OperationId, result.Number);
    }
}
