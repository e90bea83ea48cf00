using PrileNix.Infrastructure.Jobs;

namespace PrileNix.Infrastructure.Tests;

public sealed class CronScheduleTests
{
    [Theory]
    // Strictly after: at Friday 08:00 in Warsaw the next weekday run is Monday's.
    [InlineData("0 8 * * 1-5", "Europe/Warsaw", "2025-01-03T07:00:00Z", "2025-01-06T07:00:00Z")]
    // Summer time: 06:30 in Warsaw is 04:30 UTC.
    [InlineData("30 6 * * *", "Europe/Warsaw", "2025-07-01T00:00:00Z", "2025-07-01T04:30:00Z")]
    // 02:00 does not exist on the spring-forward night; the run moves to 03:00 CEST.
    [InlineData("0 2 * * *", "Europe/Warsaw", "2025-03-29T12:00:00Z", "2025-03-30T01:00:00Z")]
    [InlineData(" 0 8 * * * ", "America/New_York", "2025-07-01T00:00:00Z", "2025-07-01T12:00:00Z")]
    [InlineData("not a cron", "Europe/Warsaw", "2025-07-01T00:00:00Z", null)]
    [InlineData("0 0 8 * * *", "Europe/Warsaw", "2025-07-01T00:00:00Z", null)]   // seconds are not part of the format
    [InlineData("0 8 * * *", "Mars/Olympus", "2025-07-01T00:00:00Z", null)]
    [InlineData("0 8 * * *", "", "2025-07-01T00:00:00Z", null)]
    [InlineData("", "Europe/Warsaw", "2025-07-01T00:00:00Z", null)]
    public void Next_run_is_found_in_the_schedules_zone_and_given_in_UTC(string cron, string zone, string after, string? expected)
    {
        var next = CronSchedule.Next(cron, zone, DateTimeOffset.Parse(after));
        Assert.Equal(expected is null ? null : DateTimeOffset.Parse(expected), next);
        if (next is not null) Assert.Equal(TimeSpan.Zero, next.Value.Offset);
    }

    [Fact]
    public void The_fall_back_hour_runs_once()
    {
        // 02:30 comes twice on 26 October 2025 in Warsaw; the job runs at the first and then the next day.
        var runs = CronSchedule.NextOccurrences("30 2 * * *", "Europe/Warsaw", DateTimeOffset.Parse("2025-10-25T12:00:00Z"), 2);
        Assert.Equal([DateTimeOffset.Parse("2025-10-26T00:30:00Z"), DateTimeOffset.Parse("2025-10-27T01:30:00Z")], runs);
    }
}
