/*
 * Checks that the Catalog product endpoints refuse bad input with the expected status and problem
 * code, and that the catalog permissions gate reading and changing products. A refusal by a
 * business rule answers 422 with a specific code, while a blank name or a GTU the server does not
 * take answers 400 with 'validation'. Users made through CatalogHost.UserAsync each get a role
 * holding only the listed permissions, so the forbidden answers show which permission each
 * endpoint needs.
 */
using System.Net;
using System.Net.Http.Json;
using PrileNix.Catalog.Contracts;
using PrileNix.Contracts.Api;
using static PrileNix.Catalog.Tests.CatalogHost;
using static PrileNix.Catalog.Tests.ProductTests;

namespace PrileNix.Catalog.Tests;

/// <summary>The rules, permissions and refusals the product jobs rest on.</summary>
[Collection(CatalogCollection.Name)]
public sealed class ProductRefusalTests(CatalogHost host)
{
    [Fact]
    public async Task A_product_is_refused_for_a_taken_code_a_missing_or_inner_category_and_bad_or_taken_barcodes()
    {
        var admin = await host.AdminAsync();
        var leaf = await LeafAsync(admin, "Nails");
        // The leaf's parent is an inner category, used below to show that products go only into
        // leaves.
        var inner = (await GetAsync<List<CategoryDto>>(admin, "/api/catalog/categories")).Single(c => c.Id == leaf).ParentId!.Value;
        // NAIL-1 takes the code and the own barcode NAIL-BOX that the refusals below collide with.
        var id = await PostAsync(admin, "/api/catalog/products", Product("NAIL-1", leaf, new BarcodeDto("NAIL-BOX", BarcodeKind.Own, 100)));

        // Posts the request and returns its status and problem code, so each refusal is checked in
        // one assertion.
        async Task<(int, string?)> Create(SaveProductRequest request) =>
            await ProblemAsync(admin.PostAsJsonAsync("/api/catalog/products", request, ApiJson.Options));

        // The code differs from NAIL-1 only by a leading space and its case, yet it still counts
        // as taken.
        Assert.Equal((422, "product_code_taken"), await Create(Product(" nail-1", leaf)));
        var none = Product("NAIL-2", leaf);
        // Clearing the list leaves the product with no category at all.
        none.CategoryIds.Clear();
        Assert.Equal((422, "product_category_required"), await Create(none));
        Assert.Equal((422, "category_not_leaf"), await Create(Product("NAIL-2", inner)));
        // This EAN-13 differs from the accepted 5901234123457 only in its last digit; the check
        // digit for these first twelve digits is 7, so 8 fails.
        Assert.Equal((422, "barcode_invalid"), await Create(Product("NAIL-2", leaf, new BarcodeDto("5901234123458", BarcodeKind.Ean13, 1))));
        // NAIL-BOX already belongs to NAIL-1, and a barcode cannot be given to a second product.
        Assert.Equal((422, "barcode_taken"), await Create(Product("NAIL-2", leaf, new BarcodeDto("NAIL-BOX", BarcodeKind.Own, 1))));
        var blank = Product("NAIL-2", leaf);
        blank.Name = " ";
        // A whitespace-only name is refused as a 400 validation error, not as a 422 rule.
        Assert.Equal((400, "validation"), await Create(blank));
        var gtu = Product("NAIL-2", leaf);
        gtu.Gtu = "14";
        // ProductTests shows '12' accepted as a GTU; '14' is refused here.
        Assert.Equal((400, "validation"), await Create(gtu));
        // None of the refused requests left a NAIL-2 product behind.
        Assert.DoesNotContain(await GetAsync<List<ProductDto>>(admin, "/api/catalog/products"), p => p.Code == "NAIL-2");

        // The product's own barcode may be sent again on an update.
        await OkAsync(admin.PutAsJsonAsync($"/api/catalog/products/{id}", Product("NAIL-1", leaf, new BarcodeDto("NAIL-BOX", BarcodeKind.Own, 50)), ApiJson.Options));
        // The barcode lookup returns the quantity sent in the update, 50 rather than 100.
        Assert.Equal(50m, (await GetAsync<BarcodeMatch>(admin, "/api/catalog/products/by-barcode/NAIL-BOX")).Quantity);
    }

    [Fact]
    public async Task Images_are_refused_when_not_an_image_or_ordered_with_other_ids_and_unknown_products_answer_404()
    {
        var admin = await host.AdminAsync();
        var id = await PostAsync(admin, "/api/catalog/products", Product("FRAME-1", await LeafAsync(admin, "Frames")));

        // A data URL whose type is not an image is refused.
        Assert.Equal((422, "image_invalid"), await ProblemAsync(admin.PostAsJsonAsync($"/api/catalog/products/{id}/images", new UploadImageRequest("data:text/plain;base64,aGVsbG8="), ApiJson.Options)));
        Assert.Equal((422, "image_invalid"), await ProblemAsync(admin.PostAsJsonAsync($"/api/catalog/products/{id}/images", new UploadImageRequest("not a data url"), ApiJson.Options)));
        // The order must list the product's own image ids, so an unknown id is refused.
        Assert.Equal((422, "product_images_order_invalid"), await ProblemAsync(admin.PutAsJsonAsync($"/api/catalog/products/{id}/images/order", new ReorderImagesRequest([Guid.NewGuid()]), ApiJson.Options)));
        // Uploading a valid PNG to a product that does not exist answers 404.
        Assert.Equal(404, (await ProblemAsync(admin.PostAsJsonAsync($"/api/catalog/products/{Guid.NewGuid()}/images", new UploadImageRequest(Png), ApiJson.Options))).Status);
        Assert.Equal(404, (await ProblemAsync(admin.GetAsync($"/api/catalog/products/{Guid.NewGuid()}"))).Status);
    }

    [Fact]
    public async Task Reading_and_changing_the_catalog_follow_the_catalog_permissions()
    {
        var admin = await host.AdminAsync();
        var leaf = await LeafAsync(admin, "Locks");
        var id = await PostAsync(admin, "/api/catalog/products", Product("LOCK-1", leaf));
        // Each user gets a role of its own: viewer can only read, editor can read and manage
        // products, and stranger holds no permission.
        var viewer = await host.UserAsync("viewer", CatalogPermissions.ViewProducts);
        var editor = await host.UserAsync("editor", CatalogPermissions.ViewProducts, CatalogPermissions.ManageProducts);
        var stranger = await host.UserAsync("stranger");

        // Without the view permission, even the product list is forbidden.
        Assert.Equal(HttpStatusCode.Forbidden, (await stranger.GetAsync("/api/catalog/products")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await viewer.GetAsync($"/api/catalog/products/{id}")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await viewer.PutAsJsonAsync($"/api/catalog/products/{id}", Product("LOCK-1", leaf), ApiJson.Options)).StatusCode);
        // The Annex 15 bulk change counts as changing products, so the viewer is refused.
        Assert.Equal(HttpStatusCode.Forbidden, (await viewer.PostAsJsonAsync("/api/catalog/products/annex15", new SetProductsAnnex15Request { ProductIds = [id], Annex15 = true }, ApiJson.Options)).StatusCode);

        // Managing products does not reach the category tree, and moving products needs both rights.
        await PostAsync(editor, "/api/catalog/products", Product("LOCK-2", leaf));
        // A user who can only manage products is forbidden to create a category.
        Assert.Equal(HttpStatusCode.Forbidden, (await editor.PostAsJsonAsync("/api/catalog/categories", new SaveCategoryRequest { Name = "Keys" }, ApiJson.Options)).StatusCode);
        // The editor lacks the right that category creation needs, so moving a category's products
        // is refused as well.
        Assert.Equal(HttpStatusCode.Forbidden, (await editor.PostAsJsonAsync($"/api/catalog/categories/{leaf}/move-products", new MoveProductsRequest(leaf), ApiJson.Options)).StatusCode);
    }
}
