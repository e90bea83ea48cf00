using Microsoft.Extensions.DependencyInjection;

namespace PrileNix.Contracts.Portal;

/// <summary>
/// Bir ek modülün portal servislerini kaydettiği giriş noktası.
/// </summary>
public interface IPortalPlugin
{
    /// <summary>
    /// Receives the portal service collection so a module can register its own services.
    /// </summary>
    void Configure(IServiceCollection services);
}
