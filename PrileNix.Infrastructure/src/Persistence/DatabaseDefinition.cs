namespace PrileNix.Infrastructure.Persistence;

/// <summary>
/// A database a user can pick at login.
/// </summary>
public sealed record DatabaseDefinition(
    string Key,
    string Name,
    string ConnectionString,
    bool IsTest = false,
    bool ScheduledJobs = true,
    string Server = "Default",
    string TestEmail = null)
{
    /// <summary>
    /// Key must match DatabaseCatalog.IsValidKey and be unique within the catalog. ConnectionString
    /// can only change through DatabaseCatalog.Relocate, because Update rejects a different one.
    /// </summary>
    public string Key { get; init; } = Key;
    public string Name { get; init; } = Name;
    public string ConnectionString { get; init; } = ConnectionString;
    public bool IsTest { get; init; } = IsTest;
    public bool ScheduledJobs { get; init; } = ScheduledJobs;
    public string Server { get; init; } = Server;
    public string TestEmail { get; init; } = TestEmail;
    /// <summary>The request address the database is served on.</summary>
    public string Address { get; init; }
    /// <summary>Takes the database out of service.</summary>
    public bool Maintenance { get; init; }
    public string MaintenanceMessage { get; init; }
    public System.DateTimeOffset? ServiceAccessUntil { get; init; }
}
