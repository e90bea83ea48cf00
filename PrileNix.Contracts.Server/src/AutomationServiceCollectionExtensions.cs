namespace PrileNix.Contracts.Server;

using Microsoft.Extensions.DependencyInjection;

/// <summary>Registration of automation sources by the modules that own them.</summary>
public static class AutomationServiceCollectionExtensions
{
    /// <summary>Registers an event source the automation platform offers in its sidebar.</summary>
    /// <param name="services">DI container being populated.</param>
    /// <param name="key">Stable identifier, equal to the source's JS module entry point.</param>
    /// <param name="titleKey">Translation key of the source's sidebar title.</param>
    /// <param name="fieldKeys">Translation keys of the fields the source can offer to conditions and actions.</param>
    public static IServiceCollection AddAutomationSource
        (
            this IServiceCollection services,
            string key,
            string titleKey,
            params string[] fieldKeys
        )
        => services.AddSingleton(new AutomationSource(key, titleKey, fieldKeys));
}
