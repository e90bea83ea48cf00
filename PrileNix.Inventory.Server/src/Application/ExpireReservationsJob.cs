using System.Globalization;

using PrileNix.Contracts.Server;

namespace PrileNix.Inventory.Server.Application;

/// <summary>
/// Scheduled job that releases stock reservations whose <c>ExpiresAt</c> passed — so a quote
/// or an order that nobody finished does not hold the stock.
/// </summary>
internal sealed class ExpireReservationsJob(StockReservationService reservations) : IScheduledJob
{
    public const string Key = "inventory.expire-reservations";

    public async Task<JobResult> ExecuteAsync(JobContext context, CancellationToken cancellationToken)
    {
        // A missing or non-numeric batch falls back to 500. Any other value is clamped to 1..5000,
        // so 0 becomes 1 and 20000 becomes 5000.
        var batch = int.TryParse(context.Parameters.GetValueOrDefault("batch"), out var parsed)
            ? Math.Clamp(parsed, 1, 5000)
            : 500;

        var expired = await reservations.ExpireDueAsync(batch, cancellationToken);
        context.Log($"Expired reservations: {expired}.");
        // The count is formatted with the invariant culture.
        return JobResult.Success(expired.ToString(CultureInfo.InvariantCulture));
    }
}
