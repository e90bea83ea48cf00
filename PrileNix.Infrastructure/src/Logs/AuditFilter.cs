/*
 * Records an audit entry for each changing request to the endpoints this filter is attached to.
 * InvokeAsync normalizes the route through Route and skips GET, HEAD, quiet requests, routes
 * outside Prefixes and operator login. Otherwise it runs the pipeline, and Write sends one entry
 * to the request's ISystemLog, named from the Actions table or as a generic change. Success comes
 * from the result's status code; when the pipeline throws, a failed entry is written and the
 * exception rethrown.
 */
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using System.Globalization;
using System.Security.Claims;
using System.Text.RegularExpressions;
using PrileNix.Contracts.Logs;
using PrileNix.Contracts.Server;
using PrileNix.Domain;

namespace PrileNix.Infrastructure.Logs;

/// <summary>An audit entry of every change made in the administration interface.</summary>
/// <remarks>
/// Reading requests are skipped; a change under one of the <see cref="Prefixes"/> is recorded together with its outcome — the status
/// code of the answer, or the code or type of the exception raised.
/// </remarks>
public sealed class AuditFilter : IEndpointFilter
{
    /// <summary>
    /// Compared with StartsWith against the normalized route, so "auth/me/tokens" also covers
    /// "auth/me/tokens/{id}".
    /// </summary>
    private static readonly string[] Prefixes =
    [
        "admin/", "plugins/", "plugin-settings/", "auth/me/tokens", "operator/", "logs/settings"
    ];

    /// <summary>
    /// Keys are "METHOD route" as built in Write from Route's output, with placeholders reduced to
    /// bare names, and the lookup ignores case. A recorded request missing here still gets an
    /// entry, as "Audit.change".
    /// </summary>
    private static readonly Dictionary<string, string> Actions = new(StringComparer.OrdinalIgnoreCase)
    {
        ["POST admin/users"] = "users.create",
        ["PUT admin/users/{id}"] = "users.update",
        ["POST admin/users/{id}/password"] = "users.password",
        ["POST admin/groups"] = "groups.create",
        ["PUT admin/groups/{id}"] = "groups.update",
        ["DELETE admin/groups/{id}"] = "groups.delete",
        ["POST admin/roles"] = "roles.create",
        ["PUT admin/roles/{id}"] = "roles.update",
        ["DELETE admin/roles/{id}"] = "roles.delete",
        ["PUT plugins/{id}"] = "plugins.enable",
        ["PUT plugin-settings/{key}"] = "settings.save",
        ["PUT plugin-settings/{key}/secrets/{secret}"] = "settings.secret_set",
        ["DELETE plugin-settings/{key}/secrets/{secret}"] = "settings.secret_removed",
        ["PUT admin/jobs/{key}"] = "jobs.schedule",
        ["POST admin/jobs/{key}/run"] = "jobs.run",
        ["POST auth/me/tokens"] = "tokens.create",
        ["DELETE auth/me/tokens/{id}"] = "tokens.revoke",
        ["POST operator/setup"] = "operator.setup",
        ["POST operator/databases"] = "databases.create",
        ["PUT operator/databases/{key}"] = "databases.update",
        ["POST operator/databases/{key}/test-copy"] = "databases.test_copy",
        ["PUT logs/settings"] = "logs.settings",
        ["POST operator/update/package"] = "update.package",
        ["DELETE operator/update/package"] = "update.package_discarded",
        ["POST operator/update/trial"] = "update.trial_start",
        ["DELETE operator/update/trial"] = "update.trial_remove",
        ["POST operator/update/production"] = "update.production"
    };

    /// <summary>Requests that are not recorded: an update package arrives in pieces, and an entry for each would flood the log.</summary>
    private static readonly HashSet<string> Quiet = new(StringComparer.OrdinalIgnoreCase)
    {
        "PUT operator/update/package", "POST operator/update/package/start"
    };

    public async ValueTask<object?> InvokeAsync(EndpointFilterInvocationContext context, EndpointFilterDelegate next)
    {
        var http = context.HttpContext;
        var route = Route(http);
        // Operator login also begins with "operator/", so it is excluded on its own after the
        // prefix test. A null route means the endpoint has no route pattern to match.
        if (HttpMethods.IsGet(http.Request.Method) || HttpMethods.IsHead(http.Request.Method) || route is null
            || Quiet.Contains($"{http.Request.Method} {route}")
            || !Prefixes.Any(p => route.StartsWith(p, StringComparison.OrdinalIgnoreCase))
            || route.StartsWith("operator/login", StringComparison.OrdinalIgnoreCase))
        {
            return await next(context);
        }

        try
        {
            var result = await next(context);
            // Results without a status code, or with a null one, count as 200. A 404 result gives
            // succeeded false and outcome "404".
            var status = result is IStatusCodeHttpResult code ? code.StatusCode ?? 200 : 200;
            Write(http, route, status < 400, status.ToString(CultureInfo.InvariantCulture));
            return result;
        }
        catch (Exception error)
        {
            // The outcome is the domain code when the error is a DomainException, otherwise the
            // exception's type name, such as "InvalidOperationException".
            Write(http, route, false, error is DomainException domain ? domain.Code : error.GetType().Name);
            // Rethrown unchanged, so recording does not alter how the error reaches the caller.
            throw;
        }
    }

    private static void Write(HttpContext http, string route, bool succeeded, string outcome)
    {
        // The method is upper-cased so the stored Request property reads the same whatever case
        // the client sent.
        var request = http.Request.Method.ToUpperInvariant() + " " + route;
        // Each non-null route value as "key=value", joined by commas, e.g. "id=5, key=jobs".
        var parameters = string.Join(", ", http.Request.RouteValues
            .Where(v => v.Value is not null).Select(v => $"{v.Key}={v.Value}"));
        // A listed request yields, for example, "Audit.users.password" with the parameters as its
        // single argument. An unlisted one puts the full request text first, so the change stays
        // identifiable.
        var entry = Actions.TryGetValue(request, out var action)
            ? new SystemLogEvent(SystemLogLevel.Information, "core.audit", "Audit." + action, [parameters])
            : new SystemLogEvent(SystemLogLevel.Information, "core.audit", "Audit.change", [request, parameters]);
        // The audit entry is always stored as Audit. Its level is lowered to Warning on
        // failure.
        http.RequestServices.GetRequiredService<ISystemLog>().Write(entry with
        {
            Kind = SystemLogKind.Audit,
            Level = succeeded ? SystemLogLevel.Information : SystemLogLevel.Warning,
            UserName = http.User.Identity?.Name ?? http.User.FindFirstValue("name"),
            Properties = new Dictionary<string, object>
            {
                ["Request"] = request, ["Outcome"] = outcome, ["Succeeded"] = succeeded
            }
        });
    }

    /// <summary>
    /// Returns the endpoint's route pattern normalized for the lookups above, or null when the
    /// endpoint is not a route endpoint.
    /// </summary>
    private static string? Route(HttpContext http)
    {
        if (http.GetEndpoint() is not RouteEndpoint endpoint)
        {
            return null;
        }

        // Constraints and optional markers ("{id:guid}", "{id?}") are dropped, so the pattern matches the keys above.
        var pattern = endpoint.RoutePattern.RawText ?? "";
        // Example: "/api/admin/users/{id:guid}/" becomes "api/admin/users/{id}". The captured name
        // stops at the first ':', '?' or '}'.
        pattern = Regex.Replace(pattern, @"\{([^}:?]+)[^}]*\}", "{$1}").Trim('/');
        // Only one leading "api/" is removed, so the lookup uses "admin/users/{id}". Patterns
        // without that prefix pass through unchanged.
        return pattern.StartsWith("api/", StringComparison.OrdinalIgnoreCase) ? pattern[4..] : pattern;
    }
}
