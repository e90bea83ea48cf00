using System.Net.Http.Json;
using System.Reflection;
using System.Runtime.Loader;
using Microsoft.Extensions.DependencyInjection;
using PrileNix.Contracts.Api;
using PrileNix.Contracts.Portal;

namespace PrileNix.Portal;

/// <summary>The portal plugins the server enabled for this app and their assemblies, as downloaded.</summary>
public sealed record LoadedPortalPlugins(IReadOnlyList<Assembly> Assemblies);

/// <summary>
/// The same as the staff shell's plugin loader, for the portal: one GET names the plugins with a
/// portal part in this app, the entry assembly's IPortalPlugin registers the rest. A plugin that
/// fails to load is skipped for this session.
/// </summary>
public static class PortalPluginLoader
{
    public static async Task<LoadedPortalPlugins> LoadAsync(HttpClient http, string appId, IServiceCollection services)
    {
        List<Assembly> loaded = [];
        List<ClientPluginDescriptor> descriptors = await http.GetFromJsonAsync<List<ClientPluginDescriptor>>(
            $"api/plugins/portal?app={Uri.EscapeDataString(appId)}", ApiJson.Options) ?? [];

        foreach (ClientPluginDescriptor descriptor in descriptors)
        {
            try
            {
                Assembly assembly = await LoadAssembliesAsync(http, descriptor);
                Type type = assembly.GetTypes().Single(t => t is { IsClass: true, IsAbstract: false }
                                                            && typeof(IPortalPlugin).IsAssignableFrom(t));
                ((IPortalPlugin)Activator.CreateInstance(type)!).Configure(services);
                loaded.Add(assembly);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"Portal plugin '{descriptor.Id}' could not be loaded: {ex}");
            }
        }

        return new LoadedPortalPlugins(loaded);
    }

    private static async Task<Assembly> LoadAssembliesAsync(HttpClient http, ClientPluginDescriptor descriptor)
    {
        Assembly? entry = null;
        foreach (string url in descriptor.AssemblyUrls)
        {
            string fileName = Path.GetFileName(new Uri(http.BaseAddress!, url).AbsolutePath);
            string name = Path.GetFileNameWithoutExtension(fileName);

            // An assembly the portal already carries is reused, so its types stay the same ones.
            Assembly? assembly = AppDomain.CurrentDomain.GetAssemblies()
                .FirstOrDefault(a => a.GetName().Name == name);
            if (assembly is null)
            {
                byte[] bytes = await http.GetByteArrayAsync(url);
                await using MemoryStream stream = new(bytes);
                assembly = AssemblyLoadContext.Default.LoadFromStream(stream);
            }

            if (string.Equals(fileName, descriptor.EntryAssembly, StringComparison.OrdinalIgnoreCase))
            {
                entry = assembly;
            }
        }

        return entry ?? throw new InvalidOperationException(
            $"Entry assembly '{descriptor.EntryAssembly}' is not among the plugin assemblies.");
    }
}
