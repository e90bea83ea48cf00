namespace PrileNix.Sales.Contracts;

/// <summary>
/// Product price for customer and date.
/// </summary>
public sealed record CustomerPrice(
    Guid ProductId,
    decimal ListPrice,
    decimal DiscountPercent,
    decimal NetPrice,
    decimal VatRate,
    string VatCode,
    decimal GrossPrice)
{
    /// <summary>
    /// Price source.
    /// </summary>
    public PriceSource Source { get; init; } = PriceSource.Catalog;
}

/// <summary>
/// Price query for customer and date.
/// </summary>
/// <param name="CustomerId">Optional customer.</param>
/// <param name="Date">Pricing date.</param>
/// <param name="ProductIds">Requested products.</param>
public sealed record PriceQuery(Guid? CustomerId, DateOnly Date, IReadOnlyCollection<Guid> ProductIds);
