/*
 * Checks warehouse upkeep over the inventory HTTP API. It covers creation with a normalised code
 * and a composed address, listing, the owners flag, editing and the options list. It then checks
 * the rules that refuse a duplicate or empty code, a code change once a document has used it, and
 * edits by a user holding only the stock view right.
 */
using System.Net;
using System.Net.Http.Json;
using PrileNix.Contracts.Api;
using PrileNix.Contracts.Forms;
using PrileNix.Inventory.Contracts;
using static PrileNix.Inventory.Tests.InventoryHost;

namespace PrileNix.Inventory.Tests;

/// <summary>The warehouses of the Inventory plugin through the host's HTTP API, on a real PostgreSQL.</summary>
[Collection(InventoryCollection.Name)]
public sealed class WarehouseTests(InventoryHost host)
{
    [Fact]
    public async Task A_warehouse_is_created_listed_offered_and_changed()
    {
        var admin = await host.AdminAsync();
        // The code is trimmed and upper-cased on save, so " north " is stored as NORTH.
        var id = await PostAsync(admin, "/api/inventory/warehouses", new SaveWarehouseRequest
        {
            Code = " north ", Name = "North", Street = "Main 1", PostalCode = "00-001", City = "Town",
        });

        var listed = Assert.Single(await GetAsync<List<WarehouseDto>>(admin, "/api/inventory/warehouses"), w => w.Id == id);
        // The address is joined from street, postal code and city as "Main 1, 00-001 Town"; an
        // active, unblocked warehouse can be used.
        Assert.Equal(("NORTH", "Main 1, 00-001 Town", true, false), (listed.Code, listed.Address, listed.CanUse, listed.Blocked));
        // Without a plugin that owns warehouses (Sales) no owners apply.
        Assert.False((await GetAsync<WarehouseOwnersDto>(admin, "/api/inventory/warehouses/owners")).Used);

        // The code may still change here because no document has been numbered with it yet;
        // deactivating makes CanUse false.
        await OkAsync(admin.PutAsJsonAsync($"/api/inventory/warehouses/{id}", new SaveWarehouseRequest { Code = "NORTH2", Name = "North hall", IsActive = false, City = "Town" }, ApiJson.Options));
        listed = Assert.Single(await GetAsync<List<WarehouseDto>>(admin, "/api/inventory/warehouses"), w => w.Id == id);
        Assert.Equal(("NORTH2", "North hall", false, false), (listed.Code, listed.Name, listed.IsActive, listed.CanUse));
        // The options list still offers the deactivated warehouse.
        Assert.Contains(await GetAsync<List<FormOptionDto>>(admin, "/api/inventory/warehouses/options"), o => o.Value == id.ToString());
    }

    [Fact]
    public async Task A_warehouse_code_is_unique_and_fixed_once_it_numbered_a_document_and_only_managers_change_warehouses()
    {
        var admin = await host.AdminAsync();
        var id = await host.WarehouseAsync("EAST");
        // Uniqueness ignores case: "east" collides with EAST.
        Assert.Equal((422, "warehouse_code_taken"), await ProblemAsync(admin.PostAsJsonAsync("/api/inventory/warehouses", new SaveWarehouseRequest { Code = "east", Name = "Again", City = "Town" }, ApiJson.Options)));
        Assert.Equal((400, "validation"), await ProblemAsync(admin.PostAsJsonAsync("/api/inventory/warehouses", new SaveWarehouseRequest { Code = "", Name = "No code" }, ApiJson.Options)));

        await MoveAsync(admin, StockMovementType.Receipt, null, id, await host.ProductAsync("EAST-1"), 1);
        // One receipt into the warehouse is enough to freeze its code.
        Assert.Equal((422, "warehouse_code_used"), await ProblemAsync(admin.PutAsJsonAsync($"/api/inventory/warehouses/{id}", new SaveWarehouseRequest { Code = "WEST", Name = "East", City = "Town" }, ApiJson.Options)));

        var clerk = await host.UserAsync("clerk", InventoryPermissions.ViewStock);
        Assert.Equal(HttpStatusCode.OK, (await clerk.GetAsync("/api/inventory/warehouses")).StatusCode);
        // Listing needs only the view right, while creating needs a manager's right the clerk
        // lacks.
        Assert.Equal(HttpStatusCode.Forbidden, (await clerk.PostAsJsonAsync("/api/inventory/warehouses", new SaveWarehouseRequest { Code = "SOUTH", Name = "South", City = "Town" }, ApiJson.Options)).StatusCode);
    }
}
