using System.Globalization;
using PrileNix.Contracts.Settings;
using PrileNix.Sales.Contracts;

namespace PrileNix.Sales.Client.Widgets;

/// <summary>Localized text and small computations shared by the sales dashboard widgets.</summary>
internal static class SalesWidgetText
{
    /// <summary>
    /// Any measure other than Gross yields Net. The bucket overload below keeps the same rule.
    /// </summary>
    public static decimal Value(SalesSeries series, SalesMeasure measure) =>
        measure == SalesMeasure.Gross ? series.Gross : series.Net;

    public static decimal Value(SalesStatsBucket bucket, SalesMeasure measure) =>
        measure == SalesMeasure.Gross ? bucket.Gross : bucket.Net;

    /// <summary>Change versus the equal previous period, in percent (null when the previous period is zero).</summary>
    public static decimal? Change(decimal current, decimal previous) =>
        previous == 0 ? null : decimal.Round((current - previous) / Math.Abs(previous) * 100m, 1);

    /// <summary>Day grouping up to 62 days, week up to 200 days, month for longer periods.</summary>
    public static StatsGrouping AutoGrouping(string period)
    {
        // The period is resolved against today's local date, so its length in days is measured
        // from today.
        int days = Periods.Resolve(period, DateOnly.FromDateTime(DateTime.Today)).Days;
        // Bounds are inclusive: 62 days gives Day, 63 and 200 give Week, 201 gives Month.
        return days <= 62 ? StatsGrouping.Day : days <= 200 ? StatsGrouping.Week : StatsGrouping.Month;
    }

    /// <summary>Short axis label for a bucket starting on the given day.</summary>
    public static string Label(DateOnly start, StatsGrouping grouping) =>
        grouping == StatsGrouping.Month ? start.ToString("MMM yyyy", CultureInfo.CurrentCulture)
            : start.ToString("dd.MM", CultureInfo.CurrentCulture);

    /// <summary>Formats an amount for display without a currency symbol (symbol shown by the caller).</summary>
    public static string Money(decimal value) => value.ToString("N2", CultureInfo.CurrentCulture);

    /// <summary>Formats a percentage value for display.</summary>
    public static string Percent(decimal value) => value.ToString("N1", CultureInfo.CurrentCulture) + "%";

    /// <summary>Width of a progress bar segment for a share expressed in [0, 1].</summary>
    public static string Width(decimal share) =>
        (share * 100m).ToString("0.#", CultureInfo.InvariantCulture) + "%";
}
