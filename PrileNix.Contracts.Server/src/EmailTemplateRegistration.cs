using Microsoft.Extensions.DependencyInjection;

namespace PrileNix.Contracts.Server;

/// <summary>
/// One registered e-mail-template provider — the print definition it handles, the permission needed,
/// and the provider to build it with.
/// </summary>
public sealed record EmailTemplateRegistration(string PrintDefinition, string Permission, Type ProviderType);

/// <summary>Registration of the built-in e-mail-template providers.</summary>
public static class EmailTemplateServiceCollectionExtensions
{
    /// <summary>
    /// Registers an e-mail-template provider for a print definition — see
    /// <see cref="IEmailTemplateProvider"/>. It's resolved per request (scoped), not once at startup.
    /// </summary>
    public static IServiceCollection AddEmailTemplate<TProvider>(
        this IServiceCollection services, string printDefinition, string permission)
        where TProvider : class, IEmailTemplateProvider
    {
        // The singleton below keeps only the Type, so the provider is created per request by
        // resolving ProviderType from the request's services.
        services.AddScoped<TProvider>();
        services.AddSingleton(new EmailTemplateRegistration(printDefinition, permission, typeof(TProvider)));
        return services;
    }
}
