using System.Text.Json;
using PrileNix.Contracts.Api;
using PrileNix.Contracts.Server;
using PrileNix.Domain;
using PrileNix.Infrastructure.Installation;

namespace PrileNix.Api.Infrastructure;

/// <summary>
/// Sets the company up after a fresh installation – its name and tax number on its database,
/// and its administrator. The installer runs this right after the installation finished.
/// <para>
/// The answers arrive in a file whose path is <c>--setup-company</c>'s value; the file is
/// deleted once it has been read.
/// </para>
/// </summary>
internal static class SetupCompanyCommand
{
    public const string Switch = "--setup-company";

    /// <summary>The path of the answers file among <c>args</c>, or <c>null</c>.</summary>
    public static string? FileOf(string[] args)
    {
        // Same rule as the restore switches: a value starting with "--" means the path is missing.
        var index = Array.FindIndex(args, argument => string.Equals(argument, Switch, StringComparison.OrdinalIgnoreCase));
        return index >= 0 && index + 1 < args.Length && !args[index + 1].StartsWith("--", StringComparison.Ordinal)
            ? args[index + 1]
            : null;
    }

    /// <summary>Reads, and deletes, the answers file – it holds a password.</summary>
    public static Answers Read(string file)
    {
        try
        {
            // A file holding only "null" throws here. The finally block deletes the file even when
            // reading or parsing fails.
            return JsonSerializer.Deserialize<Answers>(File.ReadAllText(file), JsonSerializerOptions.Web)
                ?? throw new InvalidDataException("The answers of the installer are empty.");
        }
        finally
        {
            // It holds a password – there is no reason to give the file a second life.
            // A file that cannot be deleted is not an error.
            try { File.Delete(file); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>What the installer answered about the company and its administrator.</summary>
    public sealed record Answers(
        string Name,
        string? TaxId,
        string AdminUserName,
        string AdminFirstName,
        string AdminLastName,
        string AdminEmail,
        string AdminPassword);

    /// <summary>
    /// Sets the company up. Does nothing when the company's database already has accounts –
    /// the company is set up in the program then.
    /// </summary>
    /// <returns><c>0</c> when it did the work, <c>1</c> without a company name, <c>2</c> when the
    /// company is already set up, <c>3</c> when the setup failed.</returns>
    public static async Task<int> RunAsync(IServiceProvider services, Answers answers, CancellationToken cancellationToken)
    {
        try
        {
            // Only a DomainException is turned into exit 3. Other exceptions propagate.
            return await SetUpAsync(services, answers, cancellationToken);
        }
        catch (DomainException ex)
        {
            // Exit 0 tells the installer the company is set up and it should say so – say
            // what really happened instead.
            Console.Error.WriteLine($"The company was not set up: {ex.Code} {string.Join(' ', ex.Arguments)}");
            return 3;
        }
    }

    private static async Task<int> SetUpAsync(IServiceProvider services, Answers answers, CancellationToken cancellationToken)
    {
        // Name can still be null after deserialization, so it is guarded. The trimmed name is the
        // one used from here on.
        var name = (answers.Name ?? "").Trim();
        if (name.Length == 0)
        {
            Console.Error.WriteLine("The name of the company is required.");
            return 1;
        }

        // The installation creates exactly one company – in the main database.
        const string key = "main";

        // An unknown answer (null) counts as "has accounts", so the company is never set up twice
        // on a guess.
        if (await services.GetRequiredService<DatabaseProvisioner>().HasUsersAsync(key, cancellationToken) != false)
        {
            Console.Error.WriteLine("The company database already has accounts – the company is set up in the program.");
            return 2;
        }

        var databases = services.GetRequiredService<InstalledDatabaseService>();
        // Single throws when "main" is missing or listed twice.
        var current = (await databases.ListAsync(cancellationToken)).Single(d => d.Key == key);

        // The current values are sent back, so only the name changes.
        await databases.UpdateAsync(key, new UpdateInstalledDatabaseRequest
        {
            Name = name,
            IsTest = current.IsTest,
            ScheduledJobs = current.ScheduledJobs,
            TestEmail = current.TestEmail
        }, cancellationToken);

        // The schema exists now – write into the company's own database from here on.
        using (DatabaseScope.Enter(key))
        {
            await using var scope = services.CreateAsyncScope();
            // No address and an empty list: only the name and tax number are set here.
            await scope.ServiceProvider.GetRequiredService<ICompanySetup>().ApplyAsync(
                new CompanySetupData(name, answers.TaxId, new CompanyAddress(null, null, null, null), []),
                cancellationToken);
        }

        // The administrator comes last. If an earlier step fails, the database still has no
        // accounts and the check above lets a new run through.
        await services.GetRequiredService<DatabaseProvisioner>().AddAdministratorAsync(key, new CreateDatabaseAdministratorRequest
        {
            UserName = answers.AdminUserName,
            FirstName = answers.AdminFirstName,
            LastName = answers.AdminLastName,
            Email = answers.AdminEmail,
            Password = answers.AdminPassword
        }, cancellationToken);

        Console.WriteLine($"The company '{name}' is set up with its administrator {answers.AdminUserName}.");
        return 0;
    }
}
