using System.Text.Json;
using System.Text.Json.Serialization;


namespace PrileNix.Updater;

/// <summary>
/// The values the setup asks for, filled before anything is written, and read
/// back in full when the same machine is set up again.
/// </summary>
public sealed class SetupAnswers
{
    /// <summary>
    /// Brand and ServiceName start out equal but are set apart.
    /// </summary>
    public string Brand { get; set; } = "PrileNix";
    public string ServiceName { get; set; } = "PrileNix";

    /// <summary>
    /// Empty until the setup fills it; an empty path means unanswered.
    /// </summary>
    public string Root { get; set; } = "";
    public string Package { get; set; } = "";
    public string Data { get; set; } = "";
    public string Backups { get; set; } = "";
    /// <summary>
    /// An hour of the day, 0 to 23. With the defaults a copy runs at 2:00, keeping 7 daily and 4
    /// weekly copies.
    /// </summary>
    public int BackupHour { get; set; } = 2;     // o'clock of the nightly backup
    public int BackupDaily { get; set; } = 7;    // kept daily copies
    public int BackupWeekly { get; set; } = 4;   // kept weekly copies

    public string Network { get; set; } = "local";
    public int Port { get; set; } = 5080;

    public SetupDatabase Database { get; set; } = new();

    /// <summary>
    /// The customer's own license, when there already is one.
    /// </summary>
    public string? License { get; set; }
    public SetupCompany? Company { get; set; }
    public bool TestBackup { get; set; } = true;
}

public sealed class SetupDatabase
{
    /// <summary>
    /// Anything but "private", in any case, counts as not private in IsPrivate.
    /// </summary>
    public string Mode { get; set; } = "private";   // "private" or "existing"
    public string Host { get; set; } = "localhost";
    public int Port { get; set; } = 5432;
    public string User { get; set; } = "";
    /// <summary>
    /// The answers carry passwords, unlike SetupState, which names no secrets.
    /// </summary>
    public string Password { get; set; } = "";
    public string Name { get; set; } = "prilenix";
    public string? PostgresZip { get; set; }        // a bundled cluster, if any

    /// <summary>
    /// Derived from Mode, so it is neither written nor read.
    /// </summary>
    [JsonIgnore] public bool IsPrivate => string.Equals( Mode, "private", StringComparison.OrdinalIgnoreCase );
}

public sealed class SetupCompany
{
    public string Name { get; set; } = "";
    public string? TaxId { get; set; }
    public string AdminUserName { get; set; } = "";
    public string AdminFirstName { get; set; } = "";
    public string AdminLastName { get; set; } = "";
    public string? AdminEmail { get; set; }
    public string AdminPassword { get; set; } = "";
}
