/*
 * Keeps the whole trial as one JSON document in the trial folder and resolves every trial path
 * under the installation root. TrialState holds the record and reads or writes it, and TrialPaths
 * supplies the file locations and a SHA-256 file hash.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PrileNix.Updater;

public sealed record TrialDatabase(string Key, string Name, string Server, string Source, string Copy);

/// <summary>
/// The whole trial in one document.
/// </summary>
public sealed record TrialState(string Version, string PackageHash, TrialStatus Status,
                                DateTimeOffset StartedAt, DateTimeOffset ExpiresAt,
                                string SystemDatabase, IReadOnlyList<TrialDatabase> Databases)
{
    /// <summary>
    /// Web defaults give camelCase names, and enums are stored as their names instead of numbers.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
                                                         {
                                                             WriteIndented = true,
                                                             Converters = { new JsonStringEnumConverter() },
                                                         };

    public int Port { get; init; }
    public string? Url { get; init; }
    public double CopySeconds { get; init; }
    public double MigrateSeconds { get; init; }
    public string? Error { get; init; }
    public bool Warned { get; init; }

    public static TrialState? Read(TrialPaths paths)
    {
        // A missing state file means no trial has been started, and gives null.
        if (!File.Exists(paths.State))
            return null;

        using FileStream stream = new(paths.State, FileMode.Open, FileAccess.Read,
                                      FileShare.ReadWrite | FileShare.Delete);
        // The sharing flags let a writer replace or delete the file while it is open for reading.
        return JsonSerializer.Deserialize<TrialState>(stream, Json);
    }

    public void Write(TrialPaths paths)
    {
        Directory.CreateDirectory(paths.Folder);
        // Writing to a side file and then moving it over the state file means a reader never sees
        // half of a document.
        string file = paths.State + ".new";
        File.WriteAllText(file, JsonSerializer.Serialize(this, Json));
        File.Move(file, paths.State, true);
    }
}

/// <summary>
/// Where the trial lives.
/// </summary>
public sealed class TrialPaths(string root)
{
    /// <summary>
    /// The root is made absolute once, so the paths do not change if the working directory changes
    /// later.
    /// </summary>
    public string Folder { get; } = Path.Combine(Path.GetFullPath(root), "trial");

    public string State => Path.Combine(Folder, "trial.json");
    public string Package => Path.Combine(Folder, "package.zip");
    public string App => Path.Combine(Folder, "app");
    public string Data => Path.Combine(Folder, "data");
    public string Log => Path.Combine(Folder, "trial.log");

    public static string Hash(string file)
    {
        using FileStream stream = File.OpenRead(file);
        // Gives lowercase hex, 64 characters for the 32-byte digest.
        return Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(stream));
    }
}
