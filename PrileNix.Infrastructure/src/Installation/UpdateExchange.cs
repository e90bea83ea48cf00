using System.Text.Json;
using PrileNix.Contracts.Api;
using PrileNix.Contracts.Updates;

namespace PrileNix.Infrastructure.Installation;

/// <summary>
/// The folder through which the web server and the update agent (tfc-update) talk. The server drops
/// its request and the uploaded package into the inbox, the agent writes its state into the outbox
/// and keeps its own files in work.
/// </summary>
public sealed class UpdateExchange(string folder)
{
    /// <summary>
    /// A request older than this is no longer carried out, and no longer blocks a new one.
    /// </summary>
    public static readonly TimeSpan RequestLifetime = TimeSpan.FromMinutes(5);

    /// <summary>
    /// The agent writes its state every two seconds; a state older than this means the agent is gone.
    /// </summary>
    public static readonly TimeSpan StateLifetime = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Made absolute once, so a later change of working directory does not move the exchange.
    /// </summary>
    public string Folder { get; } = Path.GetFullPath(folder);

    /// <summary>Written by the web server, read and emptied by the agent.</summary>
    public string Inbox => Path.Combine(Folder, "inbox");

    /// <summary>Written by the agent, read by the web server.</summary>
    public string Outbox => Path.Combine(Folder, "outbox");

    /// <summary>The agent's own files; nobody else touches them.</summary>
    public string Work => Path.Combine(Folder, "work");

    public string RequestFile => Path.Combine(Inbox, "request.json");

    public string PackageFile => Path.Combine(Inbox, "package.zip");

    /// <summary>The package while it is being uploaded; moved to <see cref="PackageFile"/> when whole.</summary>
    public string PartFile => PackageFile + ".part";

    public string StateFile => Path.Combine(Outbox, "state.json");

    public UpdateAgentStateDto? ReadState() => Read<UpdateAgentStateDto>(StateFile);

    public void WriteState(UpdateAgentStateDto state)
    {
        Directory.CreateDirectory(Outbox);
        // Written beside the target and moved over it, so a reader sees either the old state or
        // the new one, never a partial one.
        var pending = StateFile + ".new";
        File.WriteAllText(pending, JsonSerializer.Serialize(state, ApiJson.Options));
        File.Move(pending, StateFile, overwrite: true);
    }

    public UpdateRequest? ReadRequest() => Read<UpdateRequest>(RequestFile);

    /// <summary>
    /// Writes the request unless one is already waiting.
    /// </summary>
    /// <returns><c>false</c> when a request file is already there.</returns>
    public bool TryWriteRequest(UpdateRequest request)
    {
        Directory.CreateDirectory(Inbox);
        var pending = Path.Combine(Inbox, $"request.{Guid.NewGuid():N}.new");
        File.WriteAllText(pending, JsonSerializer.Serialize(request, ApiJson.Options));
        try
        {
            // The move does not overwrite, so of two writers only one wins, and the agent never
            // sees a half written request.
            File.Move(pending, RequestFile, overwrite: false);
            return true;
        }
        catch (IOException) when (File.Exists(RequestFile))
        {
            File.Delete(pending);
            return false;
        }
    }

    /// <summary>
    /// An ordinary file that exists – not a link, which could make the agent read a file the web
    /// server itself may not.
    /// </summary>
    public static bool IsPlainFile(FileInfo file) =>
        file.Exists && file.LinkTarget is null && !file.Attributes.HasFlag(FileAttributes.ReparsePoint);

    /// <summary>
    /// A missing file, one being replaced or one that does not parse all give null.
    /// </summary>
    private static T? Read<T>(string file) where T : class
    {
        try
        {
            if (!IsPlainFile(new FileInfo(file)))
            {
                return null;
            }

            using FileStream stream = new(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            return JsonSerializer.Deserialize<T>(stream, ApiJson.Options);
        }
        catch (Exception exception) when (exception is IOException or JsonException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
