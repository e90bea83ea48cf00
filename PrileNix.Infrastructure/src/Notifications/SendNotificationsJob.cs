using PrileNix.Contracts.Server;

namespace PrileNix.Infrastructure.Notifications;

/// <summary>
/// Core's own job: it sends notifications that are due — the mail / SMS queue
/// driven by <see cref="NotificationSender"/>. Its key is
/// "core.send-notifications"; the batch size is a parameter of the run, a
/// "batch" entry of the parameters (100 when absent).
/// </summary>
public sealed class SendNotificationsJob(NotificationSender sender)
    : IScheduledJob
{
    public const string Key = "core.send-notifications";

    public async Task<JobResult> ExecuteAsync(
        JobContext context, CancellationToken cancellationToken)
    {
        // A missing or non-numeric "batch" gives 100. A number is clamped to 1..1000, so "5000"
        // runs 1000 and "0" runs 1.
        int batch =
            context.Parameters.GetValueOrDefault("batch") is string text
            && int.TryParse(text, out int n)
                ? Math.Clamp(n, 1, 1000)
                : 100;

        NotificationSender.Result result =
            await sender.SendDueAsync(batch, cancellationToken);

        context.Log(
            $"Sent {result.Sent}, failed attempts {result.Failed}, " +
            $"without a channel {result.NoChannel}.");

        // Failed attempts or messages without a channel make the run a warning, reported as
        // sent/total, for example "7/10".
        return result.Failed > 0 || result.NoChannel > 0
            ? JobResult.Warning($"{result.Sent}/{result.Total}")
            : JobResult.Success($"{result.Sent}");
    }
}
