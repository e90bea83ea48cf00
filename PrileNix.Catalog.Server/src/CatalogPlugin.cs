/*
 * Registers the product catalogue with the host: its database context, scoped domain services, a
 * chat-agent product search, permissions, resources, validators, the queryable product entity with
 * its list, search and edit form, and then the HTTP routes for products and categories.
 * ConfigureServices must have run before MapEndpoints, because the route handlers resolve
 * ProductService, CategoryService, IProductCatalog and CatalogDbContext from the container per
 * request. The computed list columns are SQL fragments in which {t} marks the product table of the
 * outer query, so each row's categories, barcodes and visibility are read live rather than stored.
 * Every read route requires catalog.products.view, and every write route requires a manage
 * permission.
 */
using FluentValidation;
using PrileNix.Catalog.Contracts;
using PrileNix.Catalog.Server.Application;
using PrileNix.Catalog.Server.Domain;
using PrileNix.Catalog.Server.Endpoints;
using PrileNix.Catalog.Server.Infrastructure;
using PrileNix.Contracts.Api;
using PrileNix.Contracts.Dictionaries;
using PrileNix.Contracts.Forms;
using PrileNix.Contracts.Lists;
using PrileNix.Contracts.Localization;
using PrileNix.Contracts.Server;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.EntityFrameworkCore;

namespace PrileNix.Catalog.Server;

/// <summary>
/// Product catalogue: products with their price, VAT rates and fiscal (GTU/CN/PKWiU) codes kept as
/// structured columns, their categories, barcodes and images.
/// </summary>
public sealed class CatalogPlugin : IServerPlugin
{
    /// <summary>The "Category" list column: the categories as a comma-separated list, read live in SQL.</summary>
    private const string CategoriesOf = "(SELECT string_agg(c.\"FullName\", ', ' ORDER BY c.\"FullName\") FROM catalog.product_categories pc JOIN catalog.categories c ON c.\"Id\" = pc.\"CategoryId\" WHERE pc.\"ProductId\" = {t}.\"Id\")";

    /// <summary>The category paths in one column, read live in SQL.</summary>
    private const string CategoryPathsOf = "(SELECT string_agg(c.\"Path\", ' ') FROM catalog.product_categories pc JOIN catalog.categories c ON c.\"Id\" = pc.\"CategoryId\" WHERE pc.\"ProductId\" = {t}.\"Id\")";

    /// <summary>
    /// Whether the product shows on the site: active, marked for the customers and listed under a visible category.
    /// </summary>
    private const string VisibleOf = "({t}.\"IsActive\" AND {t}.\"External\" AND EXISTS (SELECT 1 FROM catalog.product_categories pc JOIN catalog.categories c ON c.\"Id\" = pc.\"CategoryId\" WHERE pc.\"ProductId\" = {t}.\"Id\" AND c.\"Visible\"))";

    /// <summary>The "Barcode" list column: the barcodes as a comma-separated list by quantity, read live in SQL.</summary>
    private const string BarcodesOf = "(SELECT string_agg(b.\"Code\", ', ' ORDER BY b.\"Quantity\", b.\"Code\") FROM catalog.product_barcodes b WHERE b.\"ProductId\" = {t}.\"Id\")";

    /// <summary>
    /// Only registers services and metadata, in a fixed order: the database context and domain
    /// services first, then the agent tool, then permissions and resources, then the entity, list,
    /// search and form definitions that refer to one another by the string key "catalog.product".
    /// </summary>
    public void ConfigureServices(PluginServiceContext context)
    {
        var services = context.Services;
        // Every scoped service below, and the agent tool, reads and writes the catalogue through
        // this one context type.
        services.AddPluginDbContext<CatalogDbContext>();
        services.AddScoped<IProductCatalog, ProductCatalog>();
        services.AddScoped<IExternalCatalog, ExternalCatalog>();
        services.AddScoped<IProductFactory, ProductFactory>();
        services.AddScoped<ICatalogImport, CatalogImport>();
        services.AddScoped<IShipmentTolerances, ShipmentTolerances>();
        services.AddScoped<ICategoryAncestry, CategoryAncestry>();
        // CategoryService is registered as its concrete type, and ICategoryTree then resolves that
        // same scoped instance. Within one request both names share one object and any state it
        // holds, instead of getting two copies.
        services.AddScoped<CategoryService>();
        services.AddScoped<ICategoryTree>(sp => sp.GetRequiredService<CategoryService>());
        services.AddScoped<ProductService>();

        // The catalogue search for the chat agent: a free-form match on code, name and barcode.
        services.AddAgentTool("find_products",
            "Finds products and services of the catalogue by a part of the code or name, or by a barcode. Returns up to 20 active ones with id, code, name, kind (Goods / Service), unit, net price (PLN) and VAT rate code.",
            schema: AgentToolServiceCollectionExtensions.Schema(new { text = new { type = "string", description = "A part of the code or name, or a barcode." } }, new[] { "text" }),
            execute: async i =>
            {
                // The raw text is kept as it is for the exact barcode match below; only the name
                // and code pattern is cleaned.
                var text = i.RequiredText("text");
                // Removing % and _ stops the input from acting as LIKE wildcards before it is
                // wrapped for a contains match. For example, "A_1%" becomes "%A1%", so it also
                // matches "XA1Y". Input made only of those characters, such as "%", becomes "%%"
                // and matches every code.
                var pattern = "%" + text.Replace("%", "").Replace("_", "") + "%";

                var db = i.Service<CatalogDbContext>();
                // First query: the ids of the products whose barcode equals the text exactly, with
                // no pattern. The id list is handed to the second query as a plain in-memory list.
                var byBarcode = await db.Barcodes
                    .AsNoTracking()
                    .Where(b => b.Code == text)
                    .Select(b => b.ProductId)
                    .ToListAsync(i.CancellationToken);
                // Second query: only active products that either own a matching barcode or whose
                // code or name contains the pattern, using PostgreSQL's case-insensitive ILIKE.
                // Ordering by code before Take(20) means that with more than 20 matches the ones
                // with the lowest codes are returned. An inactive product found by its barcode is
                // still left out.
                var products = await db.Products
                    .AsNoTracking()
                    .Where(p => p.IsActive && (
                        byBarcode.Contains(p.Id)
                        || EF.Functions.ILike(p.Code, pattern)
                        || EF.Functions.ILike(p.Name, pattern)))
                    .OrderBy(p => p.Code)
                    .Take(20)
                    .ToListAsync(i.CancellationToken);

                // The reply is an anonymous object with a single "products" array. Kind is sent as
                // the enum member's name, which gives the Goods / Service text promised in the
                // tool description.
                return AgentToolResult.Of(new
                {
                    products = products.Select(p => new
                    {
                        id = p.Id,
                        code = p.Code,
                        name = p.Name,
                        kind = p.Kind.ToString(),
                        unit = p.UnitCode,
                        netPrice = p.NetPrice,
                        vatCode = p.VatCode,
                        vatRate = p.VatRate,
                    }),
                });
            },
            permission: "catalog.products.view");
        // The localization resources and validators are loaded from the contracts assembly that
        // holds CatalogPermissions, while help resources come from this server assembly. These
        // validators are the ones that WithValidation applies to the save requests in
        // MapEndpoints.
        services.AddPermissions(CatalogPermissions.All);
        services.AddLocalizationResources(typeof(CatalogPermissions).Assembly);
        services.AddHelpResources(GetType().Assembly);
        services.AddValidatorsFromAssembly(typeof(CatalogPermissions).Assembly);

        // The generic product list.
        services.AddQueryEntity<CatalogDbContext, Product>("catalog.product", "Entity.catalog.product",
                "catalog.products.view")
            .Field(nameof(Product.Code), "Common.Code")
            .Field(nameof(Product.Name), "Common.Name")
            .Field(nameof(Product.Kind), "Catalog.Product.Kind")
            .Field(nameof(Product.UnitCode), "Catalog.Product.Unit")
            .Field(nameof(Product.NetPrice), "Catalog.Product.NetPrice", format: "N2")
            .Field(nameof(Product.VatRate), "Catalog.Product.VatRate", format: "N0")
            .Field(nameof(Product.PurchaseVatCode), "Catalog.Product.PurchaseVatRate")
            .Field(nameof(Product.Gtu), "Catalog.Codes.Gtu")
            .Field(nameof(Product.Cn), "Catalog.Codes.Cn")
            .Field(nameof(Product.Pkwiu), "Catalog.Codes.Pkwiu")
            .Field(nameof(Product.Annex15), "Catalog.Codes.Annex15")
            .Field(nameof(Product.IsActive), "Common.Active")
            .Field(nameof(Product.External), "Catalog.Product.External")
            .Field(nameof(Product.ShortDescription), "Catalog.Product.ShortDescription")
            .Computed("Categories", "Catalog.Product.Categories", CategoriesOf)
            .Computed("CategoryPaths", "Catalog.Product.CategoryPaths", CategoryPathsOf)
            .Computed("VisibleExternally", "Catalog.Product.Visible", VisibleOf, ListFieldType.Boolean)
            .Computed("Barcodes", "Catalog.Product.Barcodes", BarcodesOf)
            .WithCustomFields("CustomFields")
            .Card("catalog/products/{id}", titleFields: new[] { "Code", "Name" });

        // Makes products findable through the host's search under the "catalog.products" key,
        // gated by the same view permission as the list.
        services.AddSearchProvider<ProductSearch>("catalog.products", "Catalog.Products", "catalog.products.view", 40);

        // The list is built over the "catalog.product" query entity, and its column names must
        // match the field and computed names declared on it, for example "Categories" and
        // "VisibleExternally". Renaming a field therefore means renaming the column here too. Rows
        // sort by Code by default.
        services.AddList("catalog.products", "catalog.product", "Catalog.Products", "catalog.products.view")
            .Column("Code", width: 120).Column("Name", width: 240).Column("Kind", width: 100)
            .Column("Categories", width: 220).Column("NetPrice", width: 110)
            .Column("IsActive", width: 90).Column("VisibleExternally", width: 110)
            .SortBy("Code");

        // The product form: the structured GTU/CN/PKWiU/Annex-15 codes below the price, and the categories as a fixed section of the page.
        services.AddExtensibleEntity("catalog.product", "Entity.catalog.product");
        // The form uses the same "catalog.product" entity key as the query entity and the
        // extensible entity. The Kind choices come from the ProductKind enum names, each labelled
        // by an "Enum.ProductKind.{name}" resource, so a new enum member needs a matching resource
        // key. The GTU choices come from ProductClassification.GtuCodes in the same way. The
        // categories, barcodes and translations sections declare no fields here.
        services.AddForm("catalog.product", "Catalog.Product.Edit", "catalog.product")
            .WithPage()
            .Section("general", "Forms.Section.General")
            .Field(nameof(Product.Code), "Common.Code", required: true, order: 1)
            .Field(nameof(Product.Kind), "Catalog.Product.Kind", FormEditor.Select, required: true,
                options: Enum.GetNames<ProductKind>().Select(n => new FormOptionDto(n, $"Enum.ProductKind.{n}")).ToList(),
                order: 1)
            .Field(nameof(Product.UnitCode), "Catalog.Product.Unit", FormEditor.Select, optionsEndpoint: DictionaryNames.OptionsEndpoint("units"), order: 1)
            .Field(nameof(Product.Name), "Common.Name", required: true, row: 2)
            .Section("prices", "Forms.Section.Prices")
            .Field(nameof(Product.NetPrice), "Catalog.Product.NetPrice", FormEditor.Number, order: 1)
            .Field(nameof(Product.VatCode), "Catalog.Product.VatRate", FormEditor.Select, optionsEndpoint: DictionaryNames.OptionsEndpoint("vat-rates"), order: 1)
            .Field(nameof(Product.PurchaseVatCode), "Catalog.Product.PurchaseVatRate", FormEditor.Select, optionsEndpoint: DictionaryNames.OptionsEndpoint("vat-rates"), order: 1)
            .Field(nameof(Product.IsActive), "Common.Active", FormEditor.Checkbox, order: 1)
            // The shop: whether the site lists the product, the short and the full description for it.
            .Section("customers", "Catalog.Product.Section.Customers")
            .Field(nameof(Product.External), "Catalog.Product.External", FormEditor.Checkbox, order: 1)
            .Field(nameof(Product.ShortDescription), "Catalog.Product.ShortDescription", FormEditor.TextArea, row: 2)
            .Field(nameof(Product.Description), "Catalog.Product.Description", FormEditor.TextArea, row: 2)
            .Section("classification", "Catalog.Codes.Section")
            .Field(nameof(Product.Gtu), "Catalog.Codes.Gtu", FormEditor.Select,
                options: ProductClassification.GtuCodes.Select(c => new FormOptionDto(c, $"Catalog.Gtu.{c}")).ToList(),
                order: 1)
            .Field(nameof(Product.Cn), "Catalog.Codes.Cn", order: 1)
            .Field(nameof(Product.Pkwiu), "Catalog.Codes.Pkwiu", order: 1)
            .Field(nameof(Product.Annex15), "Catalog.Codes.Annex15", FormEditor.Checkbox, order: 1)
            .FixedSection("categories", "Catalog.Product.Categories")
            .FixedSection("barcodes", "Catalog.Product.Barcodes")
            .FixedSection("translations", "Catalog.Product.Translations");
    }

    /// <summary>
    /// Maps two route groups. GET routes need the products view permission; POST, PUT and DELETE
    /// routes need a manage permission, and the handlers delegate to the scoped services.
    /// </summary>
    public void MapEndpoints(IEndpointRouteBuilder endpoints)
    {
        var group = endpoints.MapGroup("/products");
        // Returns whatever ProductService.ListAsync yields, serialized directly.
        group.MapGet("/", (ProductService service, CancellationToken ct) => service.ListAsync(ct))
            .RequirePermission("catalog.products.view");
        // Both search and ids are optional query-string values and are passed to
        // PanelChoices.ProductsAsync unchanged, null when absent.
        group.MapGet("/panel-choices", (string? search, string? ids, CatalogDbContext db, CancellationToken ct) => PanelChoices.ProductsAsync(db, search, ids, ct))
            .RequirePermission("catalog.products.view");
        // The guid constraint means a segment that is not a GUID never binds to this handler and
        // gets no match from routing.
        group.MapGet("/{id:guid}", (Guid id, ProductService service, CancellationToken ct) => service.GetAsync(id, ct))
            .RequirePermission("catalog.products.view");
        group.MapGet("/by-barcode/{code}", async (string code, IProductCatalog catalog, CancellationToken ct) =>
        {
            // IProductCatalog resolves the code to a product or to null.
            var match = await catalog.FindByBarcodeAsync(code, ct);
            // A null match becomes 404, and anything else becomes 200 with the match as the body.
            return match is null ? Results.NotFound() : Results.Ok(match);
        }).RequirePermission("catalog.products.view");
        // Create answers 200, not 201, with a CreatedResponse that wraps the value returned by
        // CreateAsync. WithValidation runs the SaveProductRequest validators before the handler.
        group.MapPost("/", async (SaveProductRequest request, ProductService service, CancellationToken ct) =>
            Results.Ok(new CreatedResponse(await service.CreateAsync(request, ct))))
            .WithValidation<SaveProductRequest>().RequirePermission("catalog.products.manage");
        // Update shares the create request type and validation, and answers 204 with no body.
        group.MapPut("/{id:guid}", async (Guid id, SaveProductRequest request, ProductService service, CancellationToken ct) =>
        {
            await service.UpdateAsync(id, request, ct);
            return Results.NoContent();
        }).WithValidation<SaveProductRequest>().RequirePermission("catalog.products.manage");
        // Bulk Annex 15 change across several products. It takes no id in the route, and the
        // service's result is returned with 200.
        group.MapPost("/annex15", async (SetProductsAnnex15Request request, ProductService service, CancellationToken ct) =>
            Results.Ok(await service.SetAnnex15Async(request, ct))).RequirePermission("catalog.products.manage");
        // The handler returns the service's task directly, so the response is whatever
        // AddImageAsync produces.
        group.MapPost("/{id:guid}/images", (Guid id, UploadImageRequest request, ProductService service, CancellationToken ct) =>
            service.AddImageAsync(id, request, ct)).RequirePermission("catalog.products.manage");
        // The new image order arrives in the request body, and the route answers 204.
        group.MapPut("/{id:guid}/images/order", async (Guid id, ReorderImagesRequest request, ProductService service, CancellationToken ct) =>
        {
            await service.ReorderImagesAsync(id, request, ct);
            return Results.NoContent();
        }).RequirePermission("catalog.products.manage");
        // Both the product id and the image id are handed to the service, which updates the
        // image's alt text.
        group.MapPut("/{id:guid}/images/{imageId:guid}", async (Guid id, Guid imageId, ProductImageAltRequest request, ProductService service, CancellationToken ct) =>
        {
            await service.SetImageAltAsync(id, imageId, request, ct);
            return Results.NoContent();
        }).RequirePermission("catalog.products.manage");
        // Deletes a single image of a product by its image id, and answers 204.
        group.MapDelete("/{id:guid}/images/{imageId:guid}", async (Guid id, Guid imageId, ProductService service, CancellationToken ct) =>
        {
            await service.RemoveImageAsync(id, imageId, ct);
            return Results.NoContent();
        }).RequirePermission("catalog.products.manage");

        // Category reads reuse the products view permission; category writes need
        // catalog.categories.manage.
        var categoryGroup = endpoints.MapGroup("/categories");
        // Returns the category tree as CategoryService.TreeAsync builds it.
        categoryGroup.MapGet("/", (CategoryService service, CancellationToken ct) => service.TreeAsync(ct))
            .RequirePermission("catalog.products.view");
        // Works like the product panel choices, but goes to PanelChoices.CategoriesAsync.
        categoryGroup.MapGet("/panel-choices", (string? search, string? ids, CatalogDbContext db, CancellationToken ct) => PanelChoices.CategoriesAsync(db, search, ids, ct))
            .RequirePermission("catalog.products.view");
        // Like product create, this answers 200 with a CreatedResponse and is validated by the
        // SaveCategoryRequest validators.
        categoryGroup.MapPost("/", async (SaveCategoryRequest request, CategoryService service, CancellationToken ct) =>
            Results.Ok(new CreatedResponse(await service.CreateAsync(request, ct))))
            .WithValidation<SaveCategoryRequest>().RequirePermission("catalog.categories.manage");
        categoryGroup.MapPut("/{id:guid}", async (Guid id, SaveCategoryRequest request, CategoryService service, CancellationToken ct) =>
        {
            await service.UpdateAsync(id, request, ct);
            return Results.NoContent();
        }).WithValidation<SaveCategoryRequest>().RequirePermission("catalog.categories.manage");
        // Moving a category takes its new placement from the request body and has no validator
        // attached.
        categoryGroup.MapPost("/{id:guid}/move", async (Guid id, MoveCategoryRequest request, CategoryService service, CancellationToken ct) =>
        {
            await service.MoveAsync(id, request, ct);
            return Results.NoContent();
        }).RequirePermission("catalog.categories.manage");
        categoryGroup.MapPost("/{id:guid}/external", async (Guid id, BranchExternalRequest request, CategoryService service, CancellationToken ct) =>
        {
            // Only the External flag of the request reaches the service, which applies it to the
            // category's branch.
            await service.SetBranchExternalAsync(id, request.External, ct);
            return Results.NoContent();
        }).RequirePermission("catalog.categories.manage");
        // This route is chained with both the category and the product manage permission, because
        // it reassigns products between categories.
        categoryGroup.MapPost("/{id:guid}/move-products", async (Guid id, MoveProductsRequest request, CategoryService service, CancellationToken ct) =>
        {
            await service.MoveProductsAsync(id, request, ct);
            return Results.NoContent();
        }).RequirePermission("catalog.categories.manage").RequirePermission("catalog.products.manage");
        // targetId is an optional query-string value. When it is absent the service receives null.
        categoryGroup.MapDelete("/{id:guid}", async (Guid id, Guid? targetId, CategoryService service, CancellationToken ct) =>
        {
            await service.DeleteAsync(id, targetId, ct);
            return Results.NoContent();
        }).RequirePermission("catalog.categories.manage");
        // Setting the image uses PUT with the same UploadImageRequest as product images, and it
        // replaces the category's single image.
        categoryGroup.MapPut("/{id:guid}/image", async (Guid id, UploadImageRequest request, CategoryService service, CancellationToken ct) =>
        {
            await service.SetImageAsync(id, request, ct);
            return Results.NoContent();
        }).RequirePermission("catalog.categories.manage");
        // Removes the category's image, answering 204.
        categoryGroup.MapDelete("/{id:guid}/image", async (Guid id, CategoryService service, CancellationToken ct) =>
        {
            await service.RemoveImageAsync(id, ct);
            return Results.NoContent();
        }).RequirePermission("catalog.categories.manage");
    }
}
