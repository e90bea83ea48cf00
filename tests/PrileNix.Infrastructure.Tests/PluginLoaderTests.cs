/*
 * Checks how the plugin loader sorts a folder of plugin manifests into ready and failed plugins,
 * and how enabled state is worked out on top of that. PluginFolder builds the folder once per test
 * class, with one manifest for each outcome under test. Each test loads its own catalog from that
 * folder, either without a signature check or with the publisher-key check. The last test adds a
 * database row and the licence service, which PluginStates combines with the catalog to decide
 * which plugins end up enabled.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using PrileNix.Contracts.Plugins;
using PrileNix.Infrastructure.Licensing;
using PrileNix.Infrastructure.Persistence;
using PrileNix.Infrastructure.Plugins;
using PrileNix.Licensing;

namespace PrileNix.Infrastructure.Tests;

/// <summary>A plugins folder as the host reads it: one folder per plugin, each with its plugin.json.</summary>
public sealed class PluginFolder : IDisposable
{
    /// <summary>
    /// Each fixture instance gets a fresh, uniquely named temporary directory, so runs never see
    /// each other's plugins.
    /// </summary>
    public string Root { get; } = Directory.CreateTempSubdirectory("prilenix-plugins-").FullName;

    /// <summary>
    /// Writes 14 manifests. Each one aims at a single loader outcome: a ready plugin, an unmet
    /// version range, a missing dependency, a host range, a switched-off plugin, a licence, a
    /// missing assembly, bad JSON or a bad id.
    /// </summary>
    public PluginFolder()
    {
        Add("base", """{ "id": "base", "version": "1.2.0" }""");
        Add("uses-base", """{ "id": "uses-base", "dependencies": ["base"], "requires": { "base": ">=1.0.0" } }""");
        Add("needs-newer-base", """{ "id": "needs-newer-base", "dependencies": ["base"], "requires": { "base": ">=2.0.0" } }""");
        Add("needs-ghost", """{ "id": "needs-ghost", "dependencies": ["ghost"] }""");
        Add("wants-ghost", """{ "id": "wants-ghost", "requires": { "ghost": "^1.0" } }""");
        Add("future", """{ "id": "future", "host": ">=999.0.0" }""");
        // The tests expect a requirement on "core" to be checked against the host version, so this
        // one fails with the host message.
        Add("old-core", """{ "id": "old-core", "requires": { "core": "<0.0.1" } }""");
        Add("off", """{ "id": "off" }""");
        Add("off-by-default", """{ "id": "off-by-default", "enabledByDefault": false }""");
        Add("needs-off", """{ "id": "needs-off", "dependencies": ["off"] }""");
        Add("paid", """{ "id": "paid", "requiresLicense": true }""");
        Add("no-assembly", """{ "id": "no-assembly", "server": { "assembly": "PrileNix.Missing.Server.dll" } }""");
        // The JSON is cut off on purpose, so parsing fails. The plugin is still listed, as Failed.
        Add("broken", """{ "id": "broken", """);
        Add("bad-id", """{ "id": "bad id" }""");
        // This folder has no manifest, so the count of 14 in the tests leaves it out.
        Directory.CreateDirectory(Path.Combine(Root, "notes"));   // no plugin.json: not a plugin
    }

    /// <summary>
    /// Uses the loader's own file-name constant, so the folder always matches the name the loader
    /// looks for.
    /// </summary>
    private void Add(string folder, string manifest)
    {
        Directory.CreateDirectory(Path.Combine(Root, folder));
        File.WriteAllText(Path.Combine(Root, folder, PluginLoader.ManifestFileName), manifest);
    }

    /// <summary>As the host's Program does; a null check is Development's.</summary>
    public PluginCatalog Load(Func<string, PluginManifest, string?>? checkSignatures = null) =>
        new PluginLoader(NullLogger<PluginLoader>.Instance).Load(Root, verify: checkSignatures);

    /// <summary>
    /// Deletes recursively, because the root holds one subfolder per plugin.
    /// </summary>
    public void Dispose() => Directory.Delete(Root, true);
}

/// <summary>
/// Both fixtures are created once and shared by every test of this class. The database row added in
/// the last test therefore stays for the life of the fixture.
/// </summary>
public sealed class PluginLoaderTests(PluginFolder folder, MigratedDatabase database)
    : IClassFixture<PluginFolder>, IClassFixture<MigratedDatabase>
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test reads a freshly loaded,
    /// unsigned-check catalog.
    /// </summary>
    private readonly PluginCatalog _catalog = folder.Load();

    /// <summary>
    /// The expected error is matched with Contains, so each case gives only a fragment of the
    /// message. A null error means the plugin must have none at all.
    /// </summary>
    [Theory]
    [InlineData("base", PluginStatus.Ready, null)]
    [InlineData("uses-base", PluginStatus.Ready, null)]
    [InlineData("needs-newer-base", PluginStatus.Failed, "needs the plugin base >=2.0.0; installed is 1.2.0")]
    [InlineData("needs-ghost", PluginStatus.Failed, "Required plugin 'ghost' is not installed.")]
    [InlineData("wants-ghost", PluginStatus.Failed, "needs the plugin ghost ^1.0, which is not loaded.")]
    [InlineData("future", PluginStatus.Failed, "needs the host >=999.0.0")]
    [InlineData("old-core", PluginStatus.Failed, "needs the host <0.0.1")]
    [InlineData("no-assembly", PluginStatus.Failed, "Assembly 'PrileNix.Missing.Server.dll' was not found in the 'server' folder.")]
    [InlineData("broken", PluginStatus.Failed, "Invalid plugin.json")]
    [InlineData("bad-id", PluginStatus.Failed, "Invalid plugin.json: The plugin id may contain only letters")]
    public void Each_plugin_of_the_folder_gets_its_status(string id, PluginStatus status, string? error)
    {
        var plugin = _catalog.Find(id);
        Assert.NotNull(plugin);
        Assert.Equal(status, plugin.Status);
        if (error is null) Assert.Null(plugin.Error);
        else Assert.Contains(error, plugin.Error);
    }

    /// <summary>
    /// The count of 14 includes failed plugins. Failure still lists a plugin, and only a folder
    /// without plugin.json is skipped.
    /// </summary>
    [Fact]
    public void Only_plugin_folders_are_listed_and_dependencies_come_first()
    {
        Assert.Equal(14, _catalog.All.Count);
        Assert.Null(_catalog.Find("notes"));
        var ids = _catalog.All.Select(p => p.Manifest.Id).ToList();
        Assert.True(ids.IndexOf("base") < ids.IndexOf("uses-base"));
    }

    /// <summary>
    /// The verify callback returns an error text or null. None of the test folders carries a
    /// signature, so every plugin fails the check and none is loaded.
    /// </summary>
    [Fact]
    public void Outside_Development_unsigned_plugins_are_not_loaded()
    {
        // The check the host passes when it does not run in Development.
        var catalog = folder.Load((directory, manifest) => PluginSignature.Verify(directory, manifest.Id, PublisherKey.Bytes));
        Assert.Empty(catalog.Loaded);
        Assert.Equal("The plugin package is not signed.", catalog.Find("base")!.Error);
    }

    /// <summary>
    /// ON CONFLICT DO NOTHING lets the insert run again against the shared class database without
    /// failing.
    /// </summary>
    [Fact]
    public void A_plugin_switched_off_in_the_database_is_off_with_what_needs_it()
    {
        // The row PUT /api/plugins/{id}/enabled stores.
        database.Database.Execute("""
            INSERT INTO core.plugin_states VALUES ('off', false, now()) ON CONFLICT DO NOTHING;
            """);
        // Expected outcome: "off" is off from the row, "needs-off" through its dependency,
        // "off-by-default" by its manifest, and "paid" for lack of a licence. Only "base" and
        // "uses-base" remain, sorted ordinally so the order they are returned in does not matter.
        var states = new PluginStates(database.Services.GetRequiredService<DatabaseCatalog>(),
            NullLogger<PluginStates>.Instance, _catalog, database.Services.GetRequiredService<LicenseService>());

        // Without a licence the paid plugin stays off too; failed plugins never count.
        Assert.Equal(["base", "uses-base"],
            states.EnabledIn(DatabaseCatalog.DefaultKey).Order(StringComparer.Ordinal));
    }
}
