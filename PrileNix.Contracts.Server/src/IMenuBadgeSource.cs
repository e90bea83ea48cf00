using System.Security.Claims;
using Microsoft.Extensions.DependencyInjection;

namespace PrileNix.Contracts.Server;

/// <summary>A counter a plugin shows next to a menu entry (e.g. new tasks).</summary>
public interface IMenuBadgeSource
{
    /// <summary>The menu entry's path; counts of sources sharing it add up.</summary>
    string Href { get; }

    /// <summary>Who sees the badge; null for every signed-in user.</summary>
    string? Permission { get; }

    Task<int> CountAsync(ClaimsPrincipal user, CancellationToken cancellationToken);
}

public static class MenuBadgeServiceCollectionExtensions
{
    /// <summary>Registers a menu counter; scoped, so it may use the plugin's context.</summary>
    public static IServiceCollection AddMenuBadge<TSource>(this IServiceCollection services)
        where TSource : class, IMenuBadgeSource =>
        services.AddScoped<IMenuBadgeSource, TSource>();
}
