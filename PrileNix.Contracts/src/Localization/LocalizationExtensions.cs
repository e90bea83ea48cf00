using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;

namespace PrileNix.Contracts.Localization;

/// <summary>
/// The catalog takes the providers in registration order, so the application should register its
/// resources after the modules it overrides. Enum keys use the simple type name, so same-named
/// enums from different namespaces share keys.
/// </summary>
public static class LocalizationExtensions
{
    /// <summary>Register an assembly's embedded `Localization/{lang}.json` resources.</summary>
    public static IServiceCollection AddLocalizationResources(this IServiceCollection services, Assembly assembly) =>
        services.AddSingleton<ILocalizationResourceProvider>(new EmbeddedJsonLocalizationProvider(assembly));

    /// <summary>Wire `IStringLocalizer` to the merged catalog (used by Blazor components, which can't read `location.search`).</summary>
    public static IServiceCollection AddCatalogLocalization(this IServiceCollection services) =>
        services
            .AddSingleton<LocalizationCatalog>()
            .AddSingleton<IStringLocalizer, CatalogStringLocalizer>();

    /// <summary>Translate an enum value to the current culture. Keys mirror the Polish enum names: `Enum.OkresEkspedycji.&lt;Value&gt;`.</summary>
    public static string Enum<TEnum>(this IStringLocalizer localizer, TEnum value) where TEnum : struct, Enum =>
        localizer[$"Enum.{typeof(TEnum).Name}.{value}"];
}
