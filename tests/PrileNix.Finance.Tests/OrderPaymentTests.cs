/*
 * Covers money taken for an order and the Finance jobs, on the shared host. The payment test
 * follows one order: 50 paid in cash on a 100-net order, one advance invoice for that payment, a
 * refund checked against what is left, and the totals read again from the order's payments, the
 * payment's settlement and the sales order list. The theory runs each named job once and expects
 * it to succeed.
 */
using System.Net.Http.Json;
using System.Text.Json;
using PrileNix.Contracts.Api;
using PrileNix.Contracts.Jobs;
using PrileNix.Contracts.Lists;
using PrileNix.Finance.Contracts;
using PrileNix.Sales.Contracts;
using static PrileNix.Finance.Tests.FinanceHost;

namespace PrileNix.Finance.Tests;

/// <summary>Payments taken for an order, its advance invoice and refund, and the Finance jobs, through the host's HTTP API.</summary>
[Collection(FinanceCollection.Name)]
public sealed class OrderPaymentTests(FinanceHost host)
{
    [Fact]
    public async Task A_payment_for_an_order_gets_an_advance_invoice_and_a_refund_of_what_is_left()
    {
        var admin = await host.AdminAsync();
        // Registers are made once per host; this test uses only the cash one.
        var (cash, _) = await host.RegistersAsync(admin);
        var customer = await host.CustomerAsync(admin, "5213017228");
        // The warehouse of the first listed point, the same point the host took as PointOfSaleId.
        var warehouse = (await GetAsync<List<JsonElement>>(admin, "/api/sales/points-of-sale")).First().GetProperty("warehouseId").GetGuid();
        // One service at 100 net and 23% VAT, so the order total is 123.
        var order = await PostAsync(admin, "/api/sales/orders", new CreateSalesOrderRequest
        {
            CustomerId = customer, WarehouseId = warehouse, PointOfSaleId = host.PointOfSaleId, PaymentMethod = "Cash",
            Lines = [new SalesOrderLineRequest { ProductId = await host.ServiceAsync(admin, 100m), Quantity = 1, NetPrice = 100m, VatRate = 23m }],
        });

        // The returned id is the payment's own id, used below for the advance invoice, the refund
        // and the settlement lookup.
        var payable = await PostAsync(admin, $"/api/finance/orders/{order}/payments", new ReceiveOrderPaymentRequest { RegisterId = cash, Amount = 50m, Description = "Zaliczka" });
        var payments = await GetAsync<OrderPaymentsDto>(admin, $"/api/finance/orders/{order}/payments");
        // 123 total minus 50 paid leaves 73 to pay.
        Assert.Equal((123m, 50m, 73m), (payments.OrderTotal, payments.Paid, payments.ToPay));
        Assert.Equal(payable, Assert.Single(payments.Payments).Id);

        // The GET on the advance-invoice path must succeed before the invoice is issued.
        await OkAsync(admin.GetAsync($"/api/finance/order-payments/{payable}/advance-invoice"));
        await OkAsync(admin.PostAsJsonAsync($"/api/finance/order-payments/{payable}/advance-invoice", new IssueAdvanceInvoiceRequest(), ApiJson.Options));
        Assert.NotNull(Assert.Single((await GetAsync<OrderPaymentsDto>(admin, $"/api/finance/orders/{order}/payments")).Payments).AdvanceInvoiceId);
        // A second issue for the same payment is refused with 422.
        Assert.Equal((422, "advance_invoice_exists"), await RefusalAsync(admin.PostAsJsonAsync($"/api/finance/order-payments/{payable}/advance-invoice", new IssueAdvanceInvoiceRequest(), ApiJson.Options)));

        // 60 is more than the 50 paid, so the refund is refused.
        Assert.Equal((422, "order_payment_refund_exceeds"), await RefusalAsync(admin.PostAsJsonAsync($"/api/finance/order-payments/{payable}/refund", new RefundOrderPaymentRequest { RegisterId = cash, Amount = 60m }, ApiJson.Options)));
        await OkAsync(admin.PostAsJsonAsync($"/api/finance/order-payments/{payable}/refund", new RefundOrderPaymentRequest { RegisterId = cash, Amount = 20m }, ApiJson.Options));
        // The refund settles the payment: what is left of it can still be refunded.
        Assert.Equal(30m, (await GetAsync<SettlementDto>(admin, $"/api/finance/settlements/{payable}")).Remaining);
        // The order's payments, the payment's remaining and the order list count the refund.
        payments = await GetAsync<OrderPaymentsDto>(admin, $"/api/finance/orders/{order}/payments");
        // 50 paid minus the 20 refunded leaves 30 paid; 123 − 30 gives 93 to pay, and 30 of the
        // payment remains.
        Assert.Equal((30m, 93m, 30m), (payments.Paid, payments.ToPay, Assert.Single(payments.Payments).Remaining));
        // The list below is filtered by the order's number, read here.
        var number = (await GetAsync<JsonElement>(admin, $"/api/sales/orders/{order}")).GetProperty("number").GetString();
        var list = await PostAsync<ListQueryRequest, ListQueryResponse>(admin, "/api/lists/sales.orders/query", new ListQueryRequest
        {
            Columns = ["Paid", "ToPay"], Filter = new ListFilter { Path = "Number", Operator = "equal", Value = number },
        });
        var row = Assert.Single(list!.Rows);
        // List cells are returned as JSON values, so each is turned to text and parsed as a
        // decimal.
        Assert.Equal((30m, 93m), (decimal.Parse(row["Paid"]!.ToString()!), decimal.Parse(row["ToPay"]!.ToString()!)));
    }

    /// <summary>
    /// One case per job key.
    /// </summary>
    [Theory]
    [InlineData("finance.advance-invoices")]
    [InlineData("finance.sales-payments")]
    public async Task The_finance_jobs_run(string job)
    {
        var run = await RunJobAsync(await host.AdminAsync(), job);
        // On failure, the message shows the run's status, summary and log.
        Assert.True(run.Status == JobRunStatus.Succeeded, $"{run.Status}: {run.Summary} {run.Log}");
    }
}
