using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace PrileNix.Contracts.Settings;

/// <summary>A resolved range. Plugins receive concrete dates; the relative rule that
/// produced them stays behind the panel that offered it.</summary>
public readonly record struct DateRange(DateOnly From, DateOnly To)
{
    /// <summary>
    /// Both ends count: 2024-03-01..2024-03-31 gives 31.
    /// </summary>
    public int Days => To.DayNumber - From.DayNumber + 1;

    /// <summary>The range of the same length immediately before this one, for the
    /// "compare with the previous period" dashboards ask for.</summary>
    public DateRange Previous() => new(From.AddDays(-Days), From.AddDays(-1));

    /// <summary>The same range one year earlier, for year-over-year comparisons.</summary>
    public DateRange PreviousYear() => new(From.AddYears(-1), To.AddYears(-1));

    /// <summary>
    /// This uses the same format TryParseRange reads, so a resolved range written back parses
    /// again.
    /// </summary>
    public override string ToString() => $"{From:yyyy-MM-dd}..{To:yyyy-MM-dd}";
}

/// <summary>Inclusive ranges. The weeks start on Monday and the rest are calendar
/// months, quarters and years. The relative rules are evaluated against the tenant's
/// clock, not the machine's: the sites are not every one in one timezone, and "last
/// month" has to mean the same thing for the users and for the reports of the same
/// tenant.</summary>
public static class Periods
{
    public const string Today = "today";
    public const string Yesterday = "yesterday";
    public const string ThisWeek = "this-week";
    public const string LastWeek = "last-week";
    public const string Last7Days = "last-7-days";
    public const string Last30Days = "last-30-days";
    public const string Last90Days = "last-90-days";
    public const string ThisMonth = "this-month";
    public const string LastMonth = "last-month";
    public const string ThisQuarter = "this-quarter";
    public const string LastQuarter = "last-quarter";
    public const string ThisYear = "this-year";
    public const string LastYear = "last-year";

    /// <summary>
    /// TryParse accepts only the rules in this list. A new rule must be added here and handled in
    /// Resolve, or it falls back to the current month.
    /// </summary>
    public static readonly IReadOnlyList<string> Relative =
    [
        Today, Yesterday, ThisWeek, LastWeek, Last7Days, Last30Days, Last90Days,
        ThisMonth, LastMonth, ThisQuarter, LastQuarter, ThisYear, LastYear
    ];

    /// <summary>The catalogue key of a relative rule; rows carry keys, not text.</summary>
    public static string LabelKey(string rule) => "Period." + rule;

    /// <summary>Relative rules and an explicit <c>yyyy-MM-dd..yyyy-MM-dd</c> both pass.</summary>
    public static bool TryParse(string? value, out string normalized)
    {
        normalized = value?.Trim() ?? "";
        // The match is case-sensitive, so "Today" is not a rule.
        if (Relative.Contains(normalized))
            return true;
        return TryParseRange(normalized, out _);
    }

    /// <summary>The range the rule names, relative to <paramref name="today"/> taken from
    /// <see cref="CurrentDay"/>. An explicit range is returned as given; anything else
    /// degrades to the current month.</summary>
    public static DateRange Resolve(string? value, DateOnly today)
    {
        var thisMonth = new DateOnly(today.Year, today.Month, 1);
        // For August (month 8), (7 / 3) * 3 + 1 = 7, so the quarter starts on July 1.
        var thisQuarter = new DateOnly(today.Year, ((today.Month - 1) / 3) * 3 + 1, 1);
        // DayOfWeek counts Sunday as 0. Sunday steps back (0 + 6) % 7 = 6 days and Wednesday steps
        // back 2, both landing on Monday.
        var thisWeek = today.AddDays(-(((int)today.DayOfWeek + 6) % 7)); // Monday

        var trimmed = value?.Trim();
        switch (trimmed)
        {
            case Today: return new(today, today);
            case Yesterday: return new(today.AddDays(-1), today.AddDays(-1));
            case ThisWeek: return new(thisWeek, thisWeek.AddDays(6));
            case LastWeek: return new(thisWeek.AddDays(-7), thisWeek.AddDays(-1));
            case Last7Days: return new(today.AddDays(-6), today);
            // The range includes today, so it starts 29 days back to cover 30 days.
            case Last30Days: return new(today.AddDays(-29), today);
            case Last90Days: return new(today.AddDays(-89), today);
            case ThisMonth: return new(thisMonth, thisMonth.AddMonths(1).AddDays(-1));
            // Ending the day before this month's first day gives last month's true length, with no
            // separate handling for 28, 30 or 31 days.
            case LastMonth: return new(thisMonth.AddMonths(-1), thisMonth.AddDays(-1));
            case ThisQuarter: return new(thisQuarter, thisQuarter.AddMonths(3).AddDays(-1));
            case LastQuarter: return new(thisQuarter.AddMonths(-3), thisQuarter.AddDays(-1));
            case ThisYear: return new(new(today.Year, 1, 1), new(today.Year, 12, 31));
            case LastYear: return new(new(today.Year - 1, 1, 1), new(today.Year - 1, 12, 31));
            default:
                // Unlike IsValid, an unknown or malformed value here still yields a range: the
                // current month.
                return trimmed is not null && TryParseRange(trimmed, out var explicitRange)
                    ? explicitRange
                    : new(thisMonth, thisMonth.AddMonths(1).AddDays(-1));
        }
    }

    /// <summary>The window a figure is compared with: when the rule names one (a month, a
    /// year) the previous window of the same kind, otherwise the same number of days
    /// immediately before.</summary>
    public static DateRange Compare(string? value, DateOnly today, bool previousYear)
    {
        var range = Resolve(value, today);
        if (previousYear)
            return range.PreviousYear();
        // Month, quarter and year rules compare with the whole previous calendar window rather
        // than the same day count. March (31 days) compares with all of February.
        return value?.Trim() switch
        {
            ThisMonth or LastMonth => new(range.From.AddMonths(-1), range.From.AddDays(-1)),
            ThisQuarter or LastQuarter => new(range.From.AddMonths(-3), range.From.AddDays(-1)),
            ThisYear or LastYear => new(range.From.AddYears(-1), range.From.AddDays(-1)),
            _ => range.Previous(),
        };
    }

    /// <summary>Today on the tenant's clock.</summary>
    public static DateOnly CurrentDay(TimeZoneInfo zone, TimeProvider clock) =>
        DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(clock.GetUtcNow(), zone).DateTime);

    private static bool TryParseRange(string value, out DateRange range)
    {
        range = default;
        // "a..b..c" splits into three parts and is rejected.
        var parts = value.Split("..");
        if (parts.Length == 2
            && DateOnly.TryParseExact(parts[0], "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var from)
            && DateOnly.TryParseExact(parts[1], "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var to)
            && to >= from && to.DayNumber - from.DayNumber <= 3660)
        {
            range = new DateRange(from, to);
            return true;
        }
        return false;
    }
}
