/*
 * Exercises the Catalog plugin's product endpoints end to end through the shared CatalogHost:
 * creating, listing, reading and updating products, barcode lookup, the Annex 15 bulk flag,
 * images, global search and the list query. Each test first makes its own categories with
 * LeafAsync, a new root with one leaf. It then builds the request with Product, which fills in a
 * fixed name, a net price and the 23% VAT rate the host seeds into the dictionaries. All tests in
 * the collection share one database, so product codes and category names differ per test, and
 * listings are searched for the test's own ids rather than counted.
 */
using System.Net.Http.Json;
using PrileNix.Catalog.Contracts;
using PrileNix.Contracts.Api;
using PrileNix.Contracts.Lists;
using PrileNix.Contracts.Search;
using static PrileNix.Catalog.Tests.CatalogHost;

namespace PrileNix.Catalog.Tests;

/// <summary>The Catalog plugin's product jobs through the host's HTTP API, on a real PostgreSQL.</summary>
[Collection(CatalogCollection.Name)]
public sealed class ProductTests(CatalogHost host)
{
    /// <summary>A 1×1 PNG as the client uploads it.</summary>
    internal const string Png = "data:image/png;base64,iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNkYPhfDwAChwGA60e6kgAAAABJRU5ErkJggg==";

    [Fact]
    public async Task A_product_with_barcodes_is_created_listed_read_and_found_by_a_barcode()
    {
        var admin = await host.AdminAsync();
        var drinks = await LeafAsync(admin, "Drinks");

        // The code is sent padded and in lower case; the listing below shows it stored trimmed and
        // upper-cased as WATER-1.
        var id = await PostAsync(admin, "/api/catalog/products", Product(" water-1 ", drinks,
            new BarcodeDto("5901234123457", BarcodeKind.Ean13, 1), new BarcodeDto("WATER-6", BarcodeKind.Own, 6)));

        // The barcodes are sorted before comparing, so the test does not depend on the order the
        // list returns them in.
        Assert.Contains(await GetAsync<List<ProductDto>>(admin, "/api/catalog/products"),
            p => p.Id == id && p.Code == "WATER-1" && p.Barcodes!.Order().SequenceEqual(["5901234123457", "WATER-6"]));
        var detail = await GetAsync<ProductDetailDto>(admin, $"/api/catalog/products/{id}");
        // The name and price are the defaults that Product fills in.
        Assert.Equal(("Still water", 2.50m), (detail.Product.Name, detail.Product.NetPrice));
        Assert.Equal([drinks], detail.CategoryIds);
        // Category names are full paths, here the root LeafAsync made followed by its leaf.
        Assert.Equal(["Drinks root › Drinks"], detail.CategoryNames);

        // A bundle barcode names its product and how many units it stands for; an unknown one answers 404.
        var match = await GetAsync<BarcodeMatch>(admin, "/api/catalog/products/by-barcode/WATER-6");
        Assert.Equal((id, 6m), (match.Product.Id, match.Quantity));
        // An unknown barcode answers a plain 404.
        Assert.Equal(404, (int)(await admin.GetAsync("/api/catalog/products/by-barcode/NOPE-1")).StatusCode);
    }

    [Fact]
    public async Task An_update_changes_the_fields_moves_the_product_and_replaces_its_barcodes()
    {
        var admin = await host.AdminAsync();
        var (juice, tea) = (await LeafAsync(admin, "Juice"), await LeafAsync(admin, "Tea"));
        var id = await PostAsync(admin, "/api/catalog/products", Product("JUICE-1", juice, new BarcodeDto("JUICE-OLD", BarcodeKind.Own, 1)));

        // The update names a different leaf and a new barcode, and the next line changes three
        // more fields.
        var update = Product("JUICE-1", tea, new BarcodeDto("TEA-NEW", BarcodeKind.Own, 1));
        (update.Name, update.NetPrice, update.Gtu) = ("Green tea", 7.10m, "12");
        await OkAsync(admin.PutAsJsonAsync($"/api/catalog/products/{id}", update, ApiJson.Options));

        var detail = await GetAsync<ProductDetailDto>(admin, $"/api/catalog/products/{id}");
        // The GTU sent as '12' is read back as 'GTU_12'.
        Assert.Equal(("Green tea", 7.10m, "GTU_12"), (detail.Product.Name, detail.Product.NetPrice, detail.Product.Gtu));
        Assert.Equal([tea], detail.CategoryIds);
        // The old barcode is gone rather than kept beside the new one.
        Assert.Equal(["TEA-NEW"], detail.Barcodes.Select(b => b.Code));
        // JUICE-OLD no longer finds any product, while TEA-NEW finds this one.
        Assert.Equal(404, (int)(await admin.GetAsync("/api/catalog/products/by-barcode/JUICE-OLD")).StatusCode);
        Assert.Equal(id, (await GetAsync<BarcodeMatch>(admin, "/api/catalog/products/by-barcode/TEA-NEW")).Product.Id);
    }

    [Fact]
    public async Task The_Annex15_bulk_sets_the_flag_and_counts_only_the_products_it_changed()
    {
        var admin = await host.AdminAsync();
        var steel = await LeafAsync(admin, "Steel");
        var ids = new List<Guid>();
        foreach (var code in new[] { "ROD-1", "ROD-2", "ROD-3" })
        {
            var request = Product(code, steel);
            // Only ROD-3 starts with the flag set.
            request.Annex15 = code == "ROD-3";
            ids.Add(await PostAsync(admin, "/api/catalog/products", request));
        }

        var response = await admin.PostAsJsonAsync("/api/catalog/products/annex15", new SetProductsAnnex15Request { ProductIds = ids, Annex15 = true }, ApiJson.Options);
        // The bulk answer counts only the products it changed: of the three ids, only ROD-1 and
        // ROD-2 were unset, so the answer is 2.
        Assert.Equal(2, await response.Content.ReadFromJsonAsync<int>());
        // Products outside the three ids are skipped, since the shared listing holds other tests'
        // products.
        Assert.All(await GetAsync<List<ProductDto>>(admin, "/api/catalog/products"), p => Assert.True(!ids.Contains(p.Id) || p.Annex15));
    }

    [Fact]
    public async Task Images_are_added_reordered_described_and_removed_and_the_first_is_the_main_one()
    {
        var admin = await host.AdminAsync();
        var id = await PostAsync(admin, "/api/catalog/products", Product("PHOTO-1", await LeafAsync(admin, "Photo")));

        // Each upload returns the new image with its id and its Small variant.
        var first = await ImageAsync(admin, id);
        var second = await ImageAsync(admin, id);
        // Puts the second image first.
        await OkAsync(admin.PutAsJsonAsync($"/api/catalog/products/{id}/images/order", new ReorderImagesRequest([second.Id, first.Id]), ApiJson.Options));
        // Gives the now-first image the alt text 'Front'.
        await OkAsync(admin.PutAsJsonAsync($"/api/catalog/products/{id}/images/{second.Id}", new ProductImageAltRequest("Front"), ApiJson.Options));

        var detail = await GetAsync<ProductDetailDto>(admin, $"/api/catalog/products/{id}");
        // Images come back in the new order, and an image with no alt text reads as an empty
        // string.
        Assert.Equal([(second.Id, "Front"), (first.Id, "")], detail.Images.Select(i => (i.Id, i.AltText)));
        // The product's main image is the Small variant of its first image.
        Assert.Equal(second.Small, detail.Product.Image);

        // Deleting the main image makes the remaining one first, and the listing's image follows
        // it.
        await OkAsync(admin.DeleteAsync($"/api/catalog/products/{id}/images/{second.Id}"));
        Assert.Equal([first.Id], (await GetAsync<ProductDetailDto>(admin, $"/api/catalog/products/{id}")).Images.Select(i => i.Id));
        Assert.Contains(await GetAsync<List<ProductDto>>(admin, "/api/catalog/products"), p => p.Id == id && p.Image == first.Small);
    }

    [Fact]
    public async Task The_global_search_finds_products_by_code_or_name_for_those_who_may_see_them()
    {
        var admin = await host.AdminAsync();
        var id = await PostAsync(admin, "/api/catalog/products", Product("ZEBRA-9", await LeafAsync(admin, "Toys")));

        // The query is lower case while the code is ZEBRA-9, and the hits sit in the group keyed
        // 'catalog.products'.
        var hits = (await GetAsync<SearchResponse>(admin, "/api/search?q=zebra")).Groups.Single(g => g.Key == "catalog.products").Hits;
        // There is exactly one hit, linking to the product's page by its id.
        Assert.Equal($"catalog/products/{id}", Assert.Single(hits).Url);

        // A user with no permission gets no product group at all.
        var outsider = await host.UserAsync("searcher");
        Assert.DoesNotContain((await GetAsync<SearchResponse>(outsider, "/api/search?q=zebra")).Groups, g => g.Key == "catalog.products");
    }

    [Fact]
    public async Task The_product_list_shows_categories_and_barcodes_and_filters_by_a_category_with_its_subcategories()
    {
        var admin = await host.AdminAsync();
        var leaf = await LeafAsync(admin, "Cables");
        // This is the root of Cables; filtering by it must reach products in its leaf.
        var root = (await GetAsync<List<CategoryDto>>(admin, "/api/catalog/categories")).Single(c => c.Id == leaf).ParentId!.Value;
        await PostAsync(admin, "/api/catalog/products", Product("CABLE-1", leaf, new BarcodeDto("CABLE-10", BarcodeKind.Own, 10), new BarcodeDto("CABLE-1", BarcodeKind.Own, 1)));
        // OTHER-1 lies under another root, so the filter leaves it out.
        await PostAsync(admin, "/api/catalog/products", Product("OTHER-1", await LeafAsync(admin, "Other")));

        var response = await admin.PostAsJsonAsync("/api/lists/catalog.products/query", new ListQueryRequest
        {
            Columns = ["Code", "Categories", "Barcodes"], Filter = CatalogLists.InCategory(root),
        }, ApiJson.Options);
        // There is a single row, because only CABLE-1 sits under the Cables root.
        var row = Assert.Single((await response.Content.ReadFromJsonAsync<ListQueryResponse>(ApiJson.Options))!.Rows);
        // Categories show full paths, and barcodes come as one comma-separated string sorted by
        // code, CABLE-1 before CABLE-10, even though they were posted the other way round.
        Assert.Equal(["CABLE-1", "Cables root › Cables", "CABLE-1, CABLE-10"], new[] { "Code", "Categories", "Barcodes" }.Select(c => row[c]?.ToString()));
    }

    /// <summary>A new root category with one leaf child of the given name; returns the leaf.</summary>
    internal static async Task<Guid> LeafAsync(HttpClient admin, string name)
    {
        // The root is named after the leaf plus ' root', so full names read 'Name root › Name'.
        var root = await PostAsync(admin, "/api/catalog/categories", new SaveCategoryRequest { Name = name + " root" });
        return await PostAsync(admin, "/api/catalog/categories", new SaveCategoryRequest { Name = name, ParentId = root });
    }

    /// <summary>
    /// Fills in a valid request for one category; tests change single fields on the result before
    /// sending it.
    /// </summary>
    internal static SaveProductRequest Product(string code, Guid category, params BarcodeDto[] barcodes) => new()
    {
        Code = code, Name = "Still water", NetPrice = 2.50m, VatRate = 23m, CategoryIds = [category], Barcodes = [.. barcodes],
    };

    private static async Task<ProductImageDto> ImageAsync(HttpClient admin, Guid product)
    {
        // Uploads the shared 1×1 PNG as a data URL.
        var response = await admin.PostAsJsonAsync($"/api/catalog/products/{product}/images", new UploadImageRequest(Png), ApiJson.Options);
        Assert.True(response.IsSuccessStatusCode, await response.Content.ReadAsStringAsync());
        // Returns the created image so tests can reorder, describe or delete it by its id.
        return (await response.Content.ReadFromJsonAsync<ProductImageDto>(ApiJson.Options))!;
    }
}
