using System.Net.Http.Json;
using PrileNix.Contracts.Api;
using PrileNix.Sales.Contracts;
using static PrileNix.Sales.Tests.SalesHost;

namespace PrileNix.Sales.Tests;

[Collection(SalesCollection.Name)]
public sealed class SmokeTests(SalesHost host)
{
    [Fact]
    public async Task Receipt()
    {
        var product = await host.ProductAsync("P1", 100m, 10);
        var id = await PostAsync(host.Admin, "/api/sales/documents", new DirectSaleRequest
        {
            Type = SalesDocumentType.Receipt, PointOfSaleId = host.PointOfSaleId,
            Lines = [new SalesOrderLineRequest { ProductId = product, Quantity = 2, NetPrice = 100m, VatCode = "S23" }],
        });
        var doc = await GetAsync<System.Text.Json.JsonElement>(host.Admin, $"/api/sales/documents/{id}");
        Assert.Fail(doc.ToString());
    }
}
