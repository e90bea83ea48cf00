/*
 * Drives stocktakings end to end over the inventory HTTP API, using the helpers imported from
 * InventoryHost. Each test makes its own warehouse and products, books stock with receipts and
 * opens a sheet. It then counts, and either approves or cancels the sheet, and reads back the
 * sheet, the stock and the documents approval produces. The first test follows the path to
 * approval and its two internal documents. The second checks the refusals along the way: a second
 * open sheet, an unknown code, a missing approval right and counting on a cancelled sheet.
 */
using System.Net;
using System.Net.Http.Json;
using PrileNix.Catalog.Contracts;
using PrileNix.Contracts.Api;
using PrileNix.Inventory.Contracts;
using static PrileNix.Inventory.Tests.InventoryHost;

namespace PrileNix.Inventory.Tests;

/// <summary>Stocktakings from opening through counting and a CSV import to approval, and the rules they rest on.</summary>
[Collection(InventoryCollection.Name)]
public sealed class StocktakingTests(InventoryHost host)
{
    [Fact]
    public async Task A_counted_stocktaking_is_approved_into_a_surplus_and_a_shortage_document_that_set_the_stock()
    {
        var admin = await host.AdminAsync();
        var hall = await host.WarehouseAsync("HALL");
        // The washer gets an own barcode with 6 as its last argument, so one count by that barcode
        // stands for 6 pieces.
        var (bolt, nut, washer) = (await host.ProductAsync("BOLT"), await host.ProductAsync("NUT"),
            await host.ProductAsync("WASHER", barcodes: new BarcodeDto("WASHER-BOX", BarcodeKind.Own, 6)));
        // Only bolts and nuts are received, at 2 and 1 per piece, so the sheet opens with book
        // quantities 10 and 5 and without the washer.
        await MoveAsync(admin, StockMovementType.Receipt, null, hall, bolt, 10, price: 2m);
        await MoveAsync(admin, StockMovementType.Receipt, null, hall, nut, 5, price: 1m);

        var id = await PostAsync(admin, "/api/inventory/stocktakings", new OpenStocktakingRequest { WarehouseId = hall, Kind = StocktakingKind.Full });
        var sheet = await GetAsync<StocktakingDto>(admin, $"/api/inventory/stocktakings/{id}");
        // The number's prefix before the first slash is INW, the same code the shortage document
        // later carries as its reason.
        Assert.Equal(("INW", StocktakingStatus.Open), (sheet.Number.Split('/')[0], sheet.Status));
        Assert.Equal([("BOLT", 10m), ("NUT", 5m)], sheet.Lines.Select(l => (l.ProductCode!, l.BookQuantity)));

        // Bolts are counted by code; washers, not on the sheet, by a box barcode of 6; nuts come from the collector's file with one bad line.
        await OkAsync(admin.PostAsJsonAsync($"/api/inventory/stocktakings/{id}/count", new CountRequest { Code = "bolt", Quantity = 7, Mode = CountMode.Set }, ApiJson.Options));
        // Add with no Quantity counts the box barcode once, adding 6 and putting the washer on the
        // sheet as a new line with book quantity 0.
        await OkAsync(admin.PostAsJsonAsync($"/api/inventory/stocktakings/{id}/count", new CountRequest { Code = "WASHER-BOX", Mode = CountMode.Add }, ApiJson.Options));
        var import = await (await OkAsync(admin.PostAsJsonAsync($"/api/inventory/stocktakings/{id}/import", new ImportCountsRequest("NUT;4\r\nNO-SUCH;2\r\n"), ApiJson.Options)))
            .Content.ReadFromJsonAsync<ImportCountsResultDto>(ApiJson.Options);
        // Both CSV lines are read but only NUT;4 counts; the unknown code is reported back and
        // does not fail the import.
        Assert.Equal((2, 1), (import!.Lines, import.Counted));
        Assert.Equal(["NO-SUCH"], import.Unknown);

        // While the sheet is open, the counted goods do not move.
        Assert.Equal((422, "stocktaking_in_progress"), await ProblemAsync(admin.PostAsJsonAsync("/api/inventory/movements", new CreateStockMovementRequest
        {
            Type = StockMovementType.Issue, SourceWarehouseId = hall, Lines = [new StockMovementLineRequest { ProductId = bolt, Quantity = 1 }],
        }, ApiJson.Options)));

        // Marking the sheet counted comes before approval in this flow.
        await OkAsync(admin.PostAsync($"/api/inventory/stocktakings/{id}/counted", null));
        await OkAsync(admin.PostAsJsonAsync($"/api/inventory/stocktakings/{id}/approve", new ApproveStocktakingRequest(), ApiJson.Options));

        sheet = await GetAsync<StocktakingDto>(admin, $"/api/inventory/stocktakings/{id}");
        Assert.Equal(StocktakingStatus.Approved, sheet.Status);
        // Difference is counted minus book, and value is difference times receipt price: BOLT 7 −
        // 10 = −3, × 2 = −6; NUT 4 − 5 = −1, × 1 = −1; WASHER 6 − 0 = 6 with no value, as it was
        // never received at a price.
        Assert.Equal([("BOLT", -3m, -6m), ("NUT", -1m, -1m), ("WASHER", 6m, null)], sheet.Lines.Select(l => (l.ProductCode!, l.Difference!.Value, l.Value)));
        Assert.Equal((7m, 4m, 6m), ((await StockAsync(admin, hall, bolt)).OnHand, (await StockAsync(admin, hall, nut)).OnHand, (await StockAsync(admin, hall, washer)).OnHand));
        // Shortages go into one InternalIssue and surpluses into one receipt, both reached through
        // ids stored on the sheet; Order() sorts the lines so the assert does not rest on their
        // stored order.
        var shortage = await GetAsync<StockMovementDto>(admin, $"/api/inventory/internal/{sheet.IssueId}");
        Assert.Equal((StockMovementType.InternalIssue, "INW"), (shortage.Type, shortage.Internal!.ReasonCode));
        Assert.Equal([("BOLT", 3m), ("NUT", 1m)], shortage.Lines.Select(l => (l.ProductCode, l.Quantity)).Order());
        Assert.Equal([("WASHER", 6m)], (await GetAsync<StockMovementDto>(admin, $"/api/inventory/internal/{sheet.ReceiptId}")).Lines.Select(l => (l.ProductCode, l.Quantity)));
        Assert.Contains(await GetAsync<List<StocktakingSummaryDto>>(admin, $"/api/inventory/stocktakings?warehouseId={hall}"), s => s.Id == id && s.Status == StocktakingStatus.Approved);
    }

    [Fact]
    public async Task A_stocktaking_is_one_per_warehouse_takes_no_counts_once_closed_and_approves_only_with_its_right()
    {
        var admin = await host.AdminAsync();
        var attic = await host.WarehouseAsync("ATTIC");
        var box = await host.ProductAsync("BOX");
        await MoveAsync(admin, StockMovementType.Receipt, null, attic, box, 2);
        var id = await PostAsync(admin, "/api/inventory/stocktakings", new OpenStocktakingRequest { WarehouseId = attic, Kind = StocktakingKind.Full });

        // A second sheet for the same warehouse is refused while the first is open, and a Partial
        // sheet with nothing else set fails validation.
        Assert.Equal((422, "stocktaking_already_open"), await ProblemAsync(admin.PostAsJsonAsync("/api/inventory/stocktakings", new OpenStocktakingRequest { WarehouseId = attic, Kind = StocktakingKind.Full }, ApiJson.Options)));
        Assert.Equal((400, "validation"), await ProblemAsync(admin.PostAsJsonAsync("/api/inventory/stocktakings", new OpenStocktakingRequest { WarehouseId = attic, Kind = StocktakingKind.Partial }, ApiJson.Options)));
        Assert.Equal((422, "stocktaking_code_unknown"), await ProblemAsync(admin.PostAsJsonAsync($"/api/inventory/stocktakings/{id}/count", new CountRequest { Code = "NOPE" }, ApiJson.Options)));

        // Managing stocktakings is enough to count but not to approve, so approval needs a right
        // this user lacks.
        var counter = await host.UserAsync("counter", InventoryPermissions.ViewStock, StocktakingPermissions.Manage);
        await OkAsync(counter.PostAsJsonAsync($"/api/inventory/stocktakings/{id}/count", new CountRequest { Code = "BOX" }, ApiJson.Options));
        Assert.Equal(HttpStatusCode.Forbidden, (await counter.PostAsJsonAsync($"/api/inventory/stocktakings/{id}/approve", new ApproveStocktakingRequest(), ApiJson.Options)).StatusCode);

        // After cancelling, counts are refused and the stock stays at the 2 received, so a
        // cancelled sheet books nothing.
        await OkAsync(admin.PostAsync($"/api/inventory/stocktakings/{id}/cancel", null));
        Assert.Equal((422, "stocktaking_not_open"), await ProblemAsync(admin.PostAsJsonAsync($"/api/inventory/stocktakings/{id}/count", new CountRequest { Code = "BOX" }, ApiJson.Options)));
        Assert.Equal(2m, (await StockAsync(admin, attic, box)).OnHand);
    }
}
