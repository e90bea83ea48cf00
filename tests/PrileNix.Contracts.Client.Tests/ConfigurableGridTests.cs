/*
 * Drives ConfigurableGrid with list key docs against a fake server. The server serves a schema of
 * documents with a customer relation, and a layout of two columns sorted descending by customer
 * name with pages of ten. Its query route pages through 150 fixed rows by the request's Skip and
 * Take. Queries decodes every recorded query body, so each test can check what the grid asked for:
 * the first page, the next page from the pager, and the batches of a select-all.
 */
using System.Text.Json;
using PrileNix.Contracts.Api;
using PrileNix.Contracts.Client.Lists;
using PrileNix.Contracts.Lists;

namespace PrileNix.Contracts.Client.Tests;

public class ConfigurableGridTests : ClientTest
{
    // 150 documents, each with its customer one relation away.
    private static readonly List<Dictionary<string, object?>> Rows = Enumerable.Range(1, 150)
        .Select(i => new Dictionary<string, object?> { ["$id"] = Guid.NewGuid(), ["Number"] = $"D-{i:000}", ["Customer.Name"] = $"Cust {i}" })
        .ToList();

    public ConfigurableGridTests()
    {
        // Doc reaches Customer through its Customer relation, which is how the column path
        // Customer.Name resolves.
        var entities = new Dictionary<string, ListEntityDto>
        {
            ["Doc"] = new("E.Doc", [new("Number", "F.Number", ListFieldType.Text, null, null)], [new("Customer", "R.Customer", "Customer")]),
            ["Customer"] = new("E.Customer", [new("Name", "F.Name", ListFieldType.Text, null, null)], []),
        };
        // Two columns, a descending sort on the related name and ten rows per page are what the
        // first query must carry.
        var layout = new ListLayout("docs", [new("Number"), new("Customer.Name")], [new ListSort("Customer.Name", Descending: true)], PageSize: 10);
        Server.On("GET api/lists/docs/schema", _ => new ListSchemaDto("docs", "Docs.Title", "Doc", entities));
        Server.On("GET api/lists/docs/layouts", _ => new ListLayoutsResponse(layout, ListLayoutSource.Factory, layout, null, null, false, false));
        // Ignores the requested sort and columns and returns rows in fixed order, so the first row
        // is always the first document.
        Server.On("POST api/lists/docs/query", body =>
        {
            var query = JsonSerializer.Deserialize<ListQueryRequest>(body!, ApiJson.Options)!;
            // The total is always 150, so the pager can count pages. For example, Skip 10 with
            // Take 10 returns rows 11 to 20.
            return new { total = Rows.Count, rows = Rows.Skip(query.Skip).Take(query.Take) };
        });
    }

    private List<ListQueryRequest> Queries() => Server.Requests
        .Where(r => r.Route == "POST api/lists/docs/query")
        .Select(r => JsonSerializer.Deserialize<ListQueryRequest>(r.Body!, ApiJson.Options)!)
        .ToList();

    [Fact]
    public void Shows_the_first_page_asked_for_with_the_layouts_columns_sort_and_page_size()
    {
        var cut = Render<ConfigurableGrid>(p => p.Add(g => g.ListKey, "docs"));

        // Ten rows equals the layout's page size.
        cut.WaitForAssertion(() => Assert.Equal(10, cut.FindAll("tr.e-row").Count));
        Assert.Equal(["D-001", "Cust 1"], cut.FindAll("tr.e-row")[0].QuerySelectorAll("td.e-rowcell").Select(c => c.TextContent.Trim()));
        var query = Assert.Single(Queries());
        // The first page starts at 0 and takes one page of 10.
        Assert.Equal((0, 10), (query.Skip, query.Take));
        Assert.Equal(["Number", "Customer.Name"], query.Columns);
        // The grid sorts by the column's alias; the server is asked by the field path.
        Assert.Equal([new ListSort("Customer.Name", true)], query.Sort);
    }

    [Fact]
    public void The_pager_asks_the_server_for_the_next_page_and_counts_its_total()
    {
        var cut = Render<ConfigurableGrid>(p => p.Add(g => g.ListKey, "docs"));
        cut.WaitForAssertion(() => Assert.NotEmpty(cut.FindAll("tr.e-row")));

        // Clicks the numbered pager button for page 2.
        cut.FindAll(".e-pager button.e-numericitem").Single(b => b.TextContent == "2").Click();

        cut.WaitForAssertion(() => Assert.Equal("D-011", cut.Find("tr.e-row td.e-rowcell").TextContent.Trim()));
        // [^1] is the latest query, and page 2 at size 10 starts at 10.
        Assert.Equal((10, 10), (Queries()[^1].Skip, Queries()[^1].Take));
        // 150 items over pages of 10 gives 15 pages.
        Assert.Contains("Page 2 of 15 (150 items)", cut.Find(".e-pager").TextContent);
    }

    [Fact]
    public async Task Select_all_pages_through_the_server_up_to_the_limit()
    {
        var selection = new ListSelection();
        var cut = Render<ConfigurableGrid>(p => p.Add(g => g.ListKey, "docs").Add(g => g.Selection, selection));
        cut.WaitForAssertion(() => Assert.NotEmpty(cut.FindAll("tr.e-row")));

        // Asks for at most 120 rows. The call returns the server's total, not the number selected.
        var total = await cut.InvokeAsync(() => cut.Instance.SelectAllAsync(120));

        Assert.Equal(150, total);
        Assert.Equal(120, selection.Count);
        // Skip(1) drops the first-page query. The rest fetch in batches of at most 100 until 120
        // rows are reached: 100 from 0, then 20 from 100.
        Assert.Equal([(0, 100), (100, 20)], Queries().Skip(1).Select(q => (q.Skip, q.Take)));
    }
}
