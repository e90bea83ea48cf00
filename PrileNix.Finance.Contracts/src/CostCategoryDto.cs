namespace PrileNix.Finance.Contracts;

/// <summary>Dictionary entry for a cost category.</summary>
public sealed record CostCategoryDto(Guid Id, string Code, string Name, VatDeduction DefaultDeduction, bool IsActive);
