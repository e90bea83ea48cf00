namespace PrileNix.Sales.Contracts;

/// <summary>
/// Catalogue of the sales stats widgets on the CRM dashboard. The dashboard only
/// persists the name and preserves unknown names, so adding a widget needs no
/// change elsewhere.
/// </summary>
public static class SalesWidgets
{
    /// <summary>Headline counts: goods and context vouchers over the period.</summary>
    public const string PeriodSales = "sales.period-sales";

    /// <summary>This period against the previous one, per day or per week.</summary>
    public const string PeriodComparison = "sales.period-comparison";

    /// <summary>
    /// Dashboards save only this name. Renaming it leaves saved layouts holding an unknown name,
    /// which is kept but no longer matches this widget.
    /// </summary>
    public const string Ranking = "sales.ranking";

    /// <summary>Executed orders counted per status, in board order.</summary>
    public const string OrdersByStatus = "sales.orders-by-status";
}
