using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using PrileNix.Contracts.Server;

namespace PrileNix.Ksef.Server.Application;

/// <summary>
/// Runs the configured per-seller rules over saved purchase invoices. Fetching is done by
/// <see cref="KsefPurchaseService"/>.
/// </summary>
public sealed partial class KsefPurchaseRuleRunner(
    PrileNix.Ksef.Server.Infrastructure.KsefDbContext db,
    KsefPurchaseService purchases,
    IServiceScopeFactory scopes,
    ILogger<KsefPurchaseRuleRunner> logger)
{
    /// <summary>Fetch saved purchase invoices for the last <paramref name="days"/> days and run the pipeline on them.</summary>
    public Task<(int ItemsFetched, int ItemsProcessed, int EventsApplied)> ImportAsync(
        int days, CancellationToken cancellationToken, IOperationProgress? progress = null) =>
        ImportAsync(() => purchases.FetchAsync(days, cancellationToken, progress), cancellationToken, progress);

    /// <summary>Fetch saved purchase invoices issued within [<paramref name="from"/>, <paramref name="to"/>] and run the pipeline on them.</summary>
    public Task<(int ItemsFetched, int ItemsProcessed, int EventsApplied)> ImportAsync(
        DateOnly from, DateOnly to, CancellationToken cancellationToken, IOperationProgress? progress = null) =>
        ImportAsync(() => purchases.FetchAsync(from, to, cancellationToken, progress), cancellationToken, progress);

    /// <summary>
    /// Shared body of both public overloads. Fetching is passed in as a delegate, so it runs here
    /// and the empty-result check covers both day-count and date-range imports.
    /// </summary>
    private async Task<(int ItemsFetched, int ItemsProcessed, int EventsApplied)> ImportAsync(
        Func<Task<IReadOnlyList<Guid>>> fetch, CancellationToken cancellationToken, IOperationProgress? progress)
    {
        var added = await fetch();
        // Nothing fetched means the pipeline is skipped entirely and all three counts are zero.
        if (added.Count == 0)
            return (0, 0, 0);
        // Only the ids from this fetch go through, with automaticOnly set and no acting user.
        var (processed, applied) = await ApplyAsync(added, automaticOnly: true, by: null, cancellationToken, progress);
        // ItemsFetched counts fetched ids, whether or not rules processed them.
        return (added.Count, processed, applied);
    }
}
