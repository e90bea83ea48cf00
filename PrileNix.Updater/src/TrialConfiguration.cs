/*
 * Builds a settings JSON for a trial copy from the production settings text. Build points
 * connection strings, paths, URLs and trial dates at the TrialSettings values, and replaces the
 * logging and Kestrel endpoint sections. It returns indented JSON together with a local URL and a
 * proxy flag. Find, Remove and Set match keys case-insensitively. Endpoints picks HTTPS, public
 * HTTP or loopback-only HTTP from the production Kestrel section.
 */
using System.Data.Common;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Npgsql;
using PrileNix.Contracts.Branding;

namespace PrileNix.Updater;
public static class TrialConfiguration
{
    public static Result Build(string production, TrialSettings trial)
    {
        // Blank input becomes an empty object, and Reading tolerates comments and trailing commas.
        // A root that is not an object makes AsObject throw.
        var root = JsonNode.Parse(string.IsNullOrWhiteSpace(production) ? "{}" : production, null, Reading).AsObject();
        var strings = Find(root, "ConnectionStrings") as JsonObject;
        if (strings is not null)
        {
            // System is replaced only when it already exists. Default keeps its host and
            // credentials; only its Database changes to the trial database.
            if (Find(strings, "System") is not null) Set(root, trial.SystemConnection, "ConnectionStrings", "System");
            if (Find(strings, "Default") is JsonValue value)
                Set(root, new NpgsqlConnectionStringBuilder(value.GetValue<string>()) { Database = trial.SystemDatabase }.ConnectionString,
                    "ConnectionStrings", "Default");
        }
        Set(root, trial.SystemDatabase, "System", "Database");
        Set(root, "", "System", "InstallationId"); Set(root, "", "System", "SetupCode"); Set(root, false, "System", "OperatorRecovery");
        Set(root, "", "Agent", "Folder"); Set(root, Path.Combine(trial.FilesRoot, "backups"), "System", "BackupPath");
        Set(root, false, "Database", "CreateMissing"); Set(root, false, "Database", "AutoMigrate");
        Set(root, trial.FilesRoot, "Files", "Root"); Set(root, trial.LogsPath, "Logs", "FilesPath"); Set(root, trial.PublicUrl, "PublicApi", "BaseUrl");
        if (trial.KeysPath is not null) Set(root, trial.KeysPath, "DataProtection", "KeysPath");
        // The signing key is swapped only when the production file already sets one.
        if (Find(root, "Jwt") is JsonObject jwt && Find(jwt, "SigningKey") is not null) Set(root, trial.TokenKey, "Jwt", "SigningKey");
        Set(root, trial.Version, "Trial", "Version");
        // The "O" format writes culture-independent round-trip timestamps.
        Set(root, trial.StartedAt.ToString("O", CultureInfo.InvariantCulture), "Trial", "CopiedAt");
        Set(root, trial.ExpiresAt.ToString("O", CultureInfo.InvariantCulture), "Trial", "Until");
        // Any Serilog section, in any casing, is dropped and replaced by console output plus a
        // daily file log keeping 14 files.
        Remove(root, "Serilog");
        root["Serilog"] = new JsonObject { ["WriteTo"] = new JsonArray(
            new JsonObject { ["Name"] = "Console" },
            new JsonObject { ["Name"] = "File", ["Args"] = new JsonObject
            {
                ["path"] = Path.Combine(trial.LogsPath, LogPrefix(root) + "-.log"),
                ["rollingInterval"] = "Day", ["retainedFileCountLimit"] = 14
            } }) };
        var (endpoints, local, proxy) = Endpoints(root, trial);
        var kestrel = Find(root, "Kestrel") as JsonObject ?? new JsonObject();
        // Other Kestrel settings are kept. Removing and re-adding the section stores its key
        // exactly as "Kestrel", even if production used another casing.
        Remove(root, "Kestrel");
        kestrel["Endpoints"] = endpoints; root["Kestrel"] = kestrel;
        return new Result(root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }), local, proxy);
    }
    private static (JsonObject, string, bool) Endpoints(JsonObject root, TrialSettings trial)
    {
        var source = Find(root, "Kestrel") is JsonObject kestrel ? Find(kestrel, "Endpoints") as JsonObject : null;
        if (source is JsonObject e && Find(e, "Https") is JsonObject https)
        {
            // The clone keeps the production HTTPS settings and only rebinds the address to all
            // interfaces on the trial port.
            var copy = https.DeepClone().AsObject(); copy["Url"] = $"https://0.0.0.0:{trial.Port}"; return (new JsonObject { ["Https"] = copy }, $"https://localhost:{trial.Port}", false);
        }
        var http = source is JsonObject s && Find(s, "Http") is JsonObject h ? Find(h, "Url")?.GetValue<string>() : null; http ??= "";
        return http.Contains("//localhost", StringComparison.OrdinalIgnoreCase) || http.Contains("//127.0.0.1", StringComparison.Ordinal)
            ? (new JsonObject { ["Http"] = new JsonObject { ["Url"] = $"http://localhost:{trial.InternalPort}" } }, $"http://localhost:{trial.InternalPort}", true)
            : (new JsonObject { ["Http"] = new JsonObject { ["Url"] = $"http://0.0.0.0:{trial.Port}" } }, $"http://localhost:{trial.Port}", false);
    }
    private static string LogPrefix(JsonObject root) => BrandInfo.FilePrefixOf(Find(root, "Branding") is JsonObject branding && Find(branding, "Brand") is JsonValue value && value.TryGetValue<string>(out var brand) ? brand : null);
    private static JsonNode? Find(JsonObject parent, string name) => parent.FirstOrDefault(p => string.Equals(p.Key, name, StringComparison.OrdinalIgnoreCase)).Value;
    private static void Remove(JsonObject parent, string name)
    {
        // Matching keys are copied to a list first, because removing entries while enumerating the
        // object would throw.
        foreach (var key in parent.Where(p => string.Equals(p.Key, name, StringComparison.OrdinalIgnoreCase)).Select(p => p.Key).ToList()) parent.Remove(key);
    }
    private static void Set(JsonObject root, JsonNode? value, string section, string name)
    {
        // A flat "Section:Name" key at the root is removed so it cannot coexist with the nested
        // value.
        Remove(root, section + ":" + name);
        // A missing section, or one that is not an object, is replaced by a new empty object.
        if (Find(root, section) is not JsonObject container) { container = new JsonObject(); root[section] = container; }
        Remove(container, name);
        container[name] = value;
    }
    private static readonly JsonDocumentOptions Reading = new() { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true };

    public sealed record Result(string Content, string LocalUrl, bool BehindProxy);
}
