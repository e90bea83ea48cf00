using System.Reflection;
using System.Runtime.Loader;
using System.Net.Http.Json;
using PrileNix.Contracts.Api;
using PrileNix.Contracts.Client;

namespace PrileNix.Client.Services;

/// <summary>The plugins the server enabled and their assemblies, as downloaded.</summary>
public sealed record LoadedPlugins(IReadOnlyList<Assembly> Assemblies);

/// <summary>
/// Lets the backend decide what the WebAssembly shell carries.
/// One GET names the enabled plugins and their client assemblies; the entry that provides
/// IClientPlugin contributes the rest. A plugin that fails to load is skipped for this
/// session instead of stopping the shell.
/// </summary>
public static class ClientPluginLoader
{
    public static async Task<LoadedPlugins> LoadAsync(HttpClient http, IServiceCollection services)
    {
        List<Assembly> loaded = [];
        // A null body counts as no plugins. The GET itself sits outside the per-plugin catch, so
        // its failure leaves LoadAsync.
        List<ClientPluginDescriptor> descriptors = await http.GetFromJsonAsync<List<ClientPluginDescriptor>>(
            "api/plugins/client", ApiJson.Options) ?? [];

        foreach (ClientPluginDescriptor descriptor in descriptors)
        {
            try
            {
                Assembly assembly = await LoadAssembliesAsync(http, descriptor);
                // Single throws when the entry assembly has no concrete IClientPlugin class, or
                // has more than one. The catch below then skips this plugin.
                Type type = assembly.GetTypes().Single(t => t is { IsClass: true, IsAbstract: false }
                                                            && typeof(IClientPlugin).IsAssignableFrom(t));
                ((IClientPlugin)Activator.CreateInstance(type)!).Configure(services);
                // Only assemblies whose Configure ran are returned.
                loaded.Add(assembly);
            }
            catch (Exception ex)
            {
                // A broken plugin must not stop the shell from booting.
                Console.Error.WriteLine($"Plugin '{descriptor.Id}' could not be loaded: {ex}");
            }
        }

        return new LoadedPlugins(loaded);
    }

    private static async Task<Assembly> LoadAssembliesAsync(HttpClient http, ClientPluginDescriptor descriptor)
    {
        Assembly? entry = null;
        foreach (string url in descriptor.AssemblyUrls)
        {
            // The name comes from the resolved URL's path, so a query string never becomes part of
            // it. For example, "plugins/Reports.dll" gives the file "Reports.dll" and the name
            // "Reports".
            string fileName = Path.GetFileName(new Uri(http.BaseAddress!, url).AbsolutePath);
            string name = Path.GetFileNameWithoutExtension(fileName);

            // An assembly the shell already carries is not loaded a second time: a second
            // copy in the Default context would be a different type identity, so the one
            // already loaded is reused.
            Assembly? assembly = AppDomain.CurrentDomain.GetAssemblies()
                .FirstOrDefault(a => a.GetName().Name == name);
            if (assembly is null)
            {
                byte[] bytes = await http.GetByteArrayAsync(url);
                await using MemoryStream stream = new(bytes);

                // Default so a plugin's registered services resolve inside the shell injector.
                assembly = AssemblyLoadContext.Default.LoadFromStream(stream);
            }

            // Files are matched case-insensitively. An assembly reused from the shell can still be
            // the entry.
            if (string.Equals(fileName, descriptor.EntryAssembly, StringComparison.OrdinalIgnoreCase))
            {
                entry = assembly;
            }
        }

        // This throw lands in LoadAsync's catch and skips the plugin. Assemblies already loaded
        // into Default for it stay loaded, because that context cannot unload.
        return entry ?? throw new InvalidOperationException(
            $"Entry assembly '{descriptor.EntryAssembly}' is not among the plugin assemblies.");
    }
}
