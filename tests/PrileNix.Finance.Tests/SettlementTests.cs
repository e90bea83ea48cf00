using System.Net.Http.Json;
using PrileNix.Contracts.Api;
using PrileNix.Finance.Contracts;
using PrileNix.Sales.Contracts;
using static PrileNix.Finance.Tests.FinanceHost;

namespace PrileNix.Finance.Tests;

/// <summary>Settlements, compensations and their statistics through the host's HTTP API.</summary>
[Collection(FinanceCollection.Name)]
public sealed class SettlementTests(FinanceHost host)
{
    [Fact]
    public async Task An_issued_invoice_becomes_an_open_receivable_of_its_customer()
    {
        var admin = await host.AdminAsync();
        var customer = await host.CustomerAsync(admin);
        var invoice = await host.SellAsync(admin, customer, 100m);

        var settlement = await GetAsync<SettlementDto>(admin, $"/api/finance/settlements/source/{invoice}");
        Assert.Equal((SettlementKind.Receivable, SettlementSource.SalesDocument, customer, 123m, 123m, SettlementStatus.Open),
            (settlement.Kind, settlement.Source, settlement.CustomerId, settlement.Amount, settlement.Remaining, settlement.Status));
        Assert.Contains(await GetAsync<List<SettlementDto>>(admin, $"/api/finance/settlements/customer/{customer}"), s => s.Id == settlement.Id);
    }
}
