namespace PrileNix.Client.Pages;

/// <summary>
/// The states the server reports in InstalledDatabaseDto.Unavailable, by the name of its
/// DatabaseUnavailability value.
/// </summary>
public static class MigrationStates
{
    public const string Migrating = "Migrating";
    public const string Failed = "MigrationFailed";
}
