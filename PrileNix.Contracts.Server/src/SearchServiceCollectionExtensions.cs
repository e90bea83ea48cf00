using Microsoft.Extensions.DependencyInjection;

namespace PrileNix.Contracts.Server;

/// <summary>A quick-search provider: its group key and title, who may see it, and its place (lower first).</summary>
public sealed record SearchProviderRegistration(string Key, string TitleKey, Type ProviderType, string? Permission, int Priority);

public static class SearchServiceCollectionExtensions
{
    /// <summary>Registers a quick-search provider (scoped, so it may use the plugin's context).</summary>
    public static IServiceCollection AddSearchProvider<TProvider>(this IServiceCollection services,
        string key, string titleKey, string? permission = null, int priority = 0)
        where TProvider : class, ISearchProvider
    {
        services.AddScoped<TProvider>();
        services.AddSingleton(new SearchProviderRegistration(key, titleKey, typeof(TProvider), permission, priority));
        return services;
    }
}
