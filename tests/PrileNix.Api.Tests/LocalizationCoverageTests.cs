/*
 * Checks that every localization key the host and the staff client register has an English text,
 * and collects every gap before one assertion reports them all. The test first copies the
 * repository's plugins folder into the scratch installation's plugin path. It then checks the
 * host's notification templates against the host's own catalog. For the client, it loads each
 * plugin's client assembly into a separate load context and runs each IClientPlugin's Configure,
 * taking menu title keys from the descriptors that call adds. List titles, relation labels and
 * field labels come from the host's list and query registrations, and all client keys are looked
 * up in a catalog built from that service collection.
 */
using System.Globalization;
using System.Runtime.Loader;
using Microsoft.Extensions.DependencyInjection;
using PrileNix.Contracts.Client;
using PrileNix.Contracts.Localization;
using PrileNix.Contracts.Server;

namespace PrileNix.Api.Tests;

/// <summary>
/// Every key the code registers has an English text: the notification templates in the host's own catalog,
/// the menu items and list columns in the staff client's catalog (PrileNix.Contracts.Client, the plugins' contracts, PrileNix.Client), as the
/// host and the client join every plugin the build lays out under plugins/.
/// </summary>
public sealed class LocalizationCoverageTests
{
    /// <summary>
    /// Find is asked for this culture, so a key counts as missing whenever it has no text for the
    /// fallback culture.
    /// </summary>
    private static readonly CultureInfo English = CultureInfo.GetCultureInfo(SupportedCultures.Fallback);

    [Fact]
    public void Registered_menus_list_columns_and_notification_templates_have_english_texts()
    {
        using var fixture = new HostFixture();
        var source = Path.Combine(Repo.Root, "plugins");
        // Plugins:Path is the scratch installation's newly made plugin folder, so File.Copy
        // without overwrite meets no existing files.
        var plugins = fixture.Installation.Settings()["Plugins:Path"]!;
        foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
        {
            // The relative path keeps each plugin's subfolders; for example,
            // plugins/a/client/x.dll lands at <Plugins:Path>/a/client/x.dll.
            var to = Path.Combine(plugins, Path.GetRelativePath(source, file));
            Directory.CreateDirectory(Path.GetDirectoryName(to)!);
            File.Copy(file, to);
        }
        // WebApplicationFactory builds the host when Services is first read, so the copied plugin
        // files are already in the folder when the host starts.
        var host = fixture.Host.Services;
        var missing = new List<string>();

        // The host: its notification templates, from its own catalog.
        var hostCatalog = host.GetRequiredService<LocalizationCatalog>();
        // Each template needs both a Subject and a Body text, and each missing part is listed on
        // its own.
        foreach (var template in host.GetServices<NotificationTemplateRegistration>())
            foreach (var part in new[] { "Subject", "Body" })
                if (hostCatalog.Find($"Notification.{template.Key}.{part}", English) is null)
                    missing.Add($"host, template {template.Key}: Notification.{template.Key}.{part}");

        // The staff client: each plugin's IClientPlugin configures the services, as PrileNix.Client loads them.
        var folders = Directory.GetDirectories(source).Select(p => Path.Combine(p, "client"))
            .Append(Path.GetDirectoryName(Repo.Output("PrileNix.Client", "PrileNix.Client.dll"))!).ToList();
        // Dependencies that are not found otherwise are looked up by file name, first in each
        // plugin's client folder and then in the client's output folder, and the first hit wins.
        var client = new AssemblyLoadContext("staff-client");
        client.Resolving += (context, name) => folders.Select(f => Path.Combine(f, name.Name + ".dll"))
            .Where(File.Exists).Select(context.LoadFromAssemblyPath).FirstOrDefault();
        var services = new ServiceCollection();
        services.AddLocalizationResources(typeof(PluginComponentBase).Assembly);
        var keys = new List<(string Where, string Key)>();
        foreach (var entry in Directory.EnumerateFiles(source, "*.Client.dll", SearchOption.AllDirectories))
            foreach (var type in client.LoadFromAssemblyPath(entry).GetTypes()
                         .Where(t => typeof(IClientPlugin).IsAssignableFrom(t) && t is { IsAbstract: false }))
            {
                // The count taken before Configure lets Skip(before) see only this plugin's
                // descriptors; descriptors without an ImplementationInstance map to null and are
                // dropped by OfType<string>.
                var before = services.Count;
                ((IClientPlugin)Activator.CreateInstance(type)!).Configure(services);
                keys.AddRange(services.Skip(before).Select(d => d.ImplementationInstance switch
                {
                    MenuItemDefinition item => item.TitleKey,
                    MenuGroupDefinition group => group.TitleKey,
                    _ => null,
                }).OfType<string>().Select(key => ($"menu of {type.Assembly.GetName().Name}", key)));
            }
        // folders[^1] is the client output folder that was appended last.
        services.AddLocalizationResources(client.LoadFromAssemblyPath(folders[^1] + "/PrileNix.Client.dll"));
        // Only resource providers registered as instances reach this catalog.
        var clientCatalog = new LocalizationCatalog(services.Select(d => d.ImplementationInstance).OfType<ILocalizationResourceProvider>());

        // If a root entity or a relation target is not in this dictionary, the indexer throws and
        // the test fails.
        var entities = host.GetServices<QueryEntityRegistration>().ToDictionary(e => e.Name, StringComparer.OrdinalIgnoreCase);
        var extensions = host.GetServices<QueryEntityExtension>().ToList();
        foreach (var list in host.GetServices<ListRegistration>())
        {
            keys.Add(($"list {list.Key}", list.TitleKey));
            foreach (var column in list.Columns)
            {
                // A path crosses relations (each with its label) to a field of the last entity.
                var entity = entities[list.RootEntity];
                // For the path "Customer.Address.City", the loop walks the relations Customer and
                // then Address and adds both labels, and City is then sought among the last
                // entity's fields.
                var steps = column.Path.Split('.');
                // A single-step path walks no relation; First throws when no relation has that
                // name.
                foreach (var step in steps[..^1])
                {
                    var relation = entity.Relations.First(r => r.Name.Equals(step, StringComparison.OrdinalIgnoreCase));
                    keys.Add(($"list {list.Key}", relation.LabelKey));
                    entity = entities[relation.TargetEntity];
                }
                // An extension's fields count when its EntityName matches the entity; a field that
                // is not found, or has an empty label, adds no key.
                var field = entity.Fields.Concat(extensions.Where(x => x.EntityName == entity.Name).SelectMany(x => x.Fields))
                    .FirstOrDefault(f => f.Name.Equals(steps[^1], StringComparison.OrdinalIgnoreCase));
                if (field is { LabelKey.Length: > 0 })
                    keys.Add(($"list {list.Key}", field.LabelKey));
            }
        }
        // Distinct works on the formatted text, so the same key from the same place is reported
        // once, but the same key from two places is reported twice.
        missing.AddRange(keys.Where(k => clientCatalog.Find(k.Key, English) is null).Select(k => $"client, {k.Where}: {k.Key}").Distinct());

        Assert.True(missing.Count == 0, $"{missing.Count} keys have no English text:\n{string.Join("\n", missing)}");
    }
}
