using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using PrileNix.Contracts.Server;
using PrileNix.Infrastructure.Persistence;

namespace PrileNix.Infrastructure.Tests;

/// <summary>
/// The working days as the host's calendar (IBusinessCalendar of AddCorePersistence) sees them:
/// weekends and Polish public holidays, and the company's own days off in core.days_off.
/// </summary>
public sealed class BusinessCalendarTests : IClassFixture<MigratedDatabase>
{
    private readonly MigratedDatabase _fixture;
    private readonly IBusinessCalendar _calendar;

    public BusinessCalendarTests(MigratedDatabase fixture)
    {
        _fixture = fixture;
        fixture.Database.Execute("""
            INSERT INTO core.days_off VALUES ('2025-05-02', 'Bridge day'), ('2025-10-31', 'Inventory') ON CONFLICT DO NOTHING;
            """);
        _calendar = fixture.Services.GetRequiredService<IBusinessCalendar>();
    }

    [Theory]
    [InlineData("2025-04-17", true)]   // Thursday
    [InlineData("2025-04-19", false)]  // Saturday
    [InlineData("2025-04-20", false)]  // Easter Sunday
    [InlineData("2025-04-21", false)]  // Easter Monday
    [InlineData("2025-06-19", false)]  // Corpus Christi
    [InlineData("2025-01-06", false)]  // Epiphany
    [InlineData("2025-12-24", false)]  // Christmas Eve, a holiday since 2025
    [InlineData("2024-12-24", true)]   // … but not before
    [InlineData("2025-05-02", false)]  // the company's own day off
    public void Working_day_is_a_weekday_that_is_no_holiday_and_no_day_off(string day, bool working) =>
        Assert.Equal(working, _calendar.IsWorkingDay(DateOnly.Parse(day)));

    [Theory]
    [InlineData("2025-04-17", 1, "2025-04-18")]
    [InlineData("2025-04-18", 1, "2025-04-22")]   // over the weekend and Easter Monday
    [InlineData("2025-04-30", 1, "2025-05-05")]   // 1 May, the day off, 3 May on a Saturday, Sunday
    [InlineData("2025-05-05", -1, "2025-04-30")]
    [InlineData("2025-12-23", 1, "2025-12-29")]
    [InlineData("2025-04-19", 0, "2025-04-19")]
    public void Adding_working_days_skips_every_day_off(string from, int days, string expected) =>
        Assert.Equal(DateOnly.Parse(expected), _calendar.AddWorkingDays(DateOnly.Parse(from), days));

    [Theory]
    [InlineData("2025-05-15", "2025-05-30")]   // the 31st is a Saturday
    [InlineData("2025-10-01", "2025-10-30")]   // the 31st is the company's day off
    [InlineData("2025-12-10", "2025-12-31")]
    [InlineData("2024-02-01", "2024-02-29")]
    public void Last_working_day_of_the_month(string day, string expected) =>
        Assert.Equal(DateOnly.Parse(expected), _calendar.LastWorkingDayOfMonth(DateOnly.Parse(day)));

    [Fact]
    public async Task Days_off_are_read_per_database_and_kept_until_invalidated()
    {
        using var bare = new ScratchDatabase();
        await using var catalog = new DatabaseCatalog([
            new DatabaseDefinition("main", "Main", _fixture.Database.ConnectionString),
            new DatabaseDefinition("eu", "EU", bare.ConnectionString),
        ]);
        var calendar = new BusinessCalendar(new ConfigurationBuilder().Build(), _fixture.Clock, catalog);
        var day = new DateOnly(2026, 6, 5);

        Assert.True(calendar.IsWorkingDay(day));
        // "eu" has no core schema yet: it has no days off, and asking is no error.
        using (DatabaseScope.Enter("eu"))
            Assert.True(calendar.IsWorkingDay(new DateOnly(2025, 5, 2)));

        // What the calendar endpoints do when a day off is saved.
        _fixture.Database.Execute("INSERT INTO core.days_off VALUES ('2026-06-05', 'Company day')");
        Assert.True(calendar.IsWorkingDay(day));
        calendar.Invalidate();
        Assert.False(calendar.IsWorkingDay(day));
    }
}
