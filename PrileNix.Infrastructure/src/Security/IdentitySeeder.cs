/*
 * Creates the Administrator role when it is missing and, if a user name and password are
 * configured under Seed, a first user holding that role. SeedAsync runs these steps in order and
 * returns early when either credential is blank or the user already exists. Ensure turns any
 * failed Identity result into an exception that lists the error descriptions.
 */
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using PrileNix.Infrastructure.Persistence;

namespace PrileNix.Infrastructure.Security;

public sealed class IdentitySeeder(
    RoleManager<AppRole> roles, UserManager<AppUser> users, IConfiguration configuration,
    ILogger<IdentitySeeder> logger)
{
    public async Task SeedAsync()
    {
        if (!await roles.RoleExistsAsync("Administrator"))
        {
            Ensure(await roles.CreateAsync(new AppRole { Id = Guid.CreateVersion7(), Name = "Administrator" }));
        }

        var userName = configuration["Seed:AdminUserName"];
        var password = configuration["Seed:AdminPassword"];
        if (string.IsNullOrWhiteSpace(userName) || string.IsNullOrWhiteSpace(password))
        {
            return;
        }

        // An existing user with that name is left untouched, so repeated runs never reset its
        // password or roles.
        if (await users.FindByNameAsync(userName) is not null)
        {
            return;
        }

        var user = new AppUser
        {
            Id = Guid.CreateVersion7(),
            UserName = userName,
            FirstName = configuration["Seed:AdminFirstName"] ?? "Administrator",
            LastName = configuration["Seed:AdminLastName"] ?? "systemu"
        };
        Ensure(await users.CreateAsync(user, password));
        // The role is added only after the user was created, so if this step throws, the user
        // already exists without the role.
        Ensure(await users.AddToRoleAsync(user, "Administrator"));
        logger.LogInformation("Administrator account {UserName} created", userName);
    }

    private static void Ensure(IdentityResult result)
    {
        if (!result.Succeeded)
        {
            throw new InvalidOperationException("Identity seeding failed: " +
                string.Join("; ", result.Errors.Select(e => e.Description)));
        }
    }
}
