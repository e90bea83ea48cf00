/*
 * Runs the assistant's MCP endpoint end to end through the SDK's client. Each test seeds data
 * through the shared host, gets a personal token from the auth API, and connects over streamable
 * HTTP with that token as a bearer header. The first test checks that the listed tools follow the
 * user's permissions and that the token is refused on another route. The second test runs the
 * draft tool as the admin and reads its JSON reply.
 */
using System.Net.Http.Json;
using ModelContextProtocol;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;
using PrileNix.Contracts.Api;
using PrileNix.Sales.Contracts;
using static PrileNix.Sales.Tests.SalesHost;

namespace PrileNix.Sales.Tests;

/// <summary>The assistant's endpoint /api/ai/mcp, reached by the SDK's own client with a personal token.</summary>
[Collection(SalesCollection.Name)]
public sealed class McpTests(SalesHost host)
{
    [Fact]
    public async Task A_personal_token_lists_the_tools_the_user_may_run_and_finds_a_customer_but_opens_nothing_else()
    {
        var customer = await host.CustomerAsync("Zefirek Mcp Sp. z o.o.");
        // The user holds only ViewOrders, and the assertions below expect that to list
        // find_customers but not create_invoice_draft.
        var (_, user) = await host.UserAsync("assistant", SalesPermissions.ViewOrders);
        var token = (await SendAsync<CreatedPersonalToken>(user.PostAsJsonAsync("/api/auth/me/tokens", new CreatePersonalTokenRequest { Name = "Assistant" }, ApiJson.Options))).Token;

        var http = host.Host.CreateClient();
        // The transport is given the host's own client, so the SDK's requests reach the in-process
        // test server.
        await using var mcp = await McpClient.CreateAsync(new HttpClientTransport(new HttpClientTransportOptions
        {
            Endpoint = new Uri(http.BaseAddress!, "/api/ai/mcp"), TransportMode = HttpTransportMode.StreamableHttp,
            AdditionalHeaders = new Dictionary<string, string> { ["Authorization"] = "Bearer " + token },
        }, http));

        var tools = (await mcp.ListToolsAsync()).Select(t => t.Name).ToList();
        Assert.Contains("find_customers", tools);
        Assert.DoesNotContain("create_invoice_draft", tools);

        var found = await mcp.CallToolAsync("find_customers", new Dictionary<string, object?> { ["text"] = "zefirek" });
        // The reply must be exactly one text block, and that text is passed as the assertion
        // message so a failing call shows what the tool said.
        var text = Assert.IsType<TextContentBlock>(Assert.Single(found.Content)).Text;
        Assert.True(found.IsError is not true, text);
        Assert.Contains(customer.ToString(), text);
        // Besides the id, the reply must carry the customer's path under sales/customers.
        Assert.Contains($"sales/customers/{customer}", text);

        // A missing argument goes back as the tool's error; a tool the user lacks is not there to call.
        var missing = await mcp.CallToolAsync("find_customers", new Dictionary<string, object?>());
        // Comparing a tuple checks the error flag and the exact message in one assertion.
        Assert.Equal((true, "'text' is required."), (missing.IsError, Assert.IsType<TextContentBlock>(Assert.Single(missing.Content)).Text));
        // A tool missing from the list fails as a protocol exception, not as a result flagged
        // IsError.
        await Assert.ThrowsAsync<McpProtocolException>(() => mcp.CallToolAsync("create_invoice_draft", new Dictionary<string, object?>()).AsTask());

        // The token opens only the assistant's endpoint.
        http.DefaultRequestHeaders.Authorization = new("Bearer", token);
        // The same token sent to an admin route must get 401.
        Assert.Equal(401, (await RefusedAsync(http.GetAsync("/api/admin/users"))).Status);
    }

    [Fact]
    public async Task The_assistant_prepares_an_invoice_draft_and_reads_it_back()
    {
        var customer = await host.CustomerAsync("Szkic Mcp Sp. z o.o.");
        var product = await host.ProductAsync("MCP-DRAFT", 100m);
        // The token is issued to the admin, so create_invoice_draft is available here.
        var token = (await SendAsync<CreatedPersonalToken>(host.Admin.PostAsJsonAsync("/api/auth/me/tokens", new CreatePersonalTokenRequest { Name = "Assistant drafts" }, ApiJson.Options))).Token;

        var http = host.Host.CreateClient();
        await using var mcp = await McpClient.CreateAsync(new HttpClientTransport(new HttpClientTransportOptions
        {
            Endpoint = new Uri(http.BaseAddress!, "/api/ai/mcp"), TransportMode = HttpTransportMode.StreamableHttp,
            AdditionalHeaders = new Dictionary<string, string> { ["Authorization"] = "Bearer " + token },
        }, http));

        var created = await mcp.CallToolAsync("create_invoice_draft", new Dictionary<string, object?>
        {
            ["customerId"] = customer.ToString(),
            ["lines"] = new[] { new Dictionary<string, object?> { ["productId"] = product.ToString(), ["quantity"] = 1 } },
        });
        var text = Assert.IsType<TextContentBlock>(Assert.Single(created.Content)).Text;
        Assert.True(created.IsError is not true, text);
        var data = System.Text.Json.JsonDocument.Parse(text).RootElement.GetProperty("data");
        // The draft read back inside the reply must carry the id the tool returned as draftId.
        Assert.Equal(data.GetProperty("draftId").GetGuid(), data.GetProperty("draft").GetProperty("id").GetGuid());
    }
}
