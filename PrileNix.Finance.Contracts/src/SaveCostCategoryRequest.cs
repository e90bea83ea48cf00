namespace PrileNix.Finance.Contracts;

/// <summary>Saving an item in the Company's cost-category dictionary.</summary>
public sealed class SaveCostCategoryRequest
{
    public string Code { get; set; } = "";

    public string Name { get; set; } = "";

    public VatDeduction DefaultDeduction { get; set; }

    /// <summary>
    /// Defaults to true, so a request that omits it saves an active item.
    /// </summary>
    public bool IsActive { get; set; } = true;
}
