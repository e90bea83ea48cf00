/*
 * Wraps the Cronos parser and the system time-zone lookup in Try methods that return false instead
 * of throwing, then combines them to compute upcoming occurrences. Next checks both inputs again
 * on every call and returns UTC instants. NextOccurrences chains Next by feeding each result back
 * in as the new starting point.
 */
using Cronos;

namespace PrileNix.Infrastructure.Jobs;

/// <summary>
/// Decodes cron expressions and time zones.
/// </summary>
public static class CronSchedule
{
    public static bool TryParse(string cron, out CronExpression expression)
    {
        // When parsing fails, the out value stays null despite its non-nullable type, so callers
        // must check the return value before using it.
        expression = null!;
        if (string.IsNullOrWhiteSpace(cron) || cron.Length > 100)
        {
            return false;
        }
        try
        {
            expression = CronExpression.Parse(cron.Trim());
            return true;
        }
        catch (CronFormatException)
        {
            return false;
        }
    }

    public static bool TryFindZone(string? id, out TimeZoneInfo zone)
    {
        // On failure the out value is UTC rather than null. Lookup exceptions other than the two
        // caught below propagate to the caller.
        zone = TimeZoneInfo.Utc;
        if (string.IsNullOrWhiteSpace(id))
        {
            return false;
        }
        try
        {
            zone = TimeZoneInfo.FindSystemTimeZoneById(id);
            return true;
        }
        catch (Exception ex) when (ex is TimeZoneNotFoundException or InvalidTimeZoneException)
        {
            return false;
        }
    }

    /// <summary>First occurrence strictly after <paramref name="after"/>, converted to UTC.</summary>
    public static DateTimeOffset? Next(string cron, string timeZone, DateTimeOffset after)
    {
        if (!TryParse(cron, out var expression) || !TryFindZone(timeZone, out var zone))
        {
            return null;
        }
        // Cronos returns null when no later occurrence exists, so Next returns null in that case
        // as well as for bad input.
        return expression.GetNextOccurrence(after, zone)?.ToUniversalTime();
    }

    public static IReadOnlyList<DateTimeOffset> NextOccurrences(string cron, string timeZone, DateTimeOffset after, int count)
    {
        var result = new List<DateTimeOffset>();
        var cursor = after;
        // Each result becomes the next cursor, so occurrences are strictly increasing. A null from
        // Next ends the loop early, and a count of zero or less gives an empty list.
        while (result.Count < count)
        {
            var next = Next(cron, timeZone, cursor);
            if (next is null)
            {
                break;
            }
            result.Add(next.Value);
            cursor = next.Value;
        }
        return result;
    }
}
