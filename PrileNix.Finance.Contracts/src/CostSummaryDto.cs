namespace PrileNix.Finance.Contracts;

/// <summary>Month totals for the costs dashboard with a split by point of sale and category.</summary>
public sealed record CostSummaryDto(
    DateOnly Month,
    decimal Net,
    decimal DeductibleVat,
    decimal CostAmount,
    decimal PreviousNet,
    IReadOnlyList<CostShareDto> ByPointOfSale,
    IReadOnlyList<CostShareDto> ByCategory);

/// <summary>Net amount and cost share for one point of sale or category.</summary>
public sealed record CostShareDto(string Name, decimal Net, decimal CostAmount);
