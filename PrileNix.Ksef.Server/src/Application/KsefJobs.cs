/*
 * Three scheduled jobs, each of which opens a fresh async service scope per run, resolves one KSeF
 * service from it and turns its counts into a log entry and a JobResult. The scope is disposed
 * when ExecuteAsync returns, so scoped dependencies last for a single run only. The send job
 * queues new items before sending due ones, the import job pulls purchase invoices over a
 * configurable number of days, and the status job refreshes KSeF availability.
 */
using PrileNix.Contracts.Server;
using PrileNix.Ksef.Server.Infrastructure;
using Microsoft.Extensions.DependencyInjection;

namespace PrileNix.Ksef.Server.Application;

// =============================================================================
// Zadania harmonogramu KSeF (IScheduledJob): wysyłka kolejki, import faktur
// zakupu i sprawdzanie dostępności.
// =============================================================================

public sealed class KsefSendJob : IScheduledJob
{
    private readonly IServiceScopeFactory scopes;
    public KsefSendJob(IServiceScopeFactory scopes) => this.scopes = scopes;

    public async Task<JobResult> ExecuteAsync(JobContext context, CancellationToken cancellationToken)
    {
        await using var scope = scopes.CreateAsyncScope();
        var send = scope.ServiceProvider.GetRequiredService<KsefSendService>();
        // Queuing runs before sending, within the same scope and run.
        var queued = await send.EnqueueNewAsync(cancellationToken);
        var (accepted, rejected, failed, skipped) = await send.SendDueAsync(20, null, cancellationToken);
        context.Log($"Queued {queued}, accepted {accepted}, rejected {rejected}, failed {failed}{(skipped is null ? "" : " (skipped: " + skipped + ")")}.");
        // Any rejected or failed item turns the run into a warning whose message reads
        // accepted/rejected/failed, e.g. 5/1/0; the skipped value appears only in the log, and
        // only when it is not null.
        return rejected > 0 || failed > 0
            ? JobResult.Warning($"{accepted}/{rejected}/{failed}")
            : JobResult.Success($"{accepted}");
    }
}

public sealed class KsefImportJob : IScheduledJob
{
    private readonly IServiceScopeFactory scopes;
    public KsefImportJob(IServiceScopeFactory scopes) => this.scopes = scopes;

    public async Task<JobResult> ExecuteAsync(JobContext context, CancellationToken cancellationToken)
    {
        await using var scope = scopes.CreateAsyncScope();
        var settings = await scope.ServiceProvider.GetRequiredService<IPluginSettings>().GetAsync("ksef", cancellationToken);
        // import_days is read from the ksef plugin settings, with 3 passed as the fallback value.
        var (imported, ruled, waiting) = await scope.ServiceProvider.GetRequiredService<KsefPurchaseRuleRunner>()
            .ImportAsync(settings.Int("import_days", 3), cancellationToken);
        context.Log($"New purchase invoices: {imported}, registered by rules: {ruled}, waiting in spite of a rule: {waiting}.");
        // A warning is raised only when invoices are still waiting despite a rule; new imports on
        // their own count as success.
        return waiting > 0
            ? JobResult.Warning($"{imported}/{ruled}/{waiting}")
            : JobResult.Success($"{imported}");
    }
}

public sealed class KsefStatusJob : IScheduledJob
{
    private readonly IServiceScopeFactory scopes;
    public KsefStatusJob(IServiceScopeFactory scopes) => this.scopes = scopes;

    public async Task<JobResult> ExecuteAsync(JobContext context, CancellationToken cancellationToken)
    {
        await using var scope = scopes.CreateAsyncScope();
        var availability = await scope.ServiceProvider.GetRequiredService<KsefStatusService>().RefreshAsync(cancellationToken);
        context.Log($"KSeF: {availability}.");
        // Maintenance counts as success just like Available; every other state becomes a warning
        // named after the enum value.
        return availability is PrileNix.Ksef.Contracts.KsefAvailability.Available
            or PrileNix.Ksef.Contracts.KsefAvailability.Maintenance
            ? JobResult.Success(availability.ToString())
            : JobResult.Warning(availability.ToString());
    }
}
