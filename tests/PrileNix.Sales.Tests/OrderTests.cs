/*
 * Runs sales orders through confirmation with stock reservation, shipment, invoicing and
 * cancellation over the shared host's HTTP API, and also checks the credit limit and the sales
 * stats. Order builds every order the same way: one line at net 50 under VAT code 23, reserved in
 * the host's warehouse and paid by transfer, so each unit is 61.50 gross. Each test creates its
 * own product with a fixed stock. The reservation tests rely on that stock being held by earlier
 * orders in the same test.
 */
using System.Net.Http.Json;
using PrileNix.Contracts.Api;
using PrileNix.Sales.Contracts;
using static PrileNix.Sales.Tests.SalesHost;

namespace PrileNix.Sales.Tests;

/// <summary>Orders with reservations, their shipment and invoice, and the stats over them.</summary>
[Collection(SalesCollection.Name)]
public sealed class OrderTests(SalesHost host)
{
    /// <summary>
    /// Both ReserveStock and Reserve are set, so confirming the order reserves the line's quantity.
    /// </summary>
    private CreateSalesOrderRequest Order(Guid customer, Guid product, decimal quantity) => new()
    {
        CustomerId = customer, WarehouseId = host.WarehouseId, PointOfSaleId = host.PointOfSaleId, ReserveStock = true, PaymentMethod = "Transfer",
        Lines = [new SalesOrderLineRequest { ProductId = product, Quantity = quantity, NetPrice = 50m, VatCode = "23", Reserve = true }],
    };

    [Fact]
    public async Task An_order_confirmed_with_a_reservation_is_shipped_and_invoiced()
    {
        var product = await host.ProductAsync("OR1", 50m, stock: 10);
        var customer = await host.CustomerAsync("Buyer OR");
        var id = await PostAsync(host.Admin, "/api/sales/orders", Order(customer, product, 4));

        // Indefinite sets no end date for the hold; 4 of the 10 in stock can be held, so the
        // reservation is Satisfied.
        var reservation = await SendAsync<OrderReservationDto>(host.Admin.PostAsJsonAsync($"/api/sales/orders/{id}/confirm",
            new ConfirmSalesOrderRequest { Mode = ReservationMode.Indefinite }, ApiJson.Options));
        Assert.Equal((ReservationMode.Indefinite, OrderReservationState.Satisfied), (reservation.Mode, reservation.State));
        Assert.Equal(SalesOrderStatus.Confirmed, (await GetAsync<SalesOrderDto>(host.Admin, $"/api/sales/orders/{id}")).Status);

        // An empty request ships all 4 ordered units, which closes the order.
        var shipped = await SendAsync<OrderShipmentResult>(host.Admin.PostAsJsonAsync($"/api/sales/orders/{id}/ship", new ShipSalesOrderRequest(), ApiJson.Options));
        Assert.True(shipped.Completed);
        var order = await GetAsync<SalesOrderDto>(host.Admin, $"/api/sales/orders/{id}");
        Assert.Equal((SalesOrderStatus.Closed, 4m), (order.Status, Assert.Single(order.Lines).ShippedQuantity));
        // The shipment records the stock movement that the ship call returned.
        Assert.Equal(shipped.MovementId, Assert.Single(order.Shipments).MovementId);

        var invoice = await PostAsync(host.Admin, $"/api/sales/orders/{id}/invoice", new IssueDocumentRequest { Type = SalesDocumentType.Invoice });
        var document = await GetAsync<SalesDocumentDetailDto>(host.Admin, $"/api/sales/documents/{invoice}");
        // 4 × 61.50 = 246 gross, and the invoice carries the order's number.
        Assert.Equal((order.Number, 246m), (document.OrderNumber, document.GrossTotal));
        // Invoicing moves the order from Closed to Invoiced.
        Assert.Equal(SalesOrderStatus.Invoiced, (await GetAsync<SalesOrderDto>(host.Admin, $"/api/sales/orders/{id}")).Status);
        Assert.Contains(await GetAsync<List<SalesOrderDto>>(host.Admin, "/api/sales/orders"), o => o.Id == id);
        Assert.Contains(await GetAsync<List<CustomerOrderDto>>(host.Admin, $"/api/sales/customers/{customer}/orders"), o => o.Id == id);

        // An invoiced order is invoiced once.
        Assert.Equal(422, (await RefusedAsync(host.Admin.PostAsJsonAsync($"/api/sales/orders/{id}/invoice", new IssueDocumentRequest { Type = SalesDocumentType.Invoice }, ApiJson.Options))).Status);
    }

    [Fact]
    public async Task A_reservation_held_until_a_day_is_extended_released_and_a_cancelled_order_leaves_its_stock_to_the_next()
    {
        var product = await host.ProductAsync("OR2", 50m, stock: 3);
        var customer = await host.CustomerAsync("Buyer OR2");
        // Takes all 3 units in stock.
        var first = await PostAsync(host.Admin, "/api/sales/orders", Order(customer, product, 3));
        // Seven days ahead, so the date is still in the future at confirmation.
        var until = DateOnly.FromDateTime(DateTime.Today).AddDays(7);
        await OkAsync(host.Admin.PostAsJsonAsync($"/api/sales/orders/{first}/confirm", new ConfirmSalesOrderRequest { Mode = ReservationMode.Until, Until = until }, ApiJson.Options));
        // Extending moves the end date by another week, while the mode stays Until.
        var extended = await SendAsync<OrderReservationDto>(host.Admin.PostAsJsonAsync($"/api/sales/orders/{first}/reservation/extend", new ExtendReservationRequest { Until = until.AddDays(7) }, ApiJson.Options));
        Assert.Equal((ReservationMode.Until, until.AddDays(7)), (extended.Mode, extended.Until));
        // The date until − 30 days is 23 days before today, so it is refused as past.
        Assert.Equal("order_reservation_until_past", (await RefusedAsync(host.Admin.PostAsJsonAsync($"/api/sales/orders/{first}/reservation/extend",
            new ExtendReservationRequest { Until = until.AddDays(-30) }, ApiJson.Options))).Code);

        // All 3 are held by the first order, so the second is short.
        var second = await PostAsync(host.Admin, "/api/sales/orders", Order(customer, product, 2));
        var state = await SendAsync<OrderReservationDto>(host.Admin.PostAsJsonAsync($"/api/sales/orders/{second}/confirm", new ConfirmSalesOrderRequest { Mode = ReservationMode.Indefinite }, ApiJson.Options));
        // The second order wants 2 and none are free, so 2 are missing.
        Assert.Equal((OrderReservationState.NeedsMore, 2m), (state.State, Assert.Single(state.Shortages).Missing));

        // Release ends the first order's hold, leaving its reservation Idle, before the order is
        // cancelled.
        state = await SendAsync<OrderReservationDto>(host.Admin.PostAsJsonAsync($"/api/sales/orders/{first}/reservation/release", new ReleaseReservationRequest(), ApiJson.Options));
        Assert.Equal(OrderReservationState.Idle, state.State);
        await OkAsync(host.Admin.PostAsync($"/api/sales/orders/{first}/cancel", null));
        Assert.Equal(SalesOrderStatus.Cancelled, (await GetAsync<SalesOrderDto>(host.Admin, $"/api/sales/orders/{first}")).Status);
        // With the first order's 3 units free again, completing the second order's reservation
        // holds its 2.
        state = await SendAsync<OrderReservationDto>(host.Admin.PostAsync($"/api/sales/orders/{second}/reservation/complete", null));
        Assert.Equal(OrderReservationState.Satisfied, state.State);
    }

    [Fact]
    public async Task An_order_is_refused_for_an_unknown_customer_over_the_credit_limit_and_without_permissions()
    {
        var product = await host.ProductAsync("OR3", 50m, stock: 100);
        // A random customer id is refused with a specific error code.
        Assert.Equal("customer_unknown", (await RefusedAsync(host.Admin.PostAsJsonAsync("/api/sales/orders", Order(Guid.NewGuid(), product, 1), ApiJson.Options))).Code);

        var limited = await PostAsync(host.Admin, "/api/sales/customers", new SaveCustomerRequest { Name = "Limited", TaxId = "5260250274", CreditLimit = 100m });
        var id = await PostAsync(host.Admin, "/api/sales/orders", Order(limited, product, 10));
        // 615 gross over a limit of 100: refused to a clerk, passed with the override permission (the administrator's).
        var (_, clerk) = await host.UserAsync("order-clerk", SalesPermissions.ViewOrders, SalesPermissions.ManageOrders);
        Assert.Equal("customer_credit_limit_exceeded", (await RefusedAsync(clerk.PostAsJsonAsync($"/api/sales/orders/{id}/confirm", new ConfirmSalesOrderRequest(), ApiJson.Options))).Code);
        await OkAsync(host.Admin.PostAsJsonAsync($"/api/sales/orders/{id}/confirm", new ConfirmSalesOrderRequest(), ApiJson.Options));

        var (_, viewer) = await host.UserAsync("order-viewer", SalesPermissions.ViewOrders);
        // The viewer can read the order, so the 403s below come from the missing manage
        // permission.
        await GetAsync<SalesOrderDto>(viewer, $"/api/sales/orders/{id}");
        Assert.Equal(403, (await RefusedAsync(viewer.PostAsJsonAsync("/api/sales/orders", Order(limited, product, 1), ApiJson.Options))).Status);
        // Shipping also needs the manage permission.
        Assert.Equal(403, (await RefusedAsync(viewer.PostAsJsonAsync($"/api/sales/orders/{id}/ship", new ShipSalesOrderRequest(), ApiJson.Options))).Status);
    }

    [Fact]
    public async Task The_credit_limit_counts_the_confirmed_order_once_and_the_other_open_orders_in_full()
    {
        var product = await host.ProductAsync("OR4", 50m, stock: 100);
        var limited = await PostAsync(host.Admin, "/api/sales/customers", new SaveCustomerRequest { Name = "Limited 700", CreditLimit = 700m });
        var (_, clerk) = await host.UserAsync("credit-clerk", SalesPermissions.ViewOrders, SalesPermissions.ManageOrders);
        // 615 gross under a limit of 700 passes; another 123 on top of it does not.
        var first = await PostAsync(host.Admin, "/api/sales/orders", Order(limited, product, 10));
        // 615 of the 700 limit leaves 85, so the first confirmation passes.
        await OkAsync(clerk.PostAsJsonAsync($"/api/sales/orders/{first}/confirm", new ConfirmSalesOrderRequest(), ApiJson.Options));
        var second = await PostAsync(host.Admin, "/api/sales/orders", Order(limited, product, 2));
        // The confirmed 615 plus the second order's own 2 × 61.50 = 123 makes 738, which is over
        // 700.
        Assert.Equal("customer_credit_limit_exceeded", (await RefusedAsync(clerk.PostAsJsonAsync($"/api/sales/orders/{second}/confirm", new ConfirmSalesOrderRequest(), ApiJson.Options))).Code);
    }

    [Fact]
    public async Task Stats_sum_the_period_sales_and_count_orders_by_status()
    {
        var product = await host.ProductAsync("ST1", 100m, stock: 5);
        var customer = await host.CustomerAsync("Buyer ST");
        // Left unconfirmed, this order is counted under Draft.
        await PostAsync(host.Admin, "/api/sales/orders", Order(customer, product, 1));
        // A direct sale with no type given; its net 100 feeds the period totals and the product
        // ranking.
        await PostAsync(host.Admin, "/api/sales/documents", new DirectSaleRequest
        {
            PointOfSaleId = host.PointOfSaleId, Lines = [new SalesOrderLineRequest { ProductId = product, Quantity = 1, NetPrice = 100m, VatCode = "23" }],
        });

        var statuses = await GetAsync<List<OrderStatusCountDto>>(host.Admin, "/api/sales/stats/orders-by-status");
        // At least one, since orders from other tests are counted too.
        Assert.Contains(statuses, s => s.Status == SalesOrderStatus.Draft && s.Count >= 1);
        var sales = await SendAsync<SalesStatsResponse>(host.Admin.PostAsJsonAsync("/api/sales/stats/sales", new SalesStatsRequest("this-month"), ApiJson.Options));
        // Only lower bounds are checked, as the month also holds sales from other tests.
        Assert.True(sales.Current is { Documents: > 0, Net: >= 100m });
        // The top 50 products for this month must include the one sold here.
        var ranking = await SendAsync<SalesRankingResponse>(host.Admin.PostAsJsonAsync("/api/sales/stats/ranking",
            new SalesRankingRequest("this-month", SalesRankingSubject.Products, Top: 50), ApiJson.Options));
        Assert.Contains(ranking.Items, i => i.Id == product && i.Net >= 100m);
        // An unknown period name is refused with 422.
        Assert.Equal(422, (await RefusedAsync(host.Admin.PostAsJsonAsync("/api/sales/stats/sales", new SalesStatsRequest("someday"), ApiJson.Options))).Status);
    }
}
