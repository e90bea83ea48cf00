/*
 * Maps the log API under /logs as two route groups. The first group needs core.logs.view and
 * covers filtered paging, single entries, the source list, an audit entry for opening the log view
 * and CSV export. The second group needs core.logs.manage and covers settings and raw log files.
 * Queries go through SystemLogQueries, settings through SystemLogStore and files through
 * LogFileService. Audit.Write runs only after the service call returns, so a call that throws
 * leaves no audit entry.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Net.Http.Headers;
using Microsoft.AspNetCore.Routing;
using PrileNix.Contracts.Api;
using PrileNix.Contracts.Logs;
using PrileNix.Contracts.Server;
using PrileNix.Infrastructure;
using PrileNix.Infrastructure.Logs;

namespace PrileNix.Api.Endpoints;

public static class LogEndpoints
{
    public static void MapLogEndpoints(this IEndpointRouteBuilder api)
    {
        // The group's permission applies to every endpoint mapped on logs, including export, which
        // adds its own requirement.
        var logs = api.MapGroup("/logs").WithTags("Logs").RequirePermission("core.logs.view");

        // When page or pageSize is absent it becomes 1 or 100. Any value the caller supplies is
        // passed to ListAsync unchanged.
        logs.MapGet("/", async (DateTimeOffset? from, DateTimeOffset? to, SystemLogLevel? level, SystemLogKind? kind,
                LogSourceKind? sourceKind, string? source, string? category, string? text, string? user, string? database,
                string? requestId, int? page, int? pageSize, SystemLogQueries queries, CancellationToken ct) =>
            await queries.ListAsync(new SystemLogFilter(from, to, level, kind, sourceKind, source, category, text, user, database, requestId),
                page ?? 1, pageSize ?? 100, ct));

        // The long constraint keeps non-numeric segments such as "sources" from matching this
        // route.
        logs.MapGet("/{id:long}", async (long id, SystemLogQueries queries, CancellationToken ct) =>
            await queries.GetAsync(id, ct));

        logs.MapGet("/sources", async (SystemLogQueries queries, CancellationToken ct) => await queries.SourcesAsync(ct));

        // Nothing is read or changed here. The call only records the caller's name against
        // logs.opened and answers 204.
        logs.MapPost("/opened", (HttpContext http, ClaimsPrincipal principal) =>
        {
            Audit.Write(http, "logs.opened", true, principal.Identity?.Name);
            return Results.NoContent();
        });

        logs.MapGet("/export", async (HttpContext http, DateTimeOffset? from, DateTimeOffset? to, SystemLogLevel? level,
                SystemLogKind? kind, LogSourceKind? sourceKind, string? source, string? category, string? text, string? user,
                string? database, string? requestId, SystemLogQueries queries, CancellationToken ct) =>
            {
                // This uses the same filter fields as the list endpoint but has no paging, so the
                // export covers the whole filtered set.
                var csv = await queries.ExportAsync(new SystemLogFilter(from, to, level, kind, sourceKind, source, category,
                    text, user, database, requestId), ct);
                Audit.Write(http, "logs.export", true, http.User.Identity?.Name);
                // The download name carries the UTC time to the minute, so two exports in the same
                // minute get the same name.
                return Results.File(csv, "text/csv", $"logs-{DateTime.UtcNow:yyyyMMdd-HHmm}.csv");
            })
            .RequirePermission("core.logs.manage");

        // Setup and downloading whole log files take the stronger right.
        var admin = api.MapGroup("/logs").WithTags("Logs").RequirePermission("core.logs.manage");

        admin.MapGet("/settings", (SystemLogStore store) => store.Settings);

        admin.MapPut("/settings", async (SystemLogSettingsDto settings, ClaimsPrincipal principal, SystemLogStore store,
            CancellationToken ct) =>
        {
            await store.SaveSettingsAsync(settings, principal.Identity?.Name, ct);
            // The response returns store.Settings after the save, not the submitted DTO, so the
            // client sees what the store now holds.
            return Results.Ok(store.Settings);
        });

        admin.MapGet("/files", (LogFileService files) => files.List());

        admin.MapGet("/files/{name}", async (HttpContext http, string name, int? lines, LogFileService files,
                CancellationToken ct) =>
        {
            // Without a lines value, 500 lines are returned. The audit records tail.Name from the
            // service rather than the raw route value.
            var tail = await files.TailAsync(name, lines ?? 500, ct);
            Audit.Write(http, "logs.file_viewed", true, http.User.Identity?.Name, tail.Name);
            return tail;
        });

        admin.MapGet("/files/{name}/download", (HttpContext http, string name, LogFileService files) =>
        {
            // Open supplies displayName through its out parameter, and that name is used both for
            // the audit entry and as the download file name.
            var stream = files.Open(name, out var displayName);
            Audit.Write(http, "logs.file_downloaded", true, http.User.Identity?.Name, displayName);
            return Results.File(stream, "text/plain", displayName);
        });
    }
}
