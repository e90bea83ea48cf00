using PrileNix.Domain;

namespace PrileNix.Inventory.Server.Domain;

/// <summary>
/// Works the movement ledger: locates a balance by warehouse and product,
/// creates one on first reference, and records which balances are new so the
/// caller can stage them. Pure balance arithmetic, so it carries no database type.
/// </summary>
public sealed class StockLedger
{
    private readonly Dictionary<(Guid Warehouse, Guid Product), StockLevel> _levels;
    private readonly List<StockLevel> _created;

    public StockLedger(IEnumerable<StockLevel> existing)
    {
        // A duplicate warehouse and product pair among the loaded balances throws here.
        _levels = existing.ToDictionary(l => (l.WarehouseId, l.ProductId));
        _created = new List<StockLevel>();
    }

    /// <summary>Balances first referenced by this ledger rather than loaded.</summary>
    public IReadOnlyList<StockLevel> Created => _created;

    public StockLevel For(Guid warehouseId, Guid productId)
    {
        if (_levels.TryGetValue((warehouseId, productId), out var level))
        {
            return level;
        }
        level = new StockLevel(warehouseId, productId);
        // Registering the new balance in both collections means a repeat call returns the same
        // instance, and Created lists it only once.
        _levels.Add((warehouseId, productId), level);
        _created.Add(level);
        return level;
    }
}
