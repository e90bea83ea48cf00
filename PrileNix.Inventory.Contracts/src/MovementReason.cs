/*
 * Holds a movement reason as a read-only reply record and as a mutable save request.
 */
namespace PrileNix.Inventory.Contracts;

/// <summary>API shape of one movement reason.</summary>
public sealed record MovementReasonDto(
	string Code, string Name, IReadOnlyList<StockMovementType> Types, bool IsActive, int Order);

public sealed class SaveMovementReasonRequest
{
	public string Code { get; set; } = "";
	public string Name { get; set; } = "";
	public List<StockMovementType> Types { get; set; } = new();
	/// <summary>
	/// New reasons default to active.
	/// </summary>
	public bool IsActive { get; set; } = true;
	public int Order { get; set; }
}
