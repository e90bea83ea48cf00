/*
 * Maps the authorized HTTP routes for one list, picked by the {key} route value, and for the
 * caller's saved list exports. Each list handler first builds a ListUser from the caller's claims
 * through UserAsync. It then hands the key, the request body and that user to ListService,
 * ListFilterSetService or ListExportService. The export-library routes work differently: they use
 * ICurrentUser.UserId to scope every read or delete in ListExportStore to the caller's own files.
 */
using System;
using System.Linq;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using PrileNix.Contracts.Lists;
using PrileNix.Contracts.Server;
using PrileNix.Domain;
using PrileNix.Infrastructure.Lists;
using PrileNix.Infrastructure.Lists.Export;
using PrileNix.Infrastructure.Logs;
using PrileNix.Infrastructure.Security;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace PrileNix.Api.Endpoints;

/// <summary>D9: the list endpoints.</summary>
public static class ListEndpoints
{
    public static void MapListEndpoints(this IEndpointRouteBuilder api)
    {
        // Every route in this group inherits the {key} parameter and requires an authenticated
        // caller.
        var group = api.MapGroup("/lists/{key}").WithTags("Lists").RequireAuthorization();

        // GetSchema and Check are synchronous, so the only awaited work in those handlers is
        // resolving the user.
        group.MapGet("/schema", async (string key, ClaimsPrincipal principal,
            PermissionService permissions, ListService lists, CancellationToken ct) =>
            lists.GetSchema(key, await UserAsync(principal, permissions, ct)));

        group.MapPost("/query", async (string key, ListQueryRequest request,
            ClaimsPrincipal principal, PermissionService permissions, ListService lists,
            CancellationToken ct) => await lists.QueryAsync(key, request,
                await UserAsync(principal, permissions, ct), ct))
                .WithoutTransaction();

        group.MapGet("/layouts", async (string key, ClaimsPrincipal principal,
            PermissionService permissions, ListService lists, CancellationToken ct) =>
            await lists.GetLayoutsAsync(key, await UserAsync(principal, permissions, ct), ct));

        group.MapPost("/layouts/check", async (string key, ListLayout layout,
            ClaimsPrincipal principal, PermissionService permissions, ListService lists,
            CancellationToken ct) => lists.Check(key, layout,
                await UserAsync(principal, permissions, ct)))
                .WithoutTransaction();

        // The regex constraint lets only "user" or "company" match, so any other scope never
        // reaches the handler. The handler turns scope into a flag: "company" gives true and
        // "user" gives false.
        group.MapPut("/layouts/{scope:regex(^(user|company)$)}", async (string key,
            string scope, ListLayout layout, ClaimsPrincipal principal,
            PermissionService permissions, ListService lists, CancellationToken ct) =>
            await lists.SaveAsync(key, layout, scope == "company",
                await UserAsync(principal, permissions, ct), ct));

        group.MapDelete("/layouts/{scope:regex(^(user|company)$)}", async (string key,
            string scope, ClaimsPrincipal principal, PermissionService permissions,
            ListService lists, CancellationToken ct) =>
        {
            await lists.DeleteAsync(key, scope == "company",
                await UserAsync(principal, permissions, ct), ct);
            return Results.NoContent();
        });

        group.MapGet("/filter-sets", async (string key, ClaimsPrincipal principal,
            PermissionService permissions, ListFilterSetService sets, CancellationToken ct) =>
            await sets.GetAsync(key, await UserAsync(principal, permissions, ct), ct));

        group.MapPost("/filter-sets", async (string key, SaveListFilterSetRequest request,
            ClaimsPrincipal principal, PermissionService permissions,
            ListFilterSetService sets, CancellationToken ct) =>
            await sets.SaveAsync(key, request, await UserAsync(principal, permissions, ct), ct));

        group.MapDelete("/filter-sets/{id:guid}", async (string key, Guid id,
            ClaimsPrincipal principal, PermissionService permissions,
            ListFilterSetService sets, CancellationToken ct) =>
        {
            await sets.DeleteAsync(key, id, await UserAsync(principal, permissions, ct), ct);
            return Results.NoContent();
        });

        group.MapPut("/filter-sets/default", async (string key,
            SetListFilterDefaultRequest request, ClaimsPrincipal principal,
            PermissionService permissions, ListFilterSetService sets,
            CancellationToken ct) =>
        {
            await sets.SetDefaultAsync(key, request,
                await UserAsync(principal, permissions, ct), ct);
            return Results.NoContent();
        });

        // Path and search are plain strings bound from the query string, so path is required and
        // search can be left out and arrive as null.
        group.MapGet("/values", async (string key, string path, string? search,
            ClaimsPrincipal principal, PermissionService permissions,
            ListFilterSetService sets, CancellationToken ct) =>
            await sets.ValuesAsync(key, path, search,
                await UserAsync(principal, permissions, ct), ct))
                .WithoutTransaction();

        group.MapPost("/export", async (string key, ListExportRequest request,
            HttpContext http, ClaimsPrincipal principal, PermissionService permissions,
            ListExportService exports, ICurrentUser current, CancellationToken ct) =>
        {
            // A null user name is passed to the export as an empty string, while the audit entry
            // below receives the raw, possibly null, name.
            var response = await exports.ExportAsync(
                key,
                request,
                await UserAsync(principal, permissions, ct),
                current.UserName ?? "",
                ct);
            // The audit entry is written only after ExportAsync returns, so a failed export is not
            // logged. The format is upper-cased before logging; for example, a format whose string
            // is "Csv" is recorded as "CSV", together with the row count of the response.
            Audit.Write(http, "lists.export", true, current.UserName,
                key, request.Format.ToString().ToUpperInvariant(), response.Rows);
            return response;
        })
        .WithoutTransaction();

        // C9: the exports library of the system logged on user; it is not by list,
        // the exports of every list are listed under the same account.
        var exportGroup = api.MapGroup("/list-exports")
            .WithTags("Lists").RequireAuthorization();

        // The caller's id comes from ICurrentUser rather than the "sub" claim. UserId!.Value
        // throws InvalidOperationException if that id is null.
        exportGroup.MapGet("", async (ICurrentUser user, ListExportStore store,
            CancellationToken ct)
            => await store.ListAsync(user.UserId!.Value, ct));

        exportGroup.MapGet("/{id:guid}/file", async (Guid id, ICurrentUser user,
            ListExportStore store, CancellationToken ct) =>
        {
            // The store gets the caller's id together with the export id, so an export under
            // another account is not found. A null result becomes a NotFoundException.
            var found = await store.FindAsync(user.UserId!.Value, id, ct)
                ?? throw new NotFoundException("ListExport", id);
            var (meta, path) = found;
            // The file is served from its stored path. The content type comes from the saved
            // format and the download name from the saved file name.
            return Results.File(path, ListExportService.ContentType(meta.Format),
                meta.FileName);
        });

        exportGroup.MapDelete("/{id:guid}", (Guid id, ICurrentUser user,
            ListExportStore store) =>
        {
            // Delete is synchronous and its result is not checked, so the route answers 204
            // whether or not the export existed.
            store.Delete(user.UserId!.Value, id);
            return Results.NoContent();
        }).WithoutTransaction();
    }

    /// <summary>
    /// Collects every "role" claim value and resolves the effective permissions for those roles. It
    /// pairs them with the user id from the "sub" claim. Guid.Parse throws if "sub" is missing or
    /// is not a GUID, so a request without it fails before any service call.
    /// </summary>
    private static async Task<ListUser> UserAsync(
        ClaimsPrincipal principal, PermissionService permissions, CancellationToken ct)
    {
        var roles = principal.FindAll("role").Select(c => c.Value);
        var userId = Guid.Parse(principal.FindFirstValue("sub")!);
        var effective = await permissions.GetForRolesAsync(roles, ct);
        return new ListUser(userId, effective);
    }
}
