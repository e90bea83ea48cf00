/*
 * Renders the users admin page against a fake API that has two users, two roles and one group, and
 * checks the rows it lists. It also fills the new-user dialog and checks the JSON body the page
 * posts. The constructor registers the three GET routes before any render. The save test registers
 * the users route again once the dialog is filled, so the reload after saving returns three users.
 * Rows are compared as trimmed cell texts, keyed by their first cell.
 */
using System.Text.Json;
using PrileNix.Client.Pages.Admin;
using PrileNix.Contracts.Api;

namespace PrileNix.Client.Tests;

/// <summary>The /admin/users page: the list from the server, and a new account saved back to it.</summary>
public class UsersPageTests : ShellTest
{
    /// <summary>
    /// Static, so every test sees the same ids. The first user holds this group's id, and its row
    /// must show the group's name rather than the id.
    /// </summary>
    private static readonly UserGroupDto Warehouse = new(Guid.NewGuid(), "Warehouse", null, 1, []);
    private static readonly UserAdminDto Ann = new(Guid.NewGuid(), "ann", "ann@example.com", ["admin"], [Warehouse.Id], false);
    private static readonly UserAdminDto Bob = new(Guid.NewGuid(), "bob", null, ["sales"], [], true);

    public UsersPageTests()
    {
        Server.On("GET api/admin/users", new[] { Ann, Bob });
        Server.On("GET api/admin/users/roles", new[] { "admin", "sales" });
        Server.On("GET api/admin/groups", new[] { Warehouse });
    }

    /// <summary>
    /// Turns each grid row into its trimmed cell texts and keeps the one whose first cell is the
    /// user name. Single throws if that name is missing or appears twice, which fails the test.
    /// </summary>
    private static string[] Row(IRenderedComponent<Users> cut, string userName) =>
        cut.FindAll("tr.e-row").Select(r => r.QuerySelectorAll("td").Select(c => c.TextContent.Trim()).ToArray())
            .Single(cells => cells[0] == userName);

    [Fact]
    public void The_list_shows_the_servers_users_with_their_roles_and_group_names()
    {
        var cut = Render<Users>();

        // The page loads its data asynchronously, so the test retries until both server users are
        // rendered.
        cut.WaitForAssertion(() => Assert.Equal(2, cut.FindAll("tr.e-row").Count));
        Assert.Contains("ann@example.com", Row(cut, "ann"));
        Assert.Contains("admin", Row(cut, "ann"));
        Assert.Contains("Warehouse", Row(cut, "ann"));
        Assert.Contains("sales", Row(cut, "bob"));
    }

    [Fact]
    public void Saving_a_new_user_posts_the_dialogs_values_and_lists_the_new_user()
    {
        var cut = Render<Users>();
        cut.WaitForAssertion(() => Assert.Equal(2, cut.FindAll("tr.e-row").Count));

        // The button is found by its label key, because the shell's localizer shows every text as
        // its key.
        cut.Find("button[aria-label='Users.New']").Click();
        var dialog = cut.Find(".e-dialog");
        // The first text input of the dialog is taken as the user name field.
        dialog.QuerySelectorAll("input[type=text]")[0].Change("carol");
        cut.Find(".e-dialog input[type=password]").Change("Secret-123");
        cut.FindAll(".e-dialog label.e-checkbox-wrapper").Single(l => l.TextContent == "sales").QuerySelector("input")!.Change(true);
        cut.FindAll(".e-dialog label.e-checkbox-wrapper").Single(l => l.TextContent == "Warehouse").QuerySelector("input")!.Change(true);
        var carol = new UserAdminDto(Guid.NewGuid(), "carol", null, ["sales"], [Warehouse.Id], false);
        // Registered only now, so the GET that ran before returned two users. Replacing the GET
        // route makes the reload after the save list three.
        Server.On("POST api/admin/users", new CreatedResponse(carol.Id));
        Server.On("GET api/admin/users", new[] { Ann, Bob, carol });
        cut.FindAll(".e-dialog button").Single(b => b.TextContent == "Common.Save").Click();

        cut.WaitForAssertion(() => Assert.Equal(3, cut.FindAll("tr.e-row").Count));
        Assert.Empty(cut.FindAll(".e-dialog"));
        // Reads back the exact JSON the page sent, which the fake server recorded with the route.
        var sent = JsonSerializer.Deserialize<CreateUserRequest>(Server.Requests.Single(r => r.Route == "POST api/admin/users").Body!, ApiJson.Options)!;
        Assert.Equal("carol", sent.UserName);
        Assert.Equal("Secret-123", sent.Password);
        Assert.Equal(["sales"], sent.Roles);
        Assert.Equal([Warehouse.Id], sent.GroupIds);
    }
}
