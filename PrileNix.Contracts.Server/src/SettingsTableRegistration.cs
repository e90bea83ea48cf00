using Microsoft.Extensions.DependencyInjection;

namespace PrileNix.Contracts.Server;

/// <summary>
/// A table of company settings (schema-qualified, e.g. <c>core.units</c>) that a new database
/// copies from its template; <see cref="Filter"/> limits the copy to the rows it matches.
/// </summary>
public sealed record SettingsTableRegistration(string Table, string? Filter = null);

public static class SettingsTableServiceCollectionExtensions
{
    /// <summary>Registers settings tables copied whole, in the given order (a table after those it refers to).</summary>
    public static IServiceCollection AddSettingsTables(this IServiceCollection services, params string[] tables)
    {
        foreach (var table in tables)
            services.AddSingleton(new SettingsTableRegistration(table));
        return services;
    }

    /// <summary>Registers a settings table of which only the rows matching <paramref name="filter"/> (SQL) are copied.</summary>
    public static IServiceCollection AddSettingsTable(this IServiceCollection services, string table, string? filter = null) =>
        services.AddSingleton(new SettingsTableRegistration(table, filter));
}
