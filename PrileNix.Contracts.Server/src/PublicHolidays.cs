namespace PrileNix.Contracts.Server;

/// <summary>
/// The statutory public holidays in Poland and the working days they leave: Monday to Friday
/// except a holiday. The company's own days off are the business calendar's concern.
/// </summary>
public static class PublicHolidays
{
    /// <summary>The public holidays of the year, Sundays included, in date order.</summary>
    public static IReadOnlyList<DateOnly> Of(int year)
    {
        var easter = EasterSunday(year);
        var days = new List<DateOnly>
        {
            new(year, 1, 1),
            easter,
            easter.AddDays(1),   // Easter Monday
            new(year, 5, 1),
            new(year, 5, 3),
            easter.AddDays(49),  // Pentecost
            easter.AddDays(60),  // Corpus Christi
            new(year, 8, 15),
            new(year, 11, 1),
            new(year, 11, 11),
            new(year, 12, 25),
            new(year, 12, 26),
        };
        // Epiphany is a holiday again since 2011, Christmas Eve since 2025.
        if (year >= 2011) days.Add(new(year, 1, 6));
        if (year >= 2025) days.Add(new(year, 12, 24));
        days.Sort();
        return days;
    }

    public static bool IsHoliday(DateOnly day) => Of(day.Year).Contains(day);

    /// <summary>Monday to Friday and not a public holiday.</summary>
    public static bool IsWorkingDay(DateOnly day) =>
        day.DayOfWeek is not (DayOfWeek.Saturday or DayOfWeek.Sunday) && !IsHoliday(day);

    /// <summary>The first working day after <paramref name="day"/>.</summary>
    public static DateOnly NextWorkingDay(DateOnly day)
    {
        do day = day.AddDays(1);
        while (!IsWorkingDay(day));
        return day;
    }

    /// <summary>Easter Sunday of the Gregorian calendar (the anonymous Gregorian algorithm).</summary>
    private static DateOnly EasterSunday(int year)
    {
        int a = year % 19, b = year / 100, c = year % 100, d = b / 4, e = b % 4;
        int f = (b + 8) / 25, g = (b - f + 1) / 3, h = (19 * a + b - d - g + 15) % 30;
        int i = c / 4, k = c % 4, l = (32 + 2 * e + 2 * i - h - k) % 7;
        int m = (a + 11 * h + 22 * l) / 451;
        int month = (h + l - 7 * m + 114) / 31, dayOfMonth = (h + l - 7 * m + 114) % 31 + 1;
        return new DateOnly(year, month, dayOfMonth);
    }
}
