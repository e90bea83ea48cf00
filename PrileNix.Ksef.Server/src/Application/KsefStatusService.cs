/*
 * Reads and refreshes the single stored KSeF availability snapshot. RefreshAsync uses the
 * environment's forced availability or probes the gateway, turns probe errors into Unknown, then
 * creates or updates the one KsefState row inside a unit of work and notifies on a change.
 * GetAsync reads that row without tracking and adds queue counters and the gateway configuration
 * flag. In GetAsync, a forced availability takes precedence over the stored one.
 */
using PrileNix.Contracts.Server;
using PrileNix.Ksef.Contracts;
using PrileNix.Ksef.Server.Domain;
using PrileNix.Ksef.Server.Infrastructure;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

using System.Text.Json;

namespace PrileNix.Ksef.Server.Application;

/// <summary>Status KSeF w bazie snapshotów platformy. Zmiana statusu pisze się do kanału operacyjnego.</summary>
public sealed class KsefStatusService(
    KsefDbContext db,
    IUnitOfWork unitOfWork,
    IKsefGateway gateway,
    KsefNotifications notify,
    KsefEnvironment environment,
    ILogger<KsefStatusService> logger,
    TimeProvider clock)
{
    /// <summary>The last stored probe with the queue counters; a forced test availability shows instead of the probe.</summary>
    public async Task<KsefStatusDto> GetAsync(CancellationToken cancellationToken)
    {
        var endpoint = await environment.GetAsync(cancellationToken);
        var state = await db.States.AsNoTracking().SingleOrDefaultAsync(s => s.Id == KsefState.SingleId, cancellationToken);
        // Messages are stored as JSON text; a missing row or a null result from the deserializer
        // both give an empty list.
        var messages = state is null ? [] : JsonSerializer.Deserialize<List<KsefStatusMessageDto>>(state.Messages, JsonSerializerOptions.Web) ?? [];
        // Failed submissions count as pending alongside Pending and Sending.
        var pending = await db.Submissions.CountAsync(s => s.Status == KsefSubmissionStatus.Pending
            || s.Status == KsefSubmissionStatus.Sending || s.Status == KsefSubmissionStatus.Failed, cancellationToken);
        var rejected = await db.Submissions.CountAsync(s => s.Status == KsefSubmissionStatus.Rejected, cancellationToken);
        var newPurchases = await db.Purchases.CountAsync(p => p.Status == KsefPurchaseStatus.New, cancellationToken);
        // The availability falls back from the forced value to the stored one to Unknown.
        return new KsefStatusDto(endpoint.LighthouseOverride ?? state?.Availability ?? KsefAvailability.Unknown, state?.CheckedAt, messages,
            await gateway.IsConfiguredAsync(cancellationToken), endpoint.Name, pending, rejected, newPurchases, endpoint.PauseOnLighthouse)
        {
            LighthouseOverridden = endpoint.LighthouseOverride is not null,
        };
    }

    public async Task<KsefAvailability> RefreshAsync(CancellationToken cancellationToken)
    {
        var endpoint = await environment.GetAsync(cancellationToken);
        // With no forced value and no configured gateway, Unknown is returned without writing, so
        // the stored snapshot keeps its last probe.
        if (endpoint.LighthouseOverride is null && !await gateway.IsConfiguredAsync(cancellationToken))
            return KsefAvailability.Unknown;

        KsefLighthouse status;
        try
        {
            // A forced availability carries no messages, so stored messages are cleared while it
            // is set.
            status = endpoint.LighthouseOverride is { } forced
                ? new KsefLighthouse(forced, [])
                : await gateway.StatusAsync(cancellationToken);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Cancellation still propagates; any other probe failure is logged and then stored as
            // Unknown like a real result.
            logger.LogWarning(exception, "KSeF Latarnia is not reachable");
            status = new KsefLighthouse(KsefAvailability.Unknown, []);
        }

        // The read, create or update and the notification run together inside one unit of work.
        await unitOfWork.ExecuteAsync(async ct =>
        {
            var state = await db.States.SingleOrDefaultAsync(s => s.Id == KsefState.SingleId, ct);
            if (state is null)
            {
                // The first refresh creates the single row.
                state = KsefState.Create();
                db.States.Add(state);
            }

            // The old availability must be read before Update overwrites it.
            var previous = state.Availability;
            // Because both the old and the new availability must differ from Unknown, a failed
            // probe does not notify: going from Available to Unknown and back to Available sends
            // no notification.
            var changed = state.Update(
                status.Availability,
                JsonSerializer.Serialize(status.Messages, JsonSerializerOptions.Web),
                clock.GetUtcNow());

            // Przy pierwszym pomiarze (Unknown) nie ma "poprzedniego stanu" wartym powiadomienia.
            if (changed && previous != KsefAvailability.Unknown && status.Availability != KsefAvailability.Unknown)
                await notify.StatusChangedAsync(status.Availability, status.Messages.FirstOrDefault()?.Title, ct);
        }, cancellationToken);

        // The caller receives the availability just probed or forced, even when it matches the
        // stored one.
        return status.Availability;
    }
}
