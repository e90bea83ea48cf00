/*
 * Drives the plugin's movements, stock, list, settings, reservation and catalog endpoints through
 * HTTP clients from the shared InventoryHost. Each test works on its own warehouses and products,
 * because one host serves the whole collection. Movements are created with MoveAsync, and refusals
 * are read as status and problem code with ProblemAsync. Stock is read back as on hand, reserved
 * and available. One test changes a plugin setting and puts it back in a finally block, so later
 * tests see the default. Another reserves stock through the service from the host's container and
 * releases it by running the expiry job.
 */
using System.Net.Http.Json;
using Microsoft.Extensions.DependencyInjection;
using PrileNix.Catalog.Contracts;
using PrileNix.Contracts.Api;
using PrileNix.Contracts.Documents;
using PrileNix.Contracts.Jobs;
using PrileNix.Contracts.Lists;
using PrileNix.Contracts.Settings;
using PrileNix.Inventory.Contracts;
using static PrileNix.Inventory.Tests.InventoryHost;

namespace PrileNix.Inventory.Tests;

/// <summary>Receipts, issues and transfers, the stock levels and reservations they move, and the rules they rest on.</summary>
[Collection(InventoryCollection.Name)]
public sealed class MovementTests(InventoryHost host)
{
    [Fact]
    public async Task Goods_received_issued_and_transferred_show_in_the_stock_of_each_warehouse()
    {
        var admin = await host.AdminAsync();
        var (main, shop) = (await host.WarehouseAsync("MAIN"), await host.WarehouseAsync("SHOP"));
        var chair = await host.ProductAsync("CHAIR");

        // The arithmetic: MAIN gets 10, issues 3 and sends 2 to SHOP, so MAIN holds 5 and SHOP
        // holds 2, with nothing reserved.
        var receipt = await MoveAsync(admin, StockMovementType.Receipt, null, main, chair, 10, price: 40m);
        var issue = await MoveAsync(admin, StockMovementType.Issue, main, null, chair, 3);
        var transfer = await MoveAsync(admin, StockMovementType.Transfer, main, shop, chair, 2);

        Assert.Equal((5m, 0m, 5m), await StockAsync(admin, main, chair));
        Assert.Equal((2m, 0m, 2m), await StockAsync(admin, shop, chair));
        var movements = await GetAsync<List<StockMovementDto>>(admin, $"/api/inventory/movements?warehouseId={main}");
        // Movements of a warehouse come newest first. The transfer counts for MAIN as its source.
        Assert.Equal([transfer, issue, receipt], movements.Select(m => m.Id));
        Assert.All(movements, m => Assert.Equal(StockMovementStatus.Posted, m.Status));
        // Each type has its own number prefix, taken before the first '/'.
        Assert.Equal(["MM", "WZ", "PZ"], movements.Select(m => m.Number.Split('/')[0]));

        var read = await GetAsync<StockMovementDto>(admin, $"/api/inventory/movements/{receipt}");
        Assert.Equal(("MAIN", "CHAIR", 10m, 40m), (read.TargetWarehouseCode, read.Lines[0].ProductCode, read.Lines[0].Quantity, read.Lines[0].UnitPrice!.Value));

        // The stock list reads the product from the catalog.
        var list = await (await admin.PostAsJsonAsync("/api/lists/inventory.stock/query", new ListQueryRequest
        {
            Columns = ["Warehouse.Code", "Product.Code", "OnHand", "Available"], Filter = new ListFilter { Path = "Product.Code", Operator = "equal", Value = "CHAIR" },
        }, ApiJson.Options)).Content.ReadFromJsonAsync<ListQueryResponse>(ApiJson.Options);
        // The list gives one row per warehouse holding the product. Available comes back as a
        // value whose text form is parsed to a decimal.
        Assert.Equal([("MAIN", "CHAIR", 5m), ("SHOP", "CHAIR", 2m)], list!.Rows.Select(r => (r["Warehouse.Code"]!.ToString(), r["Product.Code"]!.ToString(), decimal.Parse(r["Available"]!.ToString()!))));
    }

    [Fact]
    public async Task A_draft_changes_no_stock_until_posted_and_a_posted_document_changes_only_with_the_posted_right()
    {
        var admin = await host.AdminAsync();
        var depot = await host.WarehouseAsync("DEPOT");
        var lamp = await host.ProductAsync("LAMP");

        // A draft receipt leaves the stock at all zeros.
        var draft = await MoveAsync(admin, StockMovementType.Receipt, null, depot, lamp, 4, post: false);
        Assert.Equal((0m, 0m, 0m), await StockAsync(admin, depot, lamp));
        // Editing the draft replaces its line, 4 becoming 6, so posting then adds 6.
        await OkAsync(admin.PutAsJsonAsync($"/api/inventory/movements/{draft}", new UpdateStockMovementRequest
        {
            TargetWarehouseId = depot, Lines = [new StockMovementLineRequest { ProductId = lamp, Quantity = 6 }],
        }, ApiJson.Options));
        await OkAsync(admin.PostAsync($"/api/inventory/movements/{draft}/post", null));
        Assert.Equal(6m, (await StockAsync(admin, depot, lamp)).OnHand);

        var editor = await host.UserAsync("editor", InventoryPermissions.ViewMovements, InventoryPermissions.EditMovements);
        // EditMovements alone is not enough for a posted document. Here that is a 422 problem, not
        // a 403.
        Assert.Equal((422, "movement_posted_forbidden"), await ProblemAsync(editor.DeleteAsync($"/api/inventory/movements/{draft}")));

        // With the right to change posted documents the stock follows the change, and the history tells it.
        await OkAsync(admin.DeleteAsync($"/api/inventory/movements/{draft}"));
        // Deleting the posted receipt takes its 6 back out, to 0. A GET then answers 404, but the
        // history stays readable.
        Assert.Equal(0m, (await StockAsync(admin, depot, lamp)).OnHand);
        Assert.Equal(404, (await ProblemAsync(admin.GetAsync($"/api/inventory/movements/{draft}"))).Status);
        Assert.Equal(["Changed", "Deleted"], (await GetAsync<List<DocumentHistoryEntryDto>>(admin, $"/api/inventory/movements/{draft}/history")).Select(h => h.Action));
    }

    [Fact]
    public async Task A_movement_is_refused_for_missing_stock_services_inactive_warehouses_and_one_warehouse_transfers()
    {
        var admin = await host.AdminAsync();
        var (yard, closed) = (await host.WarehouseAsync("YARD"), await host.WarehouseAsync("CLOSED"));
        // Saving with IsActive false switches the warehouse off. Movements into it are then
        // refused as an unknown warehouse.
        await OkAsync(admin.PutAsJsonAsync($"/api/inventory/warehouses/{closed}", new SaveWarehouseRequest { Code = "CLOSED", Name = "Closed", IsActive = false, UseCompanyAddress = true }, ApiJson.Options));
        var (brick, repair) = (await host.ProductAsync("BRICK"), await host.ProductAsync("REPAIR", ProductKind.Service));
        await MoveAsync(admin, StockMovementType.Receipt, null, yard, brick, 5);

        // Sends a movement and returns only the status and problem code, so each refusal below is
        // a single line.
        async Task<(int, string?)> Move(StockMovementType type, Guid? source, Guid? target, Guid product, decimal quantity) =>
            await ProblemAsync(admin.PostAsJsonAsync("/api/inventory/movements", new CreateStockMovementRequest
            {
                Type = type, SourceWarehouseId = source, TargetWarehouseId = target, Lines = [new StockMovementLineRequest { ProductId = product, Quantity = quantity }],
            }, ApiJson.Options));

        // Issuing 6 when only 5 are on hand is refused.
        Assert.Equal((422, "insufficient_stock"), await Move(StockMovementType.Issue, yard, null, brick, 6));
        Assert.Equal((422, "product_is_service"), await Move(StockMovementType.Receipt, null, yard, repair, 1));
        Assert.Equal((422, "warehouse_unknown"), await Move(StockMovementType.Receipt, null, closed, brick, 1));
        // A transfer from a warehouse to itself and a zero quantity both fail request validation
        // with 400, not 422.
        Assert.Equal((400, "validation"), await Move(StockMovementType.Transfer, yard, yard, brick, 1));
        Assert.Equal((400, "validation"), await Move(StockMovementType.Issue, yard, null, brick, 0));
        // None of the refused movements changed the stock.
        Assert.Equal(5m, (await StockAsync(admin, yard, brick)).OnHand);

        // The setting inventory/issue.below_zero lets an issue take the stock below zero.
        var settings = await GetAsync<PluginSettingsDto>(admin, "/api/plugin-settings/inventory");
        // The save carries the Version just read. The reset below re-reads the settings, because
        // this save produces a new Version.
        await OkAsync(admin.PutAsJsonAsync("/api/plugin-settings/inventory", new SavePluginSettingsRequest { Values = new() { ["issue.below_zero"] = "true" }, Version = settings.Version }, ApiJson.Options));
        // The finally block always restores the setting, because the host is shared with the other
        // tests of the collection.
        try
        {
            await MoveAsync(admin, StockMovementType.Issue, yard, null, brick, 6);
            // With the setting on, issuing 6 out of 5 leaves −1 on hand.
            Assert.Equal(-1m, (await StockAsync(admin, yard, brick)).OnHand);
        }
        finally
        {
            settings = await GetAsync<PluginSettingsDto>(admin, "/api/plugin-settings/inventory");
            await OkAsync(admin.PutAsJsonAsync("/api/plugin-settings/inventory", new SavePluginSettingsRequest { Values = new() { ["issue.below_zero"] = "false" }, Version = settings.Version }, ApiJson.Options));
        }
    }

    [Fact]
    public async Task A_reservation_holds_stock_until_the_expiry_job_releases_it()
    {
        var admin = await host.AdminAsync();
        var store = await host.WarehouseAsync("STORE");
        var desk = await host.ProductAsync("DESK");
        await MoveAsync(admin, StockMovementType.Receipt, null, store, desk, 10);

        // Sales reserves through the service; nothing else of the plugin's HTTP API does.
        var order = new StockReference("sales.order", Guid.NewGuid(), "ZS/1");
        // The reservation goes through the service in its own DI scope. Its expiry is already a
        // minute past, so the job below releases it.
        await using (var scope = host.Host.Services.CreateAsyncScope())
            await scope.ServiceProvider.GetRequiredService<IStockReservationService>()
                .ReserveAvailableAsync(order, store, [new StockQuantity(desk, 4)], DateTimeOffset.UtcNow.AddMinutes(-1));

        // 10 on hand less 4 reserved leaves 6 available.
        Assert.Equal((10m, 4m, 6m), await StockAsync(admin, store, desk));
        var reservation = Assert.Single(await GetAsync<List<ReservationDto>>(admin, "/api/inventory/reservations"), r => r.ReferenceId == order.Id);
        Assert.Equal(("DESK", 4m, "ZS/1"), (reservation.ProductCode, reservation.Quantity, reservation.ReferenceNumber));
        // 7 is within on-hand but above the 6 available, so the issue is refused.
        Assert.Equal((422, "insufficient_stock"), await ProblemAsync(admin.PostAsJsonAsync("/api/inventory/movements", new CreateStockMovementRequest
        {
            Type = StockMovementType.Issue, SourceWarehouseId = store, Lines = [new StockMovementLineRequest { ProductId = desk, Quantity = 7 }],
        }, ApiJson.Options)));

        // RunJobAsync waits until the run ends, so the checks below see the job's result.
        Assert.Equal(JobRunStatus.Succeeded, (await RunJobAsync(admin, "inventory.expire-reservations")).Status);
        Assert.DoesNotContain(await GetAsync<List<ReservationDto>>(admin, "/api/inventory/reservations"), r => r.ReferenceId == order.Id);
        // After the release everything is available again: 10, 0 and 10.
        Assert.Equal((10m, 0m, 10m), await StockAsync(admin, store, desk));
    }

    [Fact]
    public async Task Goods_with_stock_or_in_a_draft_do_not_become_a_service()
    {
        var admin = await host.AdminAsync();
        var shed = await host.WarehouseAsync("SHED");
        var (stocked, drafted, free) = (await host.ProductAsync("STOCKED"), await host.ProductAsync("DRAFTED"), await host.ProductAsync("FREE"));
        await MoveAsync(admin, StockMovementType.Receipt, null, shed, stocked, 1);
        // DRAFTED has only a draft receipt, so it has no stock but does appear in a draft.
        await MoveAsync(admin, StockMovementType.Receipt, null, shed, drafted, 1, post: false);

        // Resends the product's own code, name and categories with the kind changed to Service.
        // Only the kind differs.
        async Task<(int, string?)> ToService(Guid id)
        {
            var product = await GetAsync<ProductDetailDto>(admin, $"/api/catalog/products/{id}");
            return await ProblemAsync(admin.PutAsJsonAsync($"/api/catalog/products/{id}", new SaveProductRequest
            {
                Code = product.Product.Code, Name = product.Product.Name, Kind = ProductKind.Service, CategoryIds = [.. product.CategoryIds],
            }, ApiJson.Options));
        }

        // The catalog refuses the change for a product with stock or in a draft movement. The
        // product with neither gets 204 and becomes a service.
        Assert.Equal((422, "product_has_stock"), await ToService(stocked));
        Assert.Equal((422, "product_in_draft_movement"), await ToService(drafted));
        Assert.Equal(204, (await ToService(free)).Item1);
        Assert.True((await GetAsync<ProductDetailDto>(admin, $"/api/catalog/products/{free}")).Product.IsService);
    }
}
