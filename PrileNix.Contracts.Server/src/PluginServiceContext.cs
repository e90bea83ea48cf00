using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Primitives;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using PrileNix.Contracts.Plugins;

namespace PrileNix.Contracts.Server;

public interface IServerPlugin
{
    /// <summary>
    /// The only member a plugin must implement. Both mapping hooks default to doing nothing.
    /// </summary>
    void ConfigureServices(PluginServiceContext context);

    /// <summary>
    /// Override only when the plugin exposes routes. The empty default body keeps existing plugins
    /// compiling.
    /// </summary>
    void MapEndpoints(IEndpointRouteBuilder endpoints) { }

    /// <summary>
    /// Routes publiques du plugin.
    /// </summary>
    void MapPublicEndpoints(IEndpointRouteBuilder endpoints) { }
}

/// <summary>
/// Surface d'extension serveur : enregistrement de services et de routes appartenant au package
/// plugin, hors du noyau.
/// </summary>
public sealed record PluginServiceContext(
    IServiceCollection Services,
    IConfiguration Configuration,
    PluginManifest Manifest)
{
    /// <summary>
    /// Répertoire du package sur le serveur.
    /// </summary>
    public string? ServerDirectory { get; init; }
}
