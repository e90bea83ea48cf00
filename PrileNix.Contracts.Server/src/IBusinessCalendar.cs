namespace PrileNix.Contracts.Server;

/// <summary>
/// The company's business calendar: its time zone, today's date in that zone and the working days
/// (weekends, public holidays and the company's own days off are not working days).
/// </summary>
public interface IBusinessCalendar
{
    /// <summary>The business time zone.</summary>
    TimeZoneInfo Zone { get; }

    /// <summary>Id of <see cref="Zone"/>, as PostgreSQL's timezone() takes it (see <see cref="DbTime"/>).</summary>
    string TimeZoneId { get; }

    /// <summary>The current calendar day in the business time zone.</summary>
    DateOnly Today { get; }

    /// <summary>Midnight at the start of <paramref name="day"/> in the business time zone.</summary>
    DateTimeOffset StartOf(DateOnly day);

    bool IsWorkingDay(DateOnly day);

    /// <summary>Moves <paramref name="days"/> working days from <paramref name="day"/>; a negative count goes back.</summary>
    DateOnly AddWorkingDays(DateOnly day, int days);

    /// <summary><paramref name="day"/> itself when it is a working day, else the last working day before it.</summary>
    DateOnly WorkingDayOnOrBefore(DateOnly day);

    /// <summary>The last working day of the month that holds <paramref name="day"/>.</summary>
    DateOnly LastWorkingDayOfMonth(DateOnly day);
}
