using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using PrileNix.Contracts.Server;
using PrileNix.Contracts.Settings;
using PrileNix.Domain;
using PrileNix.Sales.Contracts;
using PrileNix.Sales.Server.Domain;
using PrileNix.Sales.Server.Infrastructure;

namespace PrileNix.Sales.Server.Application;

/// <summary>
/// Read-side sales statistics: the time series behind KPIs/charts, sales-by-order-status and the
/// top-N ranking. A query service over the SAME document / order rows the posting & trade reports
/// use — no new measure, and nothing written back. The period is server-resolved
/// from the shared <see cref="Periods"/> kernel.
///
/// Grouping and the ranking read paths run in SQL and return only aggregates. The daily grouping
/// uses <see cref="DbTime.LocalDate"/>, which is valid only inside server-evaluated GROUP BY / WHERE /
/// ORDER BY; filtering is done on half-open UTC instants, and the re-bucketing to
/// week / month is done on the per-day aggregates, never per row.
/// </summary>
public sealed class SalesStatsService(SalesDbContext db, IBusinessCalendar calendar)
{
    /// <summary>The upper clamp on a ranking's <c>Top</c>.</summary>
    public const int MaxTop = 50;

    /// <summary>
    /// Revenue and counts over one period, optionally compared against the equally long previous or
    /// SPLY window. <see cref="SalesSeries.Buckets"/> is dense — one entry per calendar slot of the
    /// grouping — so a chart never has holes; summaries (totals/avg) are recomputed from the full
    /// period, not summed off the rounded per-bucket figures.
    /// </summary>
    public async Task<SalesStatsResponse> GetSalesAsync(SalesStatsRequest request, CancellationToken cancellationToken)
    {
        var period = Period(request.Period);
        var current = await SeriesAsync(period, request.Grouping, request.WarehouseId, cancellationToken);
        // The period string is validated first, so Periods.Compare only ever sees a string that
        // already parsed. The comparison window is resolved from that string and today, not from
        // the resolved current range.
        SalesSeries? compare = request.Compare switch
        {
            SalesComparison.PreviousPeriod =>
                await SeriesAsync(Periods.Compare(request.Period, calendar.Today, previousYear: false),
                    request.Grouping, request.WarehouseId, cancellationToken),
            SalesComparison.PreviousYear =>
                await SeriesAsync(Periods.Compare(request.Period, calendar.Today, previousYear: true),
                    request.Grouping, request.WarehouseId, cancellationToken),
            _ => null
        };
        return new SalesStatsResponse(current, compare);
    }

    /// <summary>
    /// The top-N sellers (by gross or net revenue) or the top products (by gross or net revenue)
    /// over one period, with each row's share of the period total on the same basis.
    /// </summary>
    public async Task<SalesRankingResponse> GetRankingAsync(SalesRankingRequest request, CancellationToken cancellationToken)
    {
        var period = Period(request.Period);
        // A Top of zero or less becomes 1, and anything above MaxTop becomes 50.
        var top = Math.Clamp(request.Top, 1, MaxTop);

        // This is a deferred query. The totals and ranking each run it as their own SQL statement.
        var documents = Documents(period, request.WarehouseId);
        // A constant key folds every document into one group, so both sums come back in a single
        // row. With no documents in the period there is no group, the result is null, and both
        // totals fall back to zero.
        var totalsRow = await documents
            .GroupBy(_ => 1)
            .Select(g => new { Net = g.Sum(d => d.NetTotal), Gross = g.Sum(d => d.GrossTotal) })
            .SingleOrDefaultAsync(cancellationToken);
        var totalNet = totalsRow?.Net ?? 0m;
        var totalGross = totalsRow?.Gross ?? 0m;

        List<(Guid Id, string Name, decimal Net, decimal Gross)> rows;
        if (request.Subject == SalesRankingSubject.Customers)
        {
            // A sale to no named customer is not a seller — excluded outright rather than ranked as one blank row.
            var sellers = documents.Where(d => d.CustomerId != null)
                .GroupBy(d => d.CustomerId!.Value)
                .Select(g => new
                {
                    Id = g.Key,
                    Name = g.Max(d => d.CustomerName),
                    Net = g.Sum(d => d.NetTotal),
                    Gross = g.Sum(d => d.GrossTotal)
                });
            // Ordering and Take run in SQL, so only the top rows are materialized.
            rows = (await (request.Measure == SalesMeasure.Gross
                        ? sellers.OrderByDescending(r => r.Gross)
                        : sellers.OrderByDescending(r => r.Net))
                    .Take(top)
                    .ToListAsync(cancellationToken))
                .Select(r => (r.Id, r.Name ?? "", r.Net, r.Gross))   // a missing display name becomes blank
                .ToList();
        }
        else
        {
            // Product figures come from document lines, with gross taken as net plus VAT per line.
            var products = documents.SelectMany(d => d.Lines)
                .GroupBy(l => l.ProductId)
                .Select(g => new
                {
                    Id = g.Key,
                    Name = g.Max(l => l.ProductName),
                    Net = g.Sum(l => l.NetValue),
                    Gross = g.Sum(l => l.NetValue + l.VatValue)
                });
            rows = (await (request.Measure == SalesMeasure.Gross
                        ? products.OrderByDescending(r => r.Gross)
                        : products.OrderByDescending(r => r.Net))
                    .Take(top)
                    .ToListAsync(cancellationToken))
                .Select(r => (r.Id, r.Name ?? "", r.Net, r.Gross))   // same defaulting as the sellers ranking
                .ToList();
        }

        // The share divides by the total on the same basis the rows were ranked by.
        var total = request.Measure == SalesMeasure.Gross ? totalGross : totalNet;
        var items = rows.Select(r => new SalesRankingItem(r.Id, r.Name,
            r.Net, r.Gross,
            total == 0 ? 0m : Math.Round((request.Measure == SalesMeasure.Gross ? r.Gross : r.Net) / total, 4))).ToList();
        return new SalesRankingResponse(period.From, period.To, totalNet, totalGross, items);
    }

    /// <summary>
    /// Sales by ORDER status — the other half of the order lifecycle, orthogonal to the
    /// document-posting time series: how many orders sit in each status over one period. Counts
    /// orders, not revenue (most order statuses carry no total), restricted to a warehouse when
    /// given. Only statuses that occur are returned, ordered by status. Counts in SQL; only the
    /// handful of status groups materializes.
    /// </summary>
    public async Task<IReadOnlyList<OrderStatusCountDto>> GetOrdersByStatusAsync(
        string? period, Guid? warehouseId, CancellationToken cancellationToken)
    {
        var resolved = Period(period);
        var (start, end) = Bounds(resolved);

        var groups = await db.Orders.AsNoTracking()
            .Where(o => o.CreatedAt >= start && o.CreatedAt < end)
            .Where(o => warehouseId == null || o.WarehouseId == warehouseId)
            .GroupBy(o => o.Status)
            .Select(g => new { Status = g.Key, Count = g.Count() })
            .ToListAsync(cancellationToken);

        // Sorting happens in memory on the few materialized groups.
        return groups
            .OrderBy(c => c.Status)
            .Select(c => new OrderStatusCountDto(c.Status, c.Count))
            .ToList();
    }

    /// <summary>Every bucket start from the one containing <c>period.From</c> to the one containing
    /// <c>period.To</c>, in order — Monday for weeks, the 1st for months — so the series is dense.</summary>
    public static IReadOnlyList<DateOnly> BucketStarts(DateRange period, StatsGrouping grouping)
    {
        var buckets = new List<DateOnly>();
        // The first bucket may start before From, e.g. a range opening on a Wednesday starts at
        // that week's Monday. The loop keeps going while a bucket starts on or before To.
        for (var cursor = BucketOf(period.From, grouping); cursor <= period.To; cursor = Next(cursor, grouping))
            buckets.Add(cursor);
        return buckets;
    }

    /// <summary>The bucket a calendar day falls into under a grouping — a day, its ISO week's Monday,
    /// or the 1st of its month.</summary>
    public static DateOnly BucketOf(DateOnly day, StatsGrouping grouping) => grouping switch
    {
        StatsGrouping.Week => day.AddDays(-(((int)day.DayOfWeek + 6) % 7)),   // Monday = 0
        StatsGrouping.Month => new DateOnly(day.Year, day.Month, 1),
        _ => day
    };

    private static DateOnly Next(DateOnly start, StatsGrouping grouping) => grouping switch
    {
        StatsGrouping.Week => start.AddDays(7),
        StatsGrouping.Month => start.AddMonths(1),
        _ => start.AddDays(1)
    };

    private async Task<SalesSeries> SeriesAsync(DateRange period, StatsGrouping grouping,
        Guid? warehouseId, CancellationToken cancellationToken)
    {
        // GROUP BY the CALENDAR DAY of the posting, aggregated in SQL — only the per-day aggregates
        // come back, never every document row of the period. DbTime.LocalDate truncates an instant
        // to the day in the configured business time zone: valid ONLY INSIDE GROUP BY / WHERE /
        // ORDER BY, which is exactly the server-evaluated grouping here.
        // Re-bucketing to week / month happens on those handful of rows below.
        var zone = calendar.TimeZoneId;
        // The zone is captured once, so the query sends it as a single value.
        var daily = await Documents(period, warehouseId)
            .GroupBy(d => DbTime.LocalDate(d.IssuedAt, zone))
            .Select(g => new
            {
                Day = g.Key,
                Net = g.Sum(d => d.NetTotal),
                Gross = g.Sum(d => d.GrossTotal),
                Count = g.Count()
            })
            .ToListAsync(cancellationToken);

        // Lookups below match only because BucketOf and Next both yield Mondays or 1sts, so every
        // key here equals one of the generated starts.
        var byBucket = daily
            .GroupBy(d => BucketOf(d.Day, grouping))
            .ToDictionary(g => g.Key, g => (Net: g.Sum(d => d.Net), Gross: g.Sum(d => d.Gross), Count: g.Sum(d => d.Count)));

        var buckets = BucketStarts(period, grouping)
            .Select(start => byBucket.TryGetValue(start, out var b)
                ? new SalesStatsBucket(start, b.Net, b.Gross, b.Count)
                : new SalesStatsBucket(start, 0m, 0m, 0))
            .ToList();

        // Totals sum the daily rows, which the UTC bounds already limit to the period. The
        // averages are rounded to 2 places, e.g. 1000 net over 3 documents gives 333.33.
        var totalNet = daily.Sum(d => d.Net);
        var totalGross = daily.Sum(d => d.Gross);
        var totalCount = daily.Sum(d => d.Count);
        return new SalesSeries(
            period.From,
            period.To,
            totalNet,
            totalGross,
            totalCount,
            totalCount == 0 ? 0m : Math.Round(totalNet / totalCount, 2),
            totalCount == 0 ? 0m : Math.Round(totalGross / totalCount, 2),
            buckets);
    }

    private IQueryable<SalesDocument> Documents(DateRange period, Guid? warehouseId)
    {
        var (start, end) = Bounds(period);

        var query = db.Documents.AsNoTracking()
            .Where(d => d.IssuedAt >= start && d.IssuedAt < end)
            .Where(d => d.Type == SalesDocumentType.Invoice
                     || d.Type == SalesDocumentType.ReceiptReturn
                     || d.Type == SalesDocumentType.Receipt
                     || d.Type == SalesDocumentType.Correction
                     || d.Type == SalesDocumentType.SyvarioRefund);

        // A warehouse's stats are the REVENUE ITS SHIFTS RUNG UP. A DTE document has no warehouse
        // column of its own — the link runs through the sales order that spawned it, whose
        // warehouse is required — so a filtered query resolves it with a correlated ANY against
        // the ORDERS primary key.
        if (warehouseId is { } id)
            query = query.Where(d => db.Orders.Any(o => o.Id == d.OrderId && o.WarehouseId == id));

        return query;
    }

    /// <summary>The half-open UTC range: <c>StartOf(From)</c> inclusive, <c>StartOf(To + 1 day)</c>
    /// exclusive — the whole DAY <c>To</c>, de-DST'd.</summary>
    private (DateTimeOffset Start, DateTimeOffset End) Bounds(DateRange period) =>
        (calendar.StartOf(period.From).ToUniversalTime(), calendar.StartOf(period.To.AddDays(1)).ToUniversalTime());

    /// <summary>Strict parse — a bad/missing period → 400 <c>invalid_period</c>, no fallback.</summary>
    private DateRange Period(string? period)
    {
        // A null period is rejected just like an unparseable one.
        if (!Periods.TryParse(period, out var kind))
            throw new DomainException("invalid_period", period ?? "");
        return Periods.Resolve(kind, calendar.Today);
    }
}
