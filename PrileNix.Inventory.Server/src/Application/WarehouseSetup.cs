/*
 * Creates warehouses and changes their codes. Codes are trimmed and upper-cased before they are
 * compared, so uniqueness checks ignore case and surrounding spaces. Changing a code only alters
 * the tracked entity and leaves saving to the caller. Creating a warehouse adds it and saves at
 * once, then returns its id.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using PrileNix.Contracts.Server;
using PrileNix.Domain;
using PrileNix.Inventory.Contracts;
using PrileNix.Inventory.Server.Domain;
using PrileNix.Inventory.Server.Infrastructure;

namespace PrileNix.Inventory.Server.Application;

/// <summary>
/// Creating and recoding a warehouse, published for the plugins.
/// </summary>
public sealed class WarehouseSetup(InventoryDbContext db, INumberSequence numbers) : IWarehouseSetup
{
    public async Task ChangeCodeAsync(Warehouse warehouse, string newCode, CancellationToken cancellationToken)
    {
        // For example, " north " becomes "NORTH". Empty input, or a code equal to the current one,
        // returns without any change or error.
        var code = (newCode ?? "").Trim().ToUpperInvariant();
        if (code.Length == 0 || code == warehouse.Code) return;

        // The current code is checked, not the new one: once the number sequence uses a code, the
        // warehouse can no longer be recoded.
        if (await numbers.IsCodeUsedAsync(warehouse.Code, cancellationToken))
            throw new DomainException("warehouse_code_used", warehouse.Code);

        if (await db.Warehouses.AnyAsync(w => w.Code == code, cancellationToken))
            throw new DomainException("warehouse_code_taken", code);

        warehouse.ChangeCode(code);
    }

    public async Task<Guid> CreateWarehouseAsync(SaveWarehouseRequest request, CancellationToken cancellationToken)
    {
        // The code is normalized the same way as in ChangeCodeAsync, so both paths compare codes
        // alike.
        var code = Guard.NotEmpty(request.Code, "Code").Trim().ToUpperInvariant();
        if (await db.Warehouses.AnyAsync(w => w.Code == code, cancellationToken))
            throw new DomainException("warehouse_code_taken", code);

        var warehouse = new Warehouse(code, request.Name);
        warehouse.Update(request.Name, request.IsActive);
        warehouse.SetAddress(request.UseCompanyAddress, request.Street, request.PostalCode, request.City,
            request.Country);
        db.Warehouses.Add(warehouse);
        await db.SaveChangesAsync(cancellationToken);
        return warehouse.Id;
    }
}
