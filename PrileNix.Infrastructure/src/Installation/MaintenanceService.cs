using Microsoft.EntityFrameworkCore;
using PrileNix.Contracts.Licensing;
using PrileNix.Domain;

namespace PrileNix.Infrastructure.Installation;

/// <summary>The announced one-off restart of this installation.
///
/// <para>The operator sets a window – from when to when the installation is away. It is stored
/// in the installation record, or kept in memory when there is no database.</para></summary>
public sealed class MaintenanceService
{
    /// <summary>The longest announced window, in minutes (24 hours).</summary>
    public const int MaxMinutes = 24 * 60;

    private TimeProvider clock;
    private SystemDatabase? system;

    /// <summary>The window when there is no database – standalone use.</summary>
    private MaintenanceDto? memory;

    /// <summary>The window read last, kept for a minute so a request does not read the
    /// database.</summary>
    private (MaintenanceDto? Window, DateTimeOffset ReadAt)? cache;

    public MaintenanceService(TimeProvider clock, SystemDatabase? system = null)
    {
        this.clock = clock;
        this.system = system;
    }

    /// <summary>The window – when the installation is away and why – or null when no restart
    /// is announced, or the announced window is over.</summary>
    public async Task<MaintenanceDto?> CurrentAsync(CancellationToken cancellationToken = default)
    {
        var now = clock.GetUtcNow();
        // The cache lives in this instance only. A window written elsewhere shows up here once the
        // cached read is more than a minute old.
        if (cache is not (var cached, var readAt) || now - readAt > TimeSpan.FromMinutes(1))
            cache = (await ReadAsync(cancellationToken), now);

        var window = cache.Value.Window;
        // A window that has not started yet is still returned, so it can be announced ahead. The
        // end is exclusive: at Until it is gone.
        return window is not null && window.Until > now ? window : null;
    }

    /// <summary>Announces a restart for the given minutes from the given instant.</summary>
    public async Task<MaintenanceDto> AnnounceAsync(
        AnnounceMaintenanceRequest request, string announcedBy, CancellationToken cancellationToken = default)
    {
        if (request.Minutes is < 1 or > MaxMinutes)
            throw new DomainException("maintenance_minutes_invalid", MaxMinutes);

        // Until is From plus the minutes, so 22:00 UTC with 90 minutes gives 23:30 UTC.
        var from = request.From.ToUniversalTime();
        // Only the end must lie ahead, so a window that has already started can still be
        // announced.
        if (from.AddMinutes(request.Minutes) <= clock.GetUtcNow())
            throw new DomainException("maintenance_in_past");

        var note = string.IsNullOrWhiteSpace(request.Note) ? null : request.Note.Trim();
        // The length is checked after trimming.
        if (note is not null && note.Length > 500)
            throw new DomainException("maintenance_note_too_long", 500);

        var window = new MaintenanceDto(from, from.AddMinutes(request.Minutes), note, announcedBy);
        await WriteAsync(window, cancellationToken);
        return window;
    }

    /// <summary>Cancels the announced restart.</summary>
    public Task CancelAsync(CancellationToken cancellationToken = default) =>
        WriteAsync(null, cancellationToken);

    private async Task<MaintenanceDto?> ReadAsync(CancellationToken cancellationToken)
    {
        if (system is null)
            return memory;

        await using var db = system.CreateContext();
        var record = await db.Installation.AsNoTracking()
            .SingleOrDefaultAsync(r => r.Id == InstallationRecord.SingleId, cancellationToken);
        // Both ends must be set; a half-set record reads as no window.
        return record is { MaintenanceFrom: { } from, MaintenanceUntil: { } until }
            ? new MaintenanceDto(from, until, record.MaintenanceNote, record.MaintenanceBy)
            : null;
    }

    private async Task WriteAsync(MaintenanceDto? value, CancellationToken cancellationToken)
    {
        if (system is null)
            memory = value;
        else
        {
            await using var db = system.CreateContext();
            var record = await db.Installation.SingleAsync(
                r => r.Id == InstallationRecord.SingleId, cancellationToken);
            record.MaintenanceFrom = value?.From;
            record.MaintenanceUntil = value?.Until;
            record.MaintenanceNote = value?.Note;
            record.MaintenanceBy = value?.AnnouncedBy;
            await db.SaveChangesAsync(cancellationToken);
        }

        // The cache is refreshed after every write, so this instance sees an announcement or a
        // cancellation at once.
        cache = (value, clock.GetUtcNow());
    }
}
