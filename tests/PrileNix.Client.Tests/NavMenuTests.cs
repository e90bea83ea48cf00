using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using PrileNix.Client.Layout;
using PrileNix.Contracts.Api;
using PrileNix.Contracts.Client;

namespace PrileNix.Client.Tests;

/// <summary>The shell's menu, built from the groups and items the shell and the plugins register.</summary>
public class NavMenuTests : ShellTest
{
    [Fact]
    public void The_menu_shows_the_registered_items_the_user_may_open_grouped_and_in_order()
    {
        // As Program.cs: the shell's groups and one core admin item; as a plugin's Configure: its items.
        Services.AddMenuGroup(new MenuGroupDefinition(Extensibility.AdministrationMenuGroup, "Menu.Administration", 100));
        Services.AddMenuGroup(new MenuGroupDefinition(Extensibility.SalesMenuGroup, "Menu.Sales", 20));
        Services.AddMenuGroup(new MenuGroupDefinition(Extensibility.InventoryMenuGroup, "Menu.Inventory", 30));
        Services.AddMenuItem(new MenuItemDefinition(Extensibility.AdministrationMenuGroup, "Users.Title", "admin/users", 20, "core.users.manage"));
        Services.AddMenuItem(new MenuItemDefinition("sales", "Sales.Customers", "sales/customers", 30, "sales.orders.view"));
        Services.AddMenuItem(new MenuItemDefinition("sales", "Sales.Orders", "sales/orders", 10, "sales.orders.view"));
        Services.AddMenuItem(new MenuItemDefinition("sales", "Sales.PointsOfSale", "sales/points-of-sale", 71, "sales.points.manage"));
        Services.AddMenuItem(new MenuItemDefinition("inventory", "Inventory.Stock", "inventory/stock", 10, "inventory.view"));

        // A session restored from storage, for a user holding two of the permissions.
        JSInterop.Setup<string?>("localStorage.getItem", "prilenix.auth")
            .SetResult(JsonSerializer.Serialize(new TokenResponse("access", "refresh", DateTimeOffset.UtcNow.AddHours(1)), ApiJson.Options));
        Server.On("GET api/auth/me", new UserInfo(Guid.NewGuid(), "ann", ["sales"], ["sales.orders.view", "core.users.manage"]));

        var cut = Render<NavMenu>();

        cut.WaitForAssertion(() => Assert.Equal(["Menu.Sales", "Menu.Administration"],
            cut.FindAll("button.app-nav-group > span:first-child").Select(e => e.TextContent)));
        Assert.Equal(["sales/orders", "sales/customers", "admin/users"],
            cut.FindAll("a.app-nav-link").Select(a => a.GetAttribute("href")).Where(h => h is not "" and not "changelog"));
    }
}
