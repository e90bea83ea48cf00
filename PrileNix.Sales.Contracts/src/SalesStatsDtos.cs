using PrileNix.Contracts;

namespace PrileNix.Sales.Contracts;

/// <summary>Sales totals for one period bucket.</summary>
public sealed record SalesStatsBucket(DateOnly Start, decimal Net, decimal Gross, int Documents);

/// <summary>
/// A sales time series over a date range, with its totals, averages and buckets.
/// </summary>
public sealed record SalesSeries(
    DateOnly From,
    DateOnly To,
    decimal Net,
    decimal Gross,
    int Documents,
    decimal AverageNet,
    decimal AverageGross,
    IReadOnlyList<SalesStatsBucket> Buckets);

/// <summary>
/// Sales time series for a period, plus a comparison series.
/// </summary>
public sealed record SalesStatsResponse(SalesSeries Current, SalesSeries Comparison);

/// <summary>Request for a sales ranking over a period.</summary>
public sealed record SalesRankingRequest(
    string Period,
    SalesRankingSubject Subject = SalesRankingSubject.Customers,
    SalesMeasure Measure = SalesMeasure.Net,
    int Top = 5,
    Guid? WarehouseId = null);

/// <summary>One dimension member in a sales ranking.</summary>
public sealed record SalesRankingItem(
    Guid Id,
    string Name,
    decimal Net,
    decimal Gross,
    decimal Share);

/// <summary>
/// The counterparties (or branches) that account for the most sales over a period.
/// </summary>
public sealed record SalesRankingResponse(
    DateOnly From,
    DateOnly To,
    decimal TotalNet,
    decimal TotalGross,
    IReadOnlyList<SalesRankingItem> Items);
