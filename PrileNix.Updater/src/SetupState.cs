using System.Text.Json;

namespace PrileNix.Updater;

/// <summary>
/// What the setup knows about the installation afterwards, in a file of its
/// own, written in the update root.
///
/// It names no secrets.
/// </summary>
public sealed record SetupState(
    string Brand, string ServiceName, string Data, string Backups, int Port,
    string Network /* local | lan */, string? Address, string? PostgresService,
    string Version)
{
    /// <summary>
    /// Lives in the update root, next to what the updater manages.
    /// </summary>
    public const string FileName = "setup.json";

    /// <summary>
    /// A missing file gives null, not an empty state.
    /// </summary>
    public static SetupState? Read(string root)
        => !File.Exists( Path.Combine( root, FileName ) )
            ? null
            : JsonSerializer.Deserialize<SetupState>( File.ReadAllText( Path.Combine( root, FileName ) ), WindowsSetup.Json );
}
