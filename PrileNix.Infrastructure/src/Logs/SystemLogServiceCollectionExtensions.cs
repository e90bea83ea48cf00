using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using PrileNix.Contracts.Server;

namespace PrileNix.Infrastructure.Logs;

public static class SystemLogServiceCollectionExtensions
{
    /// <summary>
    /// The system log: one store (queue, settings, retention) for the whole host, the
    /// <see cref="ISystemLog"/> writer per scope (it reads the scope's user and request), the
    /// queries of the log screen and the host's log files.
    /// </summary>
    public static IServiceCollection AddSystemLog(this IServiceCollection services)
    {
        services.TryAddSingleton(TimeProvider.System);
        services.TryAddSingleton<SystemLogStore>();
        services.TryAddScoped<ISystemLog, SystemLogService>();
        services.TryAddScoped<SystemLogQueries>();
        services.TryAddSingleton<LogFileService>();
        return services;
    }
}
