/*
 * Request shapes for a stock movement: a header with optional source and target warehouses, then
 * product lines.
 */
namespace PrileNix.Inventory.Contracts;

public sealed class StockMovementLineRequest
{
	public Guid ProductId { get; set; }
	public decimal Quantity { get; set; } = 1;
	public decimal? UnitPrice { get; set; }
}

public sealed class CreateStockMovementRequest
{
	public StockMovementType Type { get; set; }
	public Guid? SourceWarehouseId { get; set; }
	public Guid? TargetWarehouseId { get; set; }
	public string? Note { get; set; }
	/// <summary>
	/// Defaults to true when the caller omits it.
	/// </summary>
	public bool Post { get; set; } = true;
	public List<StockMovementLineRequest> Lines { get; set; } = new();
}
