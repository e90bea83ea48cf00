/*
 * Renders the list-exports page against a fake server that answers with two export files, then
 * clicks the page's buttons and checks the requests it sends and the JavaScript download it
 * starts.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using PrileNix.Client.Pages;
using PrileNix.Contracts.Lists;

namespace PrileNix.Client.Tests;

/// <summary>The /list-exports page: the user's exports, the linked one marked, download and delete.</summary>
public class ListExportsPageTests : ShellTest
{
    private static readonly ListExportFileDto Products = File("products.xlsx");
    private static readonly ListExportFileDto Invoices = File("invoices.csv");

    private static ListExportFileDto File(string name) =>
        new(Guid.NewGuid(), "sales.documents", name, ListExportFormat.Csv, name, 3, 120, DateTimeOffset.Now, DateTimeOffset.Now.AddHours(24));

    /// <summary>
    /// Every test starts with the listing answering Products and Invoices.
    /// </summary>
    public ListExportsPageTests() => Server.On("GET api/list-exports", new[] { Products, Invoices });

    private IRenderedComponent<ListExports> Open(string url)
    {
        Services.GetRequiredService<NavigationManager>().NavigateTo(url);
        var cut = Render<ListExports>();
        // The rows appear after an asynchronous load, so the helper waits until both are rendered.
        cut.WaitForAssertion(() => Assert.Equal(2, cut.FindAll("tr.e-row").Count));
        return cut;
    }

    private static AngleSharp.Dom.IElement Row(IRenderedComponent<ListExports> cut, string name) =>
        cut.FindAll("tr.e-row").Single(r => r.TextContent.Contains(name));

    [Fact]
    public void The_linked_file_is_marked_and_a_row_downloads_its_file_under_its_name()
    {
        var cut = Open($"list-exports?file={Invoices.Id}");
        // The file named in the query string is the one shown in bold.
        Assert.Equal("invoices.csv", cut.Find("tr.e-row strong").TextContent);

        // The download is expected both to request this route and to call prilenix.downloadUrl.
        Server.On($"GET api/list-exports/{Products.Id}/file", "a;b");
        Row(cut, "products.xlsx").QuerySelector("button[aria-label='ListExports.Download']")!.Click();

        // The second argument of the JavaScript call is the file name the download is saved under.
        cut.WaitForAssertion(() => Assert.Equal("products.xlsx", JSInterop.Invocations["prilenix.downloadUrl"].Single().Arguments[1]));
        Assert.Contains(Server.Requests, r => r.Route == $"GET api/list-exports/{Products.Id}/file");
    }

    [Fact]
    public void Deleting_a_file_after_confirming_removes_it_from_the_list()
    {
        var cut = Open("list-exports");
        Server.On($"DELETE api/list-exports/{Products.Id}", new object());
        // After the delete, the page reloads the list, which now answers with only Invoices.
        Server.On("GET api/list-exports", new[] { Invoices });

        Row(cut, "products.xlsx").QuerySelector("button[aria-label='Common.Delete']")!.Click();
        // The delete is confirmed through the dialog's 'Common.Yes' button.
        cut.FindAll(".e-dialog button").Single(b => b.TextContent == "Common.Yes").Click();

        cut.WaitForAssertion(() => Assert.Contains("invoices.csv", Assert.Single(cut.FindAll("tr.e-row")).TextContent));
        Assert.Contains(Server.Requests, r => r.Route == $"DELETE api/list-exports/{Products.Id}");
    }
}
