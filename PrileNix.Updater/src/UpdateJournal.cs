using System.Text.Json;
using System.Text.Json.Serialization;

namespace PrileNix.Updater;

/// <summary>
/// The record of one update running or having run, kept in the root of the
/// installation: the versions it goes from and to, the stage it reached,
/// when, and the backup it took.
/// </summary>
public sealed record UpdateJournal(string From, string To, UpdateStage Stage, DateTimeOffset At)
{
    /// <summary>One day.</summary>
    public static readonly TimeSpan Lifetime = TimeSpan.FromHours(24);

    /// <summary>
    /// Stages are written by name, readable in the file and unaffected by reordering the enum.
    /// </summary>
    private static readonly JsonSerializerOptions Json =
        new(JsonSerializerDefaults.Web) { WriteIndented = true, Converters = { new JsonStringEnumConverter() } };

    public static string FileOf(string root) => Path.Combine(root, "update.journal.json");

    public string? Backup { get; init; }

    public static UpdateJournal? Read(string root)
    {
        var path = FileOf(root);
        // No file means no update on record, not an error.
        return File.Exists(path) ? JsonSerializer.Deserialize<UpdateJournal>(File.ReadAllText(path), Json) : null;
    }

    /// <summary>Flushed before it is named: a journal that survived a crash
    /// is the last word on what the update did, and one half written would
    /// say nothing.</summary>
    public void Write(string root)
    {
        var path = FileOf(root);
        // Written aside and moved over, so a reader finds the old journal or the whole new one,
        // never a mix.
        var pending = path + ".new";
        using (var stream = new FileStream(pending, FileMode.Create, FileAccess.Write))
        {
            JsonSerializer.Serialize(stream, this, Json);
            stream.Flush(flushToDisk: true);
        }
        File.Move(pending, path, overwrite: true);
    }

    /// <summary>
    /// File.Delete is silent when the journal is already gone.
    /// </summary>
    public static void Delete(string root) => File.Delete(FileOf(root));
}
