using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using PrileNix.Infrastructure.Persistence;

namespace PrileNix.Infrastructure.Tests;

/// <summary>A clock the test sets.</summary>
public sealed class TestClock : TimeProvider
{
    public DateTimeOffset Now { get; set; } = DateTimeOffset.Parse("2025-07-01T10:00:00Z");
    public override DateTimeOffset GetUtcNow() => Now;
}

/// <summary>
/// A scratch company database with the host's core services over it (AddCorePersistence) and its
/// schema brought up by the host's own migrator, as <c>--migrate</c> does.
/// </summary>
public sealed class MigratedDatabase : IDisposable
{
    public ScratchDatabase Database { get; } = new();
    public TestClock Clock { get; } = new();
    public ServiceProvider Services { get; }

    public MigratedDatabase()
    {
        var services = new ServiceCollection();
        services.AddLogging();
        services.AddSingleton<IConfiguration>(new ConfigurationBuilder().Build());
        services.AddSingleton<TimeProvider>(Clock);
        services.AddCorePersistence(Database.ConnectionString);
        Services = services.BuildServiceProvider();
        Services.GetRequiredService<DatabaseMigrator>().MigrateAsync().GetAwaiter().GetResult();
    }

    public void Dispose()
    {
        Services.Dispose();
        Database.Dispose();
    }
}
