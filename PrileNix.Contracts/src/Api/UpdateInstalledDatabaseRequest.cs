namespace PrileNix.Contracts.Api;

/// <summary>Editable fields of one installed database (M17.P4.Dev4). The static fields of
/// ConnectionString are not here — server, schema, tenant, credentials and erp are edited by
/// their own buttons, never as text.</summary>
public sealed class UpdateInstalledDatabaseRequest
{
    /// <summary>
    /// Null when omitted. The booleans below read false when absent, so a body that leaves them out
    /// turns them off.
    /// </summary>
    public string? Name { get; set; }

    public bool IsTest { get; set; }

    /// <summary>Run the scheduled jobs against this database — resolved into ConnectionString.</summary>
    public bool ScheduledJobs { get; set; }

    /// <summary>Test sending redirect (M22.P1) — where every outgoing message goes instead.</summary>
    public string? TestEmail { get; set; }

    public string? Address { get; set; }
}
