/*
 * Reacts to an approved stock count in two steps: it writes an audit entry to the system log,
 * linked to the count's page path, and then raises an automation event. Both steps carry the
 * count's number, its difference count and its value.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using PrileNix.Contracts.Server;
using PrileNix.Inventory.Contracts;

namespace PrileNix.Inventory.Server.Application;

/// <summary>
/// The posting of a stock count enters the audit log and reaches the automation layer.
/// </summary>
internal sealed class StocktakingApprovedHandler(IAutomationEvents automation, ISystemLog log)
    : IPostCommitEventHandler<StocktakingApprovedEvent>
{
    public async Task HandleAsync(StocktakingApprovedEvent approved, CancellationToken cancellationToken)
    {
        // The value is formatted once, with two decimals and the invariant culture, so the log and
        // the automation payload show the same text on any server locale. For example, 1234.5
        // becomes "1234.50".
        var value = approved.Value.ToString("0.00", CultureInfo.InvariantCulture);

        log.Write(SystemLogEvent.Audit("inventory.stocktaking", "Audit.inventory.stocktaking_approved",
            approved.Number, approved.Differences, value)
            with { Link = $"inventory/stocktakings/{approved.StocktakingId}" });

        // The audit entry is handed to the log before this call starts, so it is written even if
        // raising the automation event fails.
        await automation.RaiseAsync(new AutomationEvent(
            "inventory.stocktaking.approved", approved.OccurredAt,
            new Dictionary<string, string>
            {
                ["subject"] = $"{approved.Number} – {approved.Differences}",
                ["number"] = approved.Number,
                ["differences"] = approved.Differences.ToString(CultureInfo.InvariantCulture),
                ["value"] = value,
            },
            [new AutomationLink("inventory.stocktaking", approved.StocktakingId, approved.Number)],
            null),
            cancellationToken);
    }
}
