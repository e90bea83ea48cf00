using Microsoft.EntityFrameworkCore;
using PrileNix.Inventory.Contracts;
using PrileNix.Sales.Server.Infrastructure;

namespace PrileNix.Sales.Server.Application;

/// <summary>
/// Sales только читает существующую настройку склада от Inventory, чтобы автоматически
/// создаваемый счёт мог предложить ту же точку продаж, что вручную созданный документ.
/// </summary>
public interface IAutomaticPointOfSale
{
    /// <summary>
    /// Both the warehouse and the result may be null, so callers must handle a missing point of
    /// sale.
    /// </summary>
    Task<Guid?> GetAsync(Guid? warehouseId, CancellationToken cancellationToken);
}
