namespace PrileNix.Inventory.Contracts;

/// <summary>One summary row per movement type, reason and cost center: the number of
/// documents, their total quantity and their value.</summary>
public sealed record InternalSummaryRowDto(
	StockMovementType Type, string? ReasonCode, string? ReasonName, string CostCenterName,
	int Documents, decimal Quantity, decimal Value);
