namespace PrileNix.Sales.Contracts;

/// <summary>Разрешённая цена строки документа: прайс продаж (каталог + наценки) или цена вручную.</summary>
public sealed record PriceSource(string Kind, string Description, Guid? Id = null)
{
    public const string CatalogKind = "catalog";
    public const string ManualKind = "manual";

    /// <summary>
    /// Shared catalog source with no description and no Id. Being a record, it equals any catalog
    /// source built the same way.
    /// </summary>
    public static readonly PriceSource Catalog = new(CatalogKind, "");
}

public sealed record SalesPrice(Guid ProductId, decimal ListPrice, decimal LineDiscountPercent, PriceSource Source)
{
    /// <summary>Цена до скидки покупателя: списочная минус скидка строки.</summary>
    public decimal NetPrice => DocumentCalculator.Discounted(ListPrice, LineDiscountPercent);

    /// <summary>Прайс задаёт цену sales-core-ом без скидки покупателя.</summary>
    public bool ExcludesCustomerDiscount { get; init; }

    /// <summary>Прайс задаёт цену (не вручную) — клиент не может присылать свою цену.</summary>
    public bool IsBinding { get; init; }
}

public sealed class SalesPricesRequest
{
    public Guid? CustomerId { get; set; }

    /// <summary>Дата действия прайса; null = день проведения.</summary>
    public DateOnly? Date { get; set; }

    /// <summary>
    /// Starts empty rather than null, so callers can add to it without a check.
    /// </summary>
    public List<Guid> ProductIds { get; set; } = [];
}

/// <summary>
/// Flat form of SalesPrice for serialization. The source is split into kind and text, and its Id is
/// not carried.
/// </summary>
public sealed record SalesPriceDto(
    Guid ProductId,
    decimal ListPrice,
    decimal LineDiscountPercent,
    string SourceKind,
    string SourceText,
    bool ExcludesCustomerDiscount = false,
    bool Binding = false);

public sealed record SalesPriceSourcesDto(bool Active);

/// <summary>Кредитный лимит корпоративного клиента и текущая экспозиция.</summary>
public sealed record CustomerCreditState(decimal? Limit, decimal Exposure);
