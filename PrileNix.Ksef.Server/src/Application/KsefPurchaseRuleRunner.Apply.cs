using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using PrileNix.Contracts.Server;
using PrileNix.Ksef.Contracts;

namespace PrileNix.Ksef.Server.Application;

public sealed partial class KsefPurchaseRuleRunner
{
    /// <summary>
    /// Registers new purchases (only <paramref name="ids"/> when given) as costs by their seller's active cost rule;
    /// with <paramref name="automaticOnly"/> only rules set to register automatically apply. Each registration runs in
    /// its own scope, so one failure leaves the rest; a failed one keeps its reason on the purchase. Returns the
    /// registered count and the count left waiting in spite of a rule.
    /// </summary>
    public async Task<(int Registered, int Waiting)> ApplyAsync(IReadOnlyList<Guid>? ids, bool automaticOnly, string? by,
        CancellationToken cancellationToken, IOperationProgress? progress = null)
    {
        var candidates = await db.Purchases.AsNoTracking()
            .Where(p => p.Status == KsefPurchaseStatus.New && (ids == null || ids.Contains(p.Id)))
            .Join(db.PurchaseRules.Where(r => r.IsActive && r.Kind == KsefPurchaseKind.Cost && (!automaticOnly || r.AutoRegister)),
                p => p.SellerNip, r => r.SellerNip, (p, r) => new { p.Id, p.InvoiceNumber, Rule = r })
            .ToListAsync(cancellationToken);

        int registered = 0, waiting = 0;
        progress?.Step("Ksef.PurchaseRule.Operation.Registering");
        foreach (var candidate in candidates)
        {
            try
            {
                await using var scope = scopes.CreateAsyncScope();
                await scope.ServiceProvider.GetRequiredService<KsefPurchaseService>()
                    .RegisterByRuleAsync(candidate.Id, candidate.Rule, by ?? KsefSaleKeys.Source, cancellationToken);
                registered++;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                logger.LogWarning(ex, "KSeF: purchase {Number} was not registered by its rule", candidate.InvoiceNumber);
                await purchases.NotByRuleAsync(candidate.Id, ex, cancellationToken);
                waiting++;
            }
            progress?.Count(registered + waiting, candidates.Count);
        }
        return (registered, waiting);
    }
}
