/*
 * Maps admin routes for scheduled jobs under "/admin/jobs", all gated by the jobs-manage
 * permission. Each route delegates to JobAdminService to list jobs, save a schedule, preview a
 * cron expression, start a run or read run history.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using PrileNix.Contracts.Api;
using PrileNix.Contracts.Jobs;
using PrileNix.Contracts.Server;
using PrileNix.Infrastructure.Jobs;

namespace PrileNix.Api.Endpoints;

public static class JobEndpoints
{
    public static void MapJobEndpoints(this IEndpointRouteBuilder api)
    {
        var jobs = api.MapGroup("/admin/jobs").WithTags("Jobs").RequirePermission("core.jobs.manage");

        jobs.MapGet("/", async (JobAdminService service, CancellationToken ct)
            => await service.GetAsync(ct));
        jobs.MapPut("/{key}", async (string key, SaveJobScheduleRequest request, JobAdminService service, CancellationToken ct) =>
        {
            await service.SaveAsync(key, request, ct);
            return Results.NoContent();
        });
        jobs.MapGet("/cron-preview", (string cron, string? timeZone, JobAdminService service)
            => service.Preview(cron, timeZone));

        // The run is attributed to the caller's "sub" claim parsed as a Guid, so a missing or
        // non-Guid claim throws. The id returned is wrapped in CreatedResponse under 200 OK.
        jobs.MapPost("/{key}/run", async (string key, ClaimsPrincipal principal, JobAdminService service, CancellationToken ct) =>
            Results.Ok(new CreatedResponse(await service.RunNowAsync(key, Guid.Parse(principal.FindFirstValue("sub")!), ct))))
            .WithoutTransaction();
        // Take defaults to 50 when the query omits it.
        jobs.MapGet("/{key}/runs", async (string key, int? take, JobAdminService service, CancellationToken ct)
            => await service.HistoryAsync(key, take ?? 50, ct));
    }
}
