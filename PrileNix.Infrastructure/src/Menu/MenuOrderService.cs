using Microsoft.EntityFrameworkCore;
using PrileNix.Domain;
using PrileNix.Infrastructure.Persistence;

namespace PrileNix.Infrastructure.Menu;

/// <summary>
/// The sidebar's group order: the admin's arrangement, persisted. Saving
/// replaces the whole arrangement: the admin's drag sends the full order of
/// group keys.
/// </summary>
public sealed class MenuOrderService(CoreDbContext db)
{
    /// <summary>The stored arrangement: group keys, in order.</summary>
    public async Task<IReadOnlyList<string>> GetAsync(
        CancellationToken cancellationToken = default)
    {
        return await db.MenuGroupOrder
            .AsNoTracking()
            .OrderBy(e => e.Position)
            .Select(e => e.Key)
            .ToListAsync(cancellationToken);
    }

    public async Task SaveAsync(
        IReadOnlyList<string> groups, CancellationToken cancellationToken)
    {
        // A null list becomes empty and null keys become "", which the length check then rejects.
        // An empty list is valid and clears the arrangement.
        List<string> keys = [.. (groups ?? []).Select(k => k?.Trim() ?? "")];

        // Up to 100 keys, each 1–64 characters after trimming, with no duplicates. Comparison is
        // ordinal, so "A" and "a" are different keys.
        if (keys.Count > 100
            || keys.Any(k => k.Length == 0 || k.Length > 64)
            || keys.Distinct(StringComparer.Ordinal).Count() != keys.Count)
        {
            throw new DomainException("menu_order_invalid");
        }

        // Everything is removed and re-added, and one SaveChanges commits both steps together.
        db.MenuGroupOrder.RemoveRange(
            await db.MenuGroupOrder.ToListAsync(cancellationToken));

        db.MenuGroupOrder.AddRange(
            keys.Select((key, i) => new MenuGroupOrderEntry
            {
                Key = key,
                Position = i,
            }));

        await db.SaveChangesAsync(cancellationToken);
    }
}
