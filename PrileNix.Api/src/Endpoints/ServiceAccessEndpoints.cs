/*
 * Reads and sets maintenance-user access to the current database, identified by
 * ICurrentDatabase.Key, and delegates both operations to InstalledDatabaseService. The PUT takes
 * the caller's "name" claim as the login and refuses a service user who tries to change its own
 * access. Hours above zero are audited as a grant, with the hour count as detail. Zero or fewer
 * hours are audited as a revocation with no detail.
 */
using System.Security.Claims;
using PrileNix.Contracts.Api;
using PrileNix.Contracts.Server;
using PrileNix.Infrastructure.Installation;
using PrileNix.Infrastructure.Logs;

namespace PrileNix.Api.Endpoints;

/// <summary>
/// Hoolduskasutaja juurdepääs käesolevale andmebaasile: seis ning pääsu
/// andmine või tagasivõtmine
/// (<c>/admin/company/service-access</c>; õigus <c>core.company.manage</c>).
/// </summary>
public static class ServiceAccessEndpoints
{
    /// <summary>
    /// Registreerib hoolduspääsu lõpp-punktid grupi alla, mille juurdepääsu
    /// nõue on <c>core.company.manage</c>.
    /// </summary>
    public static void MapServiceAccessEndpoints(this IEndpointRouteBuilder api)
    {
        var group = api.MapGroup("/admin/company/service-access")
            .WithTags("Company")
            .RequirePermission("core.company.manage");

        group.MapGet("/", (ICurrentDatabase database, InstalledDatabaseService databases, CancellationToken ct) =>
            databases.ServiceAccessAsync(database.Key, ct));

        group.MapPut("/", async (HttpContext http, GrantServiceAccessRequest request,
            ICurrentDatabase database, InstalledDatabaseService databases, ClaimsPrincipal principal,
            CancellationToken ct) =>
        {
            // A missing "name" claim becomes "", which is then passed on as the acting login.
            var login = principal.FindFirstValue("name") ?? "";
            if (ServiceSessions.IsServiceUserName(login)) throw new PrileNix.Domain.DomainException("service_access_own");
            var result = await databases.SetServiceAccessAsync(database.Key, request.Hours, login, ct);
            // The audit entry is written only after SetServiceAccessAsync returns. An exception
            // thrown there leaves no entry, and the hours are formatted in the invariant culture.
            Audit.Write(http, request.Hours > 0 ? "service_access_granted" : "service_access_revoked",
                true, login, login, request.Hours > 0 ? request.Hours.ToString(System.Globalization.CultureInfo.InvariantCulture) : null);
            return result;
        });
    }
}
