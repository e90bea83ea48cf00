using System.Collections.Concurrent;
using Microsoft.Extensions.Configuration;
using Npgsql;
using PrileNix.Contracts.Server;
using PrileNix.Infrastructure.Persistence;

namespace PrileNix.Infrastructure;

/// <summary>
/// The company's calendar: the zone of <c>Company:TimeZone</c> (Europe/Warsaw when unset), and the
/// working days — not a weekend, not a public holiday (<see cref="PublicHolidays"/>) and not one of
/// the company's own days off in <c>core.days_off</c>. The days off are read once per database and
/// kept until <see cref="Invalidate"/>.
/// </summary>
public sealed class BusinessCalendar(IConfiguration configuration, TimeProvider clock, DatabaseCatalog? databases = null)
    : IBusinessCalendar
{
    private readonly ConcurrentDictionary<string, IReadOnlySet<DateOnly>> _daysOff = new(StringComparer.Ordinal);

    public TimeZoneInfo Zone { get; } = TimeZoneInfo.FindSystemTimeZoneById(
        configuration["Company:TimeZone"] is { Length: > 0 } zone ? zone : "Europe/Warsaw");

    public string TimeZoneId => Zone.Id;

    public DateOnly Today => DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(clock.GetUtcNow(), Zone).DateTime);

    public DateTimeOffset StartOf(DateOnly day)
    {
        // An unspecified DateTime is read as a time of the zone, so the offset is the one in force
        // at that midnight (+01:00 in winter, +02:00 in summer for Warsaw).
        var midnight = day.ToDateTime(TimeOnly.MinValue);
        return new DateTimeOffset(midnight, Zone.GetUtcOffset(midnight));
    }

    public bool IsWorkingDay(DateOnly day) => PublicHolidays.IsWorkingDay(day) && !DaysOff.Contains(day);

    public DateOnly AddWorkingDays(DateOnly day, int days)
    {
        var step = Math.Sign(days);
        for (var left = Math.Abs(days); left > 0;)
        {
            day = day.AddDays(step);
            if (IsWorkingDay(day)) left--;
        }
        return day;
    }

    public DateOnly WorkingDayOnOrBefore(DateOnly day)
    {
        while (!IsWorkingDay(day)) day = day.AddDays(-1);
        return day;
    }

    public DateOnly LastWorkingDayOfMonth(DateOnly day) =>
        WorkingDayOnOrBefore(new DateOnly(day.Year, day.Month, DateTime.DaysInMonth(day.Year, day.Month)));

    /// <summary>Drops the days off of the current database; the next question reads them again.</summary>
    public void Invalidate()
    {
        if (databases is not null) _daysOff.TryRemove(DatabaseScope.Current ?? databases.Default.Key, out _);
    }

    private IReadOnlySet<DateOnly> DaysOff => databases is null
        ? new HashSet<DateOnly>()
        : _daysOff.GetOrAdd(DatabaseScope.Current ?? databases.Default.Key, Load);

    private IReadOnlySet<DateOnly> Load(string databaseKey)
    {
        var days = new HashSet<DateOnly>();
        try
        {
            using var connection = databases!.DataSource(databaseKey).OpenConnection();
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT \"Date\" FROM core.days_off";
            using var reader = command.ExecuteReader();
            while (reader.Read())
                days.Add(reader.GetFieldValue<DateOnly>(0));
        }
        catch (PostgresException exception) when (exception.SqlState is "42P01" or "3F000")
        {
            // A database without the core schema yet has no days off.
        }
        return days;
    }
}
