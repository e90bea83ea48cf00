/*
 * Maps the operator endpoints for updating the host: a status read for the running version, a
 * package upload spread over several requests, and trial and production steps. The upload goes in
 * this order: start with the total size, PUT chunks at byte offsets, then POST to finish. DELETE
 * discards the package. Each handler only forwards to UpdateService, and the actions that change
 * state pass it the caller's name.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Mvc;
using PrileNix.Contracts.Plugins;
using PrileNix.Contracts.Updates;
using PrileNix.Domain;
using PrileNix.Infrastructure.Installation;

namespace PrileNix.Api.Endpoints;

public static class OperatorUpdateEndpoints
{
    public static void MapOperatorUpdateEndpoints(this IEndpointRouteBuilder panel)
    {
        panel.MapGet("/update", (UpdateService updates) => updates.Status(HostVersion.Current));

        panel.MapPost("/update/package/start", async (
            StartPackageUploadRequest request,
            UpdateService updates,
            CancellationToken ct) =>
        {
            await updates.StartUploadAsync(request.Size, ct);
            return Results.NoContent();
        });

        // The chunk body goes to AppendAsync as a stream, and its result is returned unchanged.
        // The size limit caps one request at 4 × 1024 × 1024 + 1024 = 4,195,328 bytes, which is a
        // 4 MiB chunk plus 1 KiB.
        panel.MapPut("/update/package", (
                [FromQuery] long offset,
                HttpRequest request,
                UpdateService updates,
                CancellationToken ct) =>
                updates.AppendAsync(offset, request.Body, ct))
            .WithMetadata(new RequestSizeLimitAttribute(4 * 1024 * 1024 + 1024));

        panel.MapPost("/update/package", async (
            ClaimsPrincipal principal,
            UpdateService updates,
            CancellationToken ct) =>
        {
            await updates.FinishUploadAsync(Name(principal), ct);
            return Results.NoContent();
        });

        panel.MapDelete("/update/package", (ClaimsPrincipal principal, UpdateService updates) =>
        {
            updates.DiscardPackage(Name(principal));
            return Results.NoContent();
        });

        panel.MapPost("/update/trial", (
            StartUpdateTrialRequest request,
            ClaimsPrincipal principal,
            UpdateService updates) =>
        {
            updates.StartTrial(request, Name(principal));
            return Results.NoContent();
        });

        panel.MapDelete("/update/trial", (ClaimsPrincipal principal, UpdateService updates) =>
        {
            updates.RemoveTrial(Name(principal));
            return Results.NoContent();
        });

        panel.MapPost("/update/production", (
            UpdateProductionRequest request,
            ClaimsPrincipal principal,
            UpdateService updates) =>
        {
            updates.UpdateProduction(request, Name(principal));
            return Results.NoContent();
        });
    }

    /// <summary>
    /// Falls back to "operator" when the principal has no identity or the identity has no name, so
    /// the service never receives null.
    /// </summary>
    private static string Name(ClaimsPrincipal principal) => principal.Identity?.Name ?? "operator";
}
