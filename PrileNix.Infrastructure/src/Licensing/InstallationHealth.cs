/*
 * Builds the heartbeat payload from the running installation: sorted plugin ids, the latest finish
 * time of backups that ended Ok or Failed, warning and error log aggregates after a given moment,
 * and the non-test database and active user counts from LicenseLimits. Without a SystemDatabase,
 * the backup time stays null and the error count and groups stay empty. ExceptionType reduces
 * stored exception text to a bare type name, so grouping ignores message details.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using PrileNix.Contracts.Licensing;
using PrileNix.Contracts.Logs;
using PrileNix.Contracts.Plugins;
using PrileNix.Infrastructure.Installation;
using PrileNix.Infrastructure.Installation.Copies;
using PrileNix.Infrastructure.Logs;
using PrileNix.Infrastructure.Plugins;

namespace PrileNix.Infrastructure.Licensing;

/// <summary>Содержимое signed heartbeat-конверта, кроме транспорта и подписи (<see cref="PublisherHeartbeat"/>). Плагины — только id, имена и описания не покидают установку; агрегаты ошибок — без аккаунта, пути и дословного exception-message.</summary>
public sealed class InstallationHealth
{
    private LicenseLimits limits;
    private IServiceProvider services;
    private SystemDatabase? system;

    public InstallationHealth(LicenseLimits limits, IServiceProvider services, SystemDatabase? system = null)
    {
        this.limits = limits;
        this.services = services;
        this.system = system;
    }

    public async Task<PublisherHeartbeat> CollectAsync(DateTimeOffset since, CancellationToken cancellationToken)
    {
        // The catalog is optional; when it is not registered the list is empty. Ordinal sorting
        // before Take(200) keeps the same subset on every run.
        var plugins = services.GetService<PluginCatalog>()?.Loaded.Select(p => p.Manifest.Id).Order(StringComparer.Ordinal).Take(200).ToList() ?? new List<string>();
        DateTimeOffset? lastBackup = null;
        var errorCount = 0;
        var errors = new List<PublisherErrorGroup>();
        if (system is not null)
        {
            await using var db = system.CreateContext();
            lastBackup = await db.BackupRuns.AsNoTracking()
                .Where(r => r.Status == PrileNix.Contracts.Api.BackupRunStatus.Ok || r.Status == PrileNix.Contracts.Api.BackupRunStatus.Failed)
                .MaxAsync(r => r.FinishedAt, cancellationToken);
            // Only the newest 5000 matching rows after since are read, so the count and the groups
            // below cover at most that window.
            var rows = await db.Logs.AsNoTracking()
                .Where(l => l.At > since && (l.Level == SystemLogLevel.Warning || l.Level == SystemLogLevel.Error))
                .Select(l => new { l.Source, l.Category, l.Template, l.Exception, l.At, l.Repeated })
                .OrderByDescending(l => l.At)
                .Take(5000)
                .ToListAsync(cancellationToken);
            // A row counts once plus its Repeated value, so a row with Repeated 3 adds 4.
            errorCount = rows.Sum(r => 1 + r.Repeated);
            // Rows whose exception text differs only after the type name fall into one group. Each
            // group keeps its summed count and latest time, and only the 50 largest groups are
            // sent.
            errors = rows
                .GroupBy(r => (r.Source, r.Category, r.Template, ExceptionType(r.Exception)))
                .Select(g => new PublisherErrorGroup(g.Key.Item1, g.Key.Item2, Clip(g.Key.Item3, 500), g.Key.Item4, g.Sum(r => 1 + r.Repeated), g.Max(r => r.At)))
                .OrderByDescending(g => g.Count)
                .Take(50)
                .ToList();
        }

        return new PublisherHeartbeat(HostVersion.Current, limits.Databases, await limits.ActiveUsersAsync(cancellationToken), plugins, lastBackup, since, errorCount, errors);
    }

    /// <summary>
    /// Returns the leading type name or null, e.g. "System.InvalidOperationException: Sequence
    /// contains no elements" gives "System.InvalidOperationException", while "Timeout occurred"
    /// gives null because it has no dot.
    /// </summary>
    public static string? ExceptionType(string? exception)
    {
        if (string.IsNullOrWhiteSpace(exception))
        {
            return null;
        }

        var span = exception.AsSpan().TrimStart();
        // The name ends at the first colon, line break, space or parenthesis; if none is found,
        // the whole trimmed text is the candidate.
        var end = span.IndexOfAny([':', '\n', '\r', ' ', '(']);
        var name = (end < 0 ? span : span[..end]).ToString();
        var length = name.Length;
        // The name must be 3 to 200 characters long, contain a dot, not start with one, and use
        // only ASCII letters, digits, dot, plus, underscore or backtick.
        return length <= 2 || length > 200 || !name.Contains('.', StringComparison.Ordinal) || name.StartsWith('.') || !name.All(c => char.IsAsciiLetterOrDigit(c) || c is '.' or '+' or '_' or '`') ? null : name;
    }

    private static string? Clip(string? value, int max) => value is not null && value.Length > max ? value[..max] : value;
}
