using System.Globalization;

namespace PrileNix.Infrastructure.Installation;

/// <summary>
/// Keeps a database's copies rolling rather than growing forever, and says exactly which ones fall off.
///
/// <para>Shaped after GFS — several generations from the same backup job: the newest is always kept, then the
/// newest of each day for as many days as the policy says, then the newest of each ISO week for as many weeks.
/// Days and weeks without a copy are not counted.</para>
///
/// <para>Kept as its own thing rather than inside <c>BackupService</c>, so what it decides can be checked
/// without a live database connection.</para>
/// </summary>
public static class ScheduledRotation
{
    /// <summary>The copies to remove: everything not kept. Input order does not matter; the order returned is by date, newest first.</summary>
    public static List<string> ToRemove(IReadOnlyDictionary<string, DateTime> copies, int daily, int weekly)
    {
        // Newest first: each group's First() is its newest copy, and grouping keeps first-seen
        // order, so Take(n) picks the n most recent days or weeks.
        var ordered = copies.OrderByDescending(c => c.Value).ToList();
        var keep = new HashSet<string>(StringComparer.Ordinal);
        // Empty input keeps and removes nothing.
        if (ordered.Count > 0) keep.Add(ordered[0].Key);

        // Negative counts act as zero. Copies Mon 10:00, Mon 08:00, Sun 23:00 with daily 1, weekly
        // 1 keep Mon 10:00 and remove the other two.
        foreach (var day in ordered.GroupBy(c => c.Value.Date).Take(Math.Max(0, daily))) keep.Add(day.First().Key);
        foreach (var week in ordered.GroupBy(c => (ISOWeek.GetYear(c.Value), ISOWeek.GetWeekOfYear(c.Value))).Take(Math.Max(0, weekly))) keep.Add(week.First().Key);

        return ordered.Where(c => !keep.Contains(c.Key)).Select(c => c.Key).ToList();
    }
}
