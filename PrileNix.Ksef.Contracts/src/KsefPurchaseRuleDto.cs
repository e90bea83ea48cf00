namespace PrileNix.Ksef.Contracts;

/// <param name="CategoryId">Settled GL category — <c>null</c> for a cost center-only rule (simple
/// model: either a category (which drives the VAT deduction) or a cost center).</param>
/// <param name="Deduction">Override of the category deduction — <c>null</c> = inherit the
/// category's deduction. Unused when no category is set.</param>
/// <param name="EffectiveDeduction">Deduction that will actually be applied (override or category).</param>
public sealed record KsefPurchaseRuleDto(
    Guid Id,
    string SellerNip,
    string SellerName,
    KsefPurchaseKind Kind,
    Guid? CategoryId,
    string? CategoryName,
    PrileNix.Finance.Contracts.VatDeduction? Deduction,
    PrileNix.Finance.Contracts.VatDeduction EffectiveDeduction,
    Guid? PointOfSaleId,
    string? PointOfSaleName,
    string? Description,
    bool AutoRegister,
    bool IsActive,
    string UpdatedBy,
    DateTimeOffset UpdatedAt);
