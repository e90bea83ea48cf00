/*
 * Maps admin routes for the company working calendar, all behind the core.company.manage
 * permission. The GET route merges the computed public holidays for a year with the company days
 * off stored in CoreDbContext. The PUT and DELETE routes change one stored day off. After writing,
 * they call Invalidate on the calendar service when it is a BusinessCalendar.
 */
using Microsoft.EntityFrameworkCore;
using PrileNix.Contracts.Server;
using PrileNix.Contracts.Settings;
using PrileNix.Domain;
using PrileNix.Infrastructure;
using PrileNix.Infrastructure.Persistence;

namespace PrileNix.Api.Endpoints;

public static class CalendarEndpoints
{
    public static void MapCalendarEndpoints(this IEndpointRouteBuilder api)
    {
        var admin = api.MapGroup("/admin/calendar").WithTags("Calendar").RequirePermission("core.company.manage");

        // Производственный календарь за год: праздники и выходные дни компании.
        admin.MapGet("/{year:int}", async (int year, CoreDbContext db, CancellationToken ct) =>
        {
            // DateOnly throws for a year outside 1–9999. The range is inclusive, so December 31 is
            // included.
            var from = new DateOnly(year, 1, 1);
            var to = new DateOnly(year, 12, 31);
            var daysOff = await db.DaysOff.AsNoTracking().Where(d => d.Date >= from && d.Date <= to).OrderBy(d => d.Date).ToListAsync(ct);
            return new WorkingCalendarDto(year,
                PublicHolidays.Of(year).Order().ToList(),
                daysOff.Select(d => new DayOffDto(d.Date, d.Name)).ToList());
        });

        admin.MapPut("/days-off/{date}", async (DateOnly date, DayOffDto request, CoreDbContext db, IBusinessCalendar calendar, CancellationToken ct) =>
        {
            var name = request.Name?.Trim() ?? "";
            // The trimmed name must have 1–100 characters, and the date must be one that
            // PublicHolidays.IsWorkingDay accepts; a blank name or a 101-character name is
            // rejected.
            if (name.Length is > 100 or 0 || !PublicHolidays.IsWorkingDay(date))
                throw new DomainException("day_off_invalid");
            // The date is the key, so an existing entry is renamed rather than duplicated.
            var existing = await db.DaysOff.FindAsync([date], ct);
            if (existing is null)
            {
                db.DaysOff.Add(new DayOffEntry { Date = date, Name = name });
            }
            else
            {
                existing.Name = name;
            }
            // Saving comes before invalidation so that any reload reads the new row.
            await db.SaveChangesAsync(ct);
            (calendar as BusinessCalendar)?.Invalidate();
            return Results.NoContent();
        });

        admin.MapDelete("/days-off/{date}", async (DateOnly date, CoreDbContext db, IBusinessCalendar calendar, CancellationToken ct) =>
        {
            // Runs as a direct SQL delete without loading the row; a date with no entry still
            // returns 204.
            await db.DaysOff.Where(d => d.Date == date).ExecuteDeleteAsync(ct);
            (calendar as BusinessCalendar)?.Invalidate();
            return Results.NoContent();
        });
    }
}
