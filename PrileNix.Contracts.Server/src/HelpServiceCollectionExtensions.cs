using System.Reflection;
using Microsoft.Extensions.DependencyInjection;

namespace PrileNix.Contracts.Server;

/// <summary>Assembly d'un plugin qui embarque ses ressources d'aide contextuelle.</summary>
public sealed record HelpResources(Assembly Assembly);

/// <summary>
/// Sugar <see cref="IServiceCollection"/> pour l'Aide contextuelle : un plugin déclare l'assembly qui
/// embarque ses ressources d'aide.
/// </summary>
public static class HelpServiceCollectionExtensions
{
    /// <summary>
    /// Each call adds one more singleton, so several assemblies can be declared. Resolve
    /// IEnumerable&lt;HelpResources&gt; to get all of them.
    /// </summary>
    public static IServiceCollection AddHelpResources(this IServiceCollection services, Assembly assembly) =>
        services.AddSingleton(new HelpResources(assembly));
}
