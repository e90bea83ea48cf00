/*
 * Exercises the internal-document endpoints for internal receipt, internal issue and write-off:
 * their numbering, pricing, reasons, rights, photos, drafts and deletion. All tests share one
 * InventoryHost through the collection, so each test makes its own warehouse and product codes to
 * keep stock apart. The helpers come from InventoryHost, and Document builds the request body.
 * Stock is always read back through the stock endpoint, so every assertion checks what a movement
 * actually changed.
 */
using System.Net;
using System.Net.Http.Json;
using PrileNix.Catalog.Contracts;
using PrileNix.Contracts.Api;
using PrileNix.Inventory.Contracts;
using static PrileNix.Inventory.Tests.InventoryHost;

namespace PrileNix.Inventory.Tests;

/// <summary>The internal documents PW, RW and write-off (LT), their reasons and the rules they rest on.</summary>
[Collection(InventoryCollection.Name)]
public sealed class InternalDocumentTests(InventoryHost host)
{
    [Fact]
    public async Task An_internal_receipt_and_issue_move_stock_priced_at_the_last_purchase_and_add_up_in_the_summary()
    {
        var admin = await host.AdminAsync();
        var plant = await host.WarehouseAsync("PLANT");
        var (glue, tape) = (await host.ProductAsync("GLUE"), await host.ProductAsync("TAPE"));
        // This receipt sets tape's last purchase price to 3. The issue below gives no price and
        // takes this one.
        await MoveAsync(admin, StockMovementType.Receipt, null, plant, tape, 10, price: 3m);

        // The internal receipt gives its own price of 2 per unit for 5 units of glue.
        var pw = await PostAsync(admin, "/api/inventory/internal", Document(StockMovementType.InternalReceipt, plant, "PROD", (glue, 5, 2m)));
        // No price is given, so 4 tapes at the last purchase price of 3 are valued at 12.
        var rw = await PostAsync(admin, "/api/inventory/internal", Document(StockMovementType.InternalIssue, plant, "ZUZ", (tape, 4, null)));

        // Glue goes from 0 to 5, and tape goes from 10 less 4 to 6.
        Assert.Equal((5m, 6m), ((await StockAsync(admin, plant, glue)).OnHand, (await StockAsync(admin, plant, tape)).OnHand));
        var issue = await GetAsync<StockMovementDto>(admin, $"/api/inventory/internal/{rw}");
        // The document number's prefix is the part before the first '/'.
        Assert.Equal(("RW", 3m, 12m, "ZUZ"), (issue.Number.Split('/')[0], issue.Lines[0].UnitPrice!.Value, issue.Internal!.Value, issue.Internal.ReasonCode));
        Assert.Equal("PW", (await GetAsync<StockMovementDto>(admin, $"/api/inventory/internal/{pw}")).Number.Split('/')[0]);
        // The filter on type and warehouse returns the internal receipt only, not the issue.
        Assert.Equal([pw], (await GetAsync<List<StockMovementDto>>(admin, $"/api/inventory/internal?type=InternalReceipt&warehouseId={plant}")).Select(m => m.Id));
        // Last prices are keyed by product id. For tape it is the 3 of the receipt.
        Assert.Equal(3m, (await GetAsync<Dictionary<Guid, decimal>>(admin, $"/api/inventory/internal/last-prices?ids={tape},{glue}"))[tape]);

        var today = DateOnly.FromDateTime(DateTime.Today);
        // The window runs from yesterday to tomorrow, so today's documents fall inside it whatever
        // the time of day.
        var summary = await GetAsync<List<InternalSummaryRowDto>>(admin, $"/api/inventory/internal/summary?from={today.AddDays(-1):yyyy-MM-dd}&to={today.AddDays(1):yyyy-MM-dd}&warehouseId={plant}");
        // The expected rows hold one line for the issue: reason ZUZ, 1 document, quantity 4, value
        // 12.
        Assert.Equal([(StockMovementType.InternalIssue, "ZUZ", 1, 4m, 12m)], summary.Select(r => (r.Type, r.ReasonCode, r.Documents, r.Quantity, r.Value)));
    }

    [Fact]
    public async Task A_write_off_needs_a_reason_and_the_write_off_right_and_carries_photos()
    {
        var admin = await host.AdminAsync();
        var cellar = await host.WarehouseAsync("CELLAR");
        var wine = await host.ProductAsync("WINE");
        await MoveAsync(admin, StockMovementType.Receipt, null, cellar, wine, 12, price: 20m);

        // A write-off with no reason fails request validation with 400, before any reason lookup.
        Assert.Equal((400, "validation"), await ProblemAsync(admin.PostAsJsonAsync("/api/inventory/internal", Document(StockMovementType.WriteOff, cellar, null, (wine, 1, null)), ApiJson.Options)));
        // ZUZ serves internal issues, so it is unknown for a write-off. Reasons are checked per
        // document type.
        Assert.Equal((422, "movement_reason_unknown"), await ProblemAsync(admin.PostAsJsonAsync("/api/inventory/internal", Document(StockMovementType.WriteOff, cellar, "ZUZ", (wine, 1, null)), ApiJson.Options)));
        // The keeper can manage internal documents but lacks the write-off right, so the server
        // answers 403. The stock check below confirms nothing moved.
        var keeper = await host.UserAsync("keeper", InventoryPermissions.ViewMovements, InventoryPermissions.ManageInternal);
        Assert.Equal(HttpStatusCode.Forbidden, (await keeper.PostAsJsonAsync("/api/inventory/internal", Document(StockMovementType.WriteOff, cellar, "ZNISZ", (wine, 1, null)), ApiJson.Options)).StatusCode);
        Assert.Equal(12m, (await StockAsync(admin, cellar, wine)).OnHand);

        // Writing off 2 of 12 leaves 10. With no price given, the value is 2 × 20 = 40 at the last
        // purchase price.
        var lt = await PostAsync(admin, "/api/inventory/internal", Document(StockMovementType.WriteOff, cellar, "ZNISZ", (wine, 2, null)));
        Assert.Equal(10m, (await StockAsync(admin, cellar, wine)).OnHand);
        // The photo goes up as a data URL, the way the client sends it, and the answer carries the
        // stored photo's id.
        var photo = await (await OkAsync(admin.PostAsJsonAsync($"/api/inventory/internal/{lt}/photos", new UploadImageRequest(Png), ApiJson.Options))).Content.ReadFromJsonAsync<MovementPhotoDto>(ApiJson.Options);
        var read = await GetAsync<StockMovementDto>(admin, $"/api/inventory/internal/{lt}");
        Assert.Equal(("LT", "ZNISZ", 40m), (read.Number.Split('/')[0], read.Internal!.ReasonCode, read.Internal.Value));
        Assert.Equal([photo!.Id], read.Internal.Photos.Select(p => p.Id));

        // Photos belong to write-offs only.
        var rw = await PostAsync(admin, "/api/inventory/internal", Document(StockMovementType.InternalIssue, cellar, null, (wine, 1, null)));
        // The photo is refused for an internal issue, while the write-off above accepted one.
        Assert.Equal((422, "movement_photo_not_allowed"), await ProblemAsync(admin.PostAsJsonAsync($"/api/inventory/internal/{rw}/photos", new UploadImageRequest(Png), ApiJson.Options)));
    }

    [Fact]
    public async Task A_write_off_is_deleted_only_as_an_internal_document_and_not_as_a_plain_movement()
    {
        var admin = await host.AdminAsync();
        var kiln = await host.WarehouseAsync("KILN");
        var rope = await host.ProductAsync("ROPE");
        await MoveAsync(admin, StockMovementType.Receipt, null, kiln, rope, 5);
        var lt = await PostAsync(admin, "/api/inventory/internal", Document(StockMovementType.WriteOff, kiln, "ZNISZ", (rope, 2, null)));

        // The plain movements endpoint does not see a write-off and answers 404. The stock stays
        // at 5 − 2 = 3.
        Assert.Equal(404, (await ProblemAsync(admin.DeleteAsync($"/api/inventory/movements/{lt}"))).Status);
        Assert.Equal(3m, (await StockAsync(admin, kiln, rope)).OnHand);
        // Deleting through the internal endpoint reverses the write-off, so stock returns to 5.
        await OkAsync(admin.DeleteAsync($"/api/inventory/internal/{lt}"));
        Assert.Equal(5m, (await StockAsync(admin, kiln, rope)).OnHand);
    }

    [Fact]
    public async Task An_internal_draft_is_edited_and_posted_and_a_posted_one_changes_only_with_the_posted_right()
    {
        var admin = await host.AdminAsync();
        var mill = await host.WarehouseAsync("MILL");
        var flour = await host.ProductAsync("FLOUR");

        var draft = Document(StockMovementType.InternalReceipt, mill, "PROD", (flour, 2, 1m));
        // With Post off the document stays a draft, so the stock is still 0.
        draft.Post = false;
        var id = await PostAsync(admin, "/api/inventory/internal", draft);
        Assert.Equal(0m, (await StockAsync(admin, mill, flour)).OnHand);
        // The PUT replaces the draft's lines, 2 becoming 8, and posting then moves 8.
        await OkAsync(admin.PutAsJsonAsync($"/api/inventory/internal/{id}", Document(StockMovementType.InternalReceipt, mill, "PROD", (flour, 8, 1m)), ApiJson.Options));
        await OkAsync(admin.PostAsync($"/api/inventory/internal/{id}/post", null));
        Assert.Equal(8m, (await StockAsync(admin, mill, flour)).OnHand);

        var miller = await host.UserAsync("miller", InventoryPermissions.ViewMovements, InventoryPermissions.ManageInternal);
        // The miller lacks the right to change posted documents, so the server answers 403.
        // Admin's same change then moves stock from 8 to 9.
        Assert.Equal(HttpStatusCode.Forbidden, (await miller.PutAsJsonAsync($"/api/inventory/internal/{id}", Document(StockMovementType.InternalReceipt, mill, "PROD", (flour, 9, 1m)), ApiJson.Options)).StatusCode);
        await OkAsync(admin.PutAsJsonAsync($"/api/inventory/internal/{id}", Document(StockMovementType.InternalReceipt, mill, "PROD", (flour, 9, 1m)), ApiJson.Options));
        Assert.Equal(9m, (await StockAsync(admin, mill, flour)).OnHand);
        await OkAsync(admin.DeleteAsync($"/api/inventory/internal/{id}"));
        // Deleting the posted receipt reverses it fully, back to 0.
        Assert.Equal(0m, (await StockAsync(admin, mill, flour)).OnHand);
    }

    [Fact]
    public async Task Reasons_are_added_kept_for_their_types_and_a_used_one_is_only_switched_off()
    {
        var admin = await host.AdminAsync();
        var lab = await host.WarehouseAsync("LAB");
        var acid = await host.ProductAsync("ACID");
        await MoveAsync(admin, StockMovementType.Receipt, null, lab, acid, 3);

        // A reason serves internal documents only.
        Assert.Equal((400, "validation"), await ProblemAsync(admin.PutAsJsonAsync("/api/inventory/internal/reasons", new SaveMovementReasonRequest
        {
            Code = "test", Name = "Tests", Types = [StockMovementType.InternalIssue, StockMovementType.Receipt],
        }, ApiJson.Options)));
        // The code is saved as "test", and the lookup below finds "TEST", which the tests expect
        // to be stored in upper case.
        await OkAsync(admin.PutAsJsonAsync("/api/inventory/internal/reasons", new SaveMovementReasonRequest
        {
            Code = "test", Name = "Tests", Types = [StockMovementType.InternalIssue], Order = 5,
        }, ApiJson.Options));
        var reason = Assert.Single(await GetAsync<List<MovementReasonDto>>(admin, "/api/inventory/internal/reasons"), r => r.Code == "TEST");
        // Only the type given is kept, so the reason is refused for an internal receipt.
        Assert.Equal([StockMovementType.InternalIssue], reason.Types);
        // Not for another type.
        Assert.Equal((422, "movement_reason_unknown"), await ProblemAsync(admin.PostAsJsonAsync("/api/inventory/internal", Document(StockMovementType.InternalReceipt, lab, "TEST", (acid, 1, null)), ApiJson.Options)));

        // Using the reason once makes it "used", so deleting it below only switches it off.
        await PostAsync(admin, "/api/inventory/internal", Document(StockMovementType.InternalIssue, lab, "TEST", (acid, 1, null)));
        await OkAsync(admin.DeleteAsync("/api/inventory/internal/reasons/TEST"));
        // The reason is still listed, but it is inactive.
        Assert.False(Assert.Single(await GetAsync<List<MovementReasonDto>>(admin, "/api/inventory/internal/reasons"), r => r.Code == "TEST").IsActive);
        // An inactive reason is refused the same way as an unknown one.
        Assert.Equal((422, "movement_reason_unknown"), await ProblemAsync(admin.PostAsJsonAsync("/api/inventory/internal", Document(StockMovementType.InternalIssue, lab, "TEST", (acid, 1, null)), ApiJson.Options)));
    }

    /// <summary>A 1×1 PNG as the client uploads it.</summary>
    private const string Png = "data:image/png;base64,iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNkYPhfDwAChwGA60e6kgAAAABJRU5ErkJggg==";

    /// <summary>
    /// Builds the request, one line per tuple. A null price leaves pricing to the server. Posting
    /// follows the request's default, and a caller that wants a draft sets Post afterward.
    /// </summary>
    private static SaveInternalDocumentRequest Document(StockMovementType type, Guid warehouse, string? reason, params (Guid Product, decimal Quantity, decimal? Price)[] lines) => new()
    {
        Type = type, WarehouseId = warehouse, ReasonCode = reason,
        Lines = [.. lines.Select(l => new InternalDocumentLineRequest { ProductId = l.Product, Quantity = l.Quantity, UnitPrice = l.Price })],
    };
}
