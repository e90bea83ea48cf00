using Microsoft.AspNetCore.Http;
using System.Security.Claims;
using Microsoft.Extensions.DependencyInjection;
using PrileNix.Contracts.Logs;
using PrileNix.Contracts.Server;

namespace PrileNix.Infrastructure.Logs;

/// <summary>Records a change in the system log.</summary>
public static class Audit
{
    /// <summary>Records what has been changed, by whom, and whether it succeeded.</summary>
    public static void Write(HttpContext http, string action, bool succeeded, string? userName,
        params object?[] arguments) =>
        http.RequestServices.GetRequiredService<ISystemLog>().Write(
            SystemLogEvent.Audit("core.audit", "Audit." + action, arguments) with
            {
                Level = succeeded ? SystemLogLevel.Information : SystemLogLevel.Warning,
                UserName = userName
            });
}
