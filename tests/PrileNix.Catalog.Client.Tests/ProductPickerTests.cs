/*
 * Tests the catalog client's product picker against a fake server. The constructor registers the
 * catalog plugin and a signed-in user, and gives canned answers for the product list's schema,
 * layouts and query and for the categories and units. A pick is requested through IProductPicker
 * and shown by ProductPickerHost. It ends with a result when products are added, and with null on
 * cancel, on a newer request, or when no host is rendered. Buttons are found by text equal to
 * their keys, such as "Catalog.Picker.Add".
 */
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using PrileNix.Catalog.Client.Picker;
using PrileNix.Catalog.Contracts;
using PrileNix.Contracts.Api;
using PrileNix.Contracts.Client.Tests;
using PrileNix.Contracts.Forms;
using PrileNix.Contracts.Lists;

namespace PrileNix.Catalog.Client.Tests;

public class ProductPickerTests : ClientTest
{
    /// <summary>
    /// The ids are new on each run; the query rows carry them as "$id", and the result is compared
    /// against Screws.
    /// </summary>
    private static readonly Guid Nails = Guid.NewGuid(), Screws = Guid.NewGuid();

    public ProductPickerTests()
    {
        AddAuthorization().SetAuthorized("clerk");
        new CatalogClientPlugin().Configure(Services);
        var entities = new Dictionary<string, ListEntityDto>
        {
            ["Product"] = new("E.Product", [new("Code", "F.Code", ListFieldType.Text, null, null), new("Name", "F.Name", ListFieldType.Text, null, null)], []),
        };
        var layout = new ListLayout("catalog.products", [new("Code"), new("Name")], [], PageSize: 10);
        Server.On("GET api/lists/catalog.products/schema", _ => new ListSchemaDto("catalog.products", "Catalog.Products", "Product", entities));
        Server.On("GET api/lists/catalog.products/layouts", _ => new ListLayoutsResponse(layout, ListLayoutSource.Factory, layout, null, null, false, false));
        // Both rows carry "$id", the layout's Code and Name columns, and a UnitCode that the
        // layout does not show.
        Server.On("POST api/lists/catalog.products/query", _ => new
        {
            total = 2,
            rows = new[]
            {
                new Dictionary<string, object?> { ["$id"] = Nails, ["Code"] = "N-1", ["Name"] = "Nails", ["UnitCode"] = "kg" },
                new Dictionary<string, object?> { ["$id"] = Screws, ["Code"] = "S-1", ["Name"] = "Screws", ["UnitCode"] = "pcs" },
            },
        });
        Server.On("GET api/catalog/categories", _ => new List<CategoryDto>());
        Server.On("GET api/dictionaries/units/options", _ => new List<FormOptionDto>());
    }

    [Fact]
    public async Task Without_a_host_a_pick_ends_at_once_with_nothing()
    {
        // No ProductPickerHost is rendered, so the pick should complete with null; WaitAsync fails
        // the test after five seconds if it does not.
        Assert.Null(await Services.GetRequiredService<IProductPicker>().PickAsync(new ProductPickerOptions()).WaitAsync(TimeSpan.FromSeconds(5)));
    }

    [Fact]
    public async Task The_host_returns_the_chosen_products_with_their_quantities()
    {
        var cut = Render<ProductPickerHost>();
        Task<ProductPick> pick = null!;
        // PickAsync is called through the renderer's dispatcher, and its task is kept so it can be
        // awaited after the clicks.
        await cut.InvokeAsync(() => { pick = Services.GetRequiredService<IProductPicker>().PickAsync(new ProductPickerOptions()); });
        // The rows arrive asynchronously from the fake query, so the test waits until both are
        // rendered.
        cut.WaitForAssertion(() => Assert.Equal(2, cut.FindAll("tr.e-row").Count));

        // Ticking the second row chooses Screws, and the quantity "3" typed in the chosen panel
        // becomes 3m.
        cut.FindAll("tr.e-row")[1].QuerySelector("input[type=checkbox]")!.Change(true);
        cut.Find("aside.app-picker-chosen input").Change("3");
        cut.FindAll("button").Single(b => b.TextContent == "Catalog.Picker.Add").Click();

        var result = await pick.WaitAsync(TimeSpan.FromSeconds(5));
        // The result holds only Screws with quantity 3, and IncreaseExisting stays false because
        // nothing set it.
        Assert.Equal([new PickedProduct(Screws, "S-1", "Screws", 3m)], result!.Products);
        Assert.False(result.IncreaseExisting);
    }

    [Fact]
    public async Task Cancel_and_a_newer_request_each_end_the_open_pick_with_nothing()
    {
        var cut = Render<ProductPickerHost>();
        var picker = Services.GetRequiredService<IProductPicker>();
        Task<ProductPick> first = null!, second = null!;
        await cut.InvokeAsync(() => { first = picker.PickAsync(new ProductPickerOptions()); });
        await cut.InvokeAsync(() => { second = picker.PickAsync(new ProductPickerOptions()); });
        // The second request ends the first pick with null while the second pick stays open.
        Assert.Null(await first.WaitAsync(TimeSpan.FromSeconds(5)));

        cut.FindAll("button").Single(b => b.TextContent == "Common.Cancel").Click();
        // Cancel ends the remaining open pick with null.
        Assert.Null(await second.WaitAsync(TimeSpan.FromSeconds(5)));
    }
}
