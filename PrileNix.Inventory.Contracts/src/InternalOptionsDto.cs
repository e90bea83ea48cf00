/*
 * Groups the cost center and employee option lists returned together.
 */
namespace PrileNix.Inventory.Contracts;

public sealed record InternalOptionsDto(
    IReadOnlyList<InternalOptionDto> CostCenters,
    IReadOnlyList<InternalOptionDto> Employees);
