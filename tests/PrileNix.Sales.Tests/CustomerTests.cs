/*
 * Drives customers, customer groups and points of sale through the sales HTTP API of the shared
 * SalesHost, using its static PostAsync, GetAsync, OkAsync and RefusedAsync helpers. Each test
 * creates its own records with the administrator client and reads them back. Assertions on lists
 * use Contains, because records from other tests may be listed too. Permission checks use clients
 * from host.UserAsync that hold only the named permissions, and expect 403 where the manage
 * permission is missing.
 */
using System.Net.Http.Json;
using PrileNix.Contracts.Api;
using PrileNix.Inventory.Contracts;
using PrileNix.Sales.Contracts;
using static PrileNix.Sales.Tests.SalesHost;

namespace PrileNix.Sales.Tests;

/// <summary>Customers, their groups and the points of sale through the host's HTTP API.</summary>
[Collection(SalesCollection.Name)]
public sealed class CustomerTests(SalesHost host)
{
    [Fact]
    public async Task A_customer_created_in_a_group_takes_its_terms_keeps_contacts_and_addresses_and_is_updated()
    {
        var admin = host.Admin;
        // The group carries a 30-day term and a 5% discount that a customer placed in it should
        // inherit.
        var group = await PostAsync(admin, "/api/sales/customer-groups", new SaveCustomerGroupRequest { Code = "VIP", Name = "VIP", PaymentTermDays = 30, DiscountPercent = 5 });
        var id = await PostAsync(admin, "/api/sales/customers", new SaveCustomerRequest { Name = "Acme", TaxId = "7740001454", City = "Gdańsk", GroupId = group });
        await PostAsync(admin, $"/api/sales/customers/{id}/contacts", new SaveCustomerContactRequest { Name = "Jan Kowalski", Email = "jan@acme.test" });
        await PostAsync(admin, $"/api/sales/customers/{id}/addresses", new SaveDeliveryAddressRequest { Name = "Store", Street = "Portowa 3", PostalCode = "81-001", City = "Gdynia", IsDefault = true });

        var customer = await GetAsync<CustomerDto>(admin, $"/api/sales/customers/{id}");
        // The customer shows the group and the group's 30 days and 5%, although the request set no
        // terms of its own.
        Assert.Equal(("Acme", group, 30, 5m), (customer.Name, customer.GroupId!.Value, customer.PaymentTermDays, customer.DiscountPercent));
        // The card is the customer together with its contacts and delivery addresses; each list
        // holds exactly the one entry added above.
        var card = await GetAsync<CustomerCardDto>(admin, $"/api/sales/customers/{id}/card");
        Assert.Equal("Jan Kowalski", Assert.Single(card.Contacts).Name);
        Assert.Equal(("Gdynia", true), (Assert.Single(card.DeliveryAddresses).City, card.DeliveryAddresses[0].IsDefault));
        // A CustomerCount of 1 counts only the customer just created in the new VIP group.
        Assert.Contains(await GetAsync<List<CustomerGroupDto>>(admin, "/api/sales/customer-groups"), g => g.Id == group && g.CustomerCount == 1);

        // A term keyed in by hand stops inheriting the group's.
        var update = SaveCustomerRequest.From(customer);
        (update.Name, update.PaymentTermDays) = ("Acme S.A.", 7);
        // The update was built from the customer as read, via From, so only the name and the term
        // differ from what is stored.
        await OkAsync(admin.PutAsJsonAsync($"/api/sales/customers/{id}", update, ApiJson.Options));
        customer = await GetAsync<CustomerDto>(admin, $"/api/sales/customers/{id}");
        // The term is now the entered 7, while the untouched discount still follows the group's
        // 5%.
        Assert.Equal(("Acme S.A.", 7, 5m), (customer.Name, customer.PaymentTermDays, customer.DiscountPercent));
        Assert.Contains(await GetAsync<List<CustomerDto>>(admin, "/api/sales/customers"), c => c.Id == id && c.Name == "Acme S.A.");
    }

    [Fact]
    public async Task A_customer_is_refused_without_a_name_or_role_with_an_unknown_group_and_without_the_manage_permission()
    {
        // An empty name is refused as a bad request.
        Assert.Equal(400, (await RefusedAsync(host.Admin.PostAsJsonAsync("/api/sales/customers", new SaveCustomerRequest { Name = "" }, ApiJson.Options))).Status);
        // Turning IsRecipient off with no other flag set leaves the customer without a role, which
        // is refused with 400.
        Assert.Equal(400, (await RefusedAsync(host.Admin.PostAsJsonAsync("/api/sales/customers", new SaveCustomerRequest { Name = "No role", IsRecipient = false }, ApiJson.Options))).Status);
        // A GroupId that matches no group is refused with a specific error code, not just a
        // status.
        Assert.Equal("customer_group_unknown", (await RefusedAsync(host.Admin.PostAsJsonAsync("/api/sales/customers", new SaveCustomerRequest { Name = "X", GroupId = Guid.NewGuid() }, ApiJson.Options))).Code);
        await PostAsync(host.Admin, "/api/sales/customer-groups", new SaveCustomerGroupRequest { Code = "DUP", Name = "A" });
        // Group codes are unique: a second DUP is refused even with a different name.
        Assert.Equal("customer_group_code_taken", (await RefusedAsync(host.Admin.PostAsJsonAsync("/api/sales/customer-groups", new SaveCustomerGroupRequest { Code = "DUP", Name = "B" }, ApiJson.Options))).Code);

        var (_, viewer) = await host.UserAsync("viewer", SalesPermissions.ViewOrders);
        // The viewer may list customers, which shows that the 403 below comes from the missing
        // manage permission and not from a lack of read access.
        await GetAsync<List<CustomerDto>>(viewer, "/api/sales/customers");
        Assert.Equal(403, (await RefusedAsync(viewer.PostAsJsonAsync("/api/sales/customers", new SaveCustomerRequest { Name = "Y" }, ApiJson.Options))).Status);
        Assert.Equal(404, (await RefusedAsync(host.Admin.GetAsync($"/api/sales/customers/{Guid.NewGuid()}"))).Status);
    }

    [Fact]
    public async Task A_point_of_sale_is_created_on_the_setup_warehouse_given_to_a_user_and_listed_as_theirs()
    {
        var admin = host.Admin;
        // A warehouse belongs to one point: the setup's is taken.
        Assert.Equal("warehouse_of_other_point", (await RefusedAsync(admin.PostAsJsonAsync("/api/sales/points-of-sale", new SavePointOfSaleRequest
        {
            Code = "KIOSK", Name = "Kiosk", WarehouseId = host.WarehouseId, WarehouseIds = [host.WarehouseId], UseCompanyAddress = true,
        }, ApiJson.Options))).Code);
        // A fresh warehouse from the inventory API, not tied to any point, for the new point.
        var warehouse = await PostAsync(admin, "/api/inventory/warehouses", new SaveWarehouseRequest { Code = "KIO", Name = "Kiosk store", UseCompanyAddress = true });
        var id = await PostAsync(admin, "/api/sales/points-of-sale", new SavePointOfSaleRequest
        {
            Code = "KIOSK", Name = "Kiosk", WarehouseId = warehouse, WarehouseIds = [warehouse], UseCompanyAddress = true, IsActive = true,
        });
        // The cashier holds only the view permission, which is enough to read its own points.
        var (user, client) = await host.UserAsync("cashier", SalesPermissions.ViewOrders);
        // Assigns the point to the user and makes it the default in one request.
        await OkAsync(admin.PutAsJsonAsync($"/api/sales/points-of-sale/of-user/{user}", new SaveUserPointsOfSaleRequest { PointIds = [id], DefaultId = id }, ApiJson.Options));

        var points = await GetAsync<UserPointsOfSaleDto>(admin, $"/api/sales/points-of-sale/of-user/{user}");
        Assert.Equal((id, (Guid?)id), (Assert.Single(points.PointIds), points.DefaultId));
        // The mine endpoint answers for the calling user, so the cashier's client sees just its
        // one point.
        Assert.Equal([id], (await GetAsync<List<PointOfSaleDto>>(client, "/api/sales/points-of-sale/mine")).Select(p => p.Id));
        var all = await GetAsync<List<PointOfSaleDto>>(admin, "/api/sales/points-of-sale");
        // The full list carries each point's assigned users.
        Assert.Contains(all, p => p.Id == id && p.Code == "KIOSK" && p.Users.Any(u => u.UserId == user));
        Assert.Contains(await GetAsync<List<PointOfSaleUserDto>>(admin, "/api/sales/points-of-sale/users"), u => u.UserId == user);

        // A plain viewer may not create points.
        Assert.Equal(403, (await RefusedAsync(client.PostAsJsonAsync("/api/sales/points-of-sale", new SavePointOfSaleRequest { Code = "X", Name = "X", WarehouseId = host.WarehouseId }, ApiJson.Options))).Status);
    }
}
