namespace PrileNix.Inventory.Contracts;

using System;
using System.Threading;
using System.Threading.Tasks;

/// <summary>Warehouse administration boundary that keeps cross-module ownership consistent.</summary>
public interface IWarehouseSetup
{
    /// <summary>Rejestruje magazyn i flage domyslna w jednej operacji.</summary>
    Task<Guid> CreateWarehouseAsync(SaveWarehouseRequest request, CancellationToken cancellationToken);
}
