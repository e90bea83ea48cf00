/*
 * Runs the built host as its own process with --migrate and --setup-company, then starts the host
 * in-process on the same scratch databases and checks the result through the API. The process must
 * exit with 0 within two minutes, or the wait is cancelled; on a non-zero exit, the failure
 * message carries the process's output.
 */
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using PrileNix.Contracts.Api;
using PrileNix.Contracts.Printing;

namespace PrileNix.Api.Tests;

/// <summary>The installer's command: the built host run with <c>--migrate --setup-company FILE</c>.</summary>
[Collection(HostCollection.Name)]
public sealed class SetupCompanyTests
{
    [Fact]
    public async Task Migrate_with_setup_company_names_the_company_and_adds_its_administrator()
    {
        using var installation = new ScratchInstallation();
        var answers = Path.Combine(installation.Folder, "answers.json");
        await File.WriteAllTextAsync(answers, JsonSerializer.Serialize(new
        {
            name = "Firma Próbna", taxId = "5260250274", adminUserName = "szef", adminFirstName = "Jan",
            adminLastName = "Kowalski", adminEmail = "jan@example.com", adminPassword = "Szef-12345",
        }));

        // As the installer runs it: outside Development, so no administrator is seeded first.
        var settings = installation.Settings();
        // Processes.Start passes each setting as an environment variable, so this reaches the
        // process as ASPNETCORE_ENVIRONMENT.
        settings["ASPNETCORE_ENVIRONMENT"] = "Production";
        var output = new StringBuilder();
        using (var process = Processes.Start(Repo.Output("PrileNix.Api", "PrileNix.Api.dll"),
                   ["--migrate", "--setup-company", answers], Path.Combine(Repo.Root, "PrileNix.Api"), settings, output))
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(2));
            await process.WaitForExitAsync(timeout.Token);
            Assert.True(process.ExitCode == 0, $"exit {process.ExitCode}: {output}");
        }
        Assert.False(File.Exists(answers), "the answers hold a password and are deleted once read");

        // The host started on the same databases shows the company and lets its administrator in.
        var served = installation.Settings();
        served["Seed:AdminUserName"] = "";
        await using var host = new HostFactory(served);
        var databases = await host.CreateClient().GetFromJsonAsync<List<DatabaseInfo>>("/api/auth/databases", ApiJson.Options);
        // The databases endpoint must list exactly one database, with the key "main" and the
        // company name from the answers.
        Assert.Equal(("main", "Firma Próbna"), (databases!.Single().Key, databases!.Single().Name));

        // A sign-in with the password from the deleted answers file shows that the setup stored
        // the credentials.
        var admin = await host.SignInAsync("szef", "Szef-12345");
        var company = await admin.GetFromJsonAsync<CompanySettingsDto>("/api/admin/company", ApiJson.Options);
        Assert.Equal(("Firma Próbna", "5260250274"), (company!.Name, company.TaxId));
        var users = await admin.GetFromJsonAsync<List<UserAdminDto>>("/api/admin/users", ApiJson.Options);
        // Assert.Single means the setup's administrator must be the only user.
        Assert.Equal("szef", Assert.Single(users!).UserName);
    }
}
