/*
 * Reads stored system log records for paged listing, single-entry detail, the list of known
 * sources and CSV export. Each public method opens its own SystemDbContext through Context, which
 * resolves SystemDatabase from the service provider on every call. ListAsync and ExportAsync
 * narrow their queries through the shared Filter. ListAsync and GetAsync build DTOs with Map,
 * which shortens the exception text unless details are requested.
 */
using System.Linq.Expressions;
using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using PrileNix.Contracts.Logs;
using PrileNix.Domain;
using PrileNix.Infrastructure.Installation;

namespace PrileNix.Infrastructure.Logs;

public sealed class SystemLogQueries(SystemLogStore store, IServiceProvider services)
{
    /// <summary>דף לוגים עם סינון.</summary>
    public async Task<SystemLogPageDto> ListAsync(SystemLogFilter filter, int page, int pageSize,
        CancellationToken cancellationToken)
    {
        // Flushes the store first so that the count and the page include entries the store has not
        // yet written.
        await store.FlushAsync(cancellationToken);
        await using var db = Context();
        var query = Filter(db.Logs.AsNoTracking(), filter);
        // The total counts every filtered row before paging, so the caller can compute the page
        // count.
        var total = await query.CountAsync(cancellationToken);
        // For example, pageSize 1000 becomes 500, pageSize 5 becomes 10, and page 0 is treated as
        // page 1. Page 3 with size 50 skips 100 rows. Ordering by Id after At keeps rows with
        // equal timestamps in a stable order across pages.
        var size = Math.Clamp(pageSize, 10, 500);
        var rows = await query.OrderByDescending(l => l.At).ThenByDescending(l => l.Id)
            .Skip((Math.Max(1, page) - 1) * size).Take(size).ToListAsync(cancellationToken);
        return new SystemLogPageDto([.. rows.Select(r => Map(r, false))], total);
    }

    /// <summary>פירוט — שגיאה וסטאק מלאים.</summary>
    public async Task<SystemLogEntryDto> GetAsync(long id, CancellationToken cancellationToken)
    {
        await using var db = Context();
        // An unknown id throws NotFoundException rather than returning null.
        var row = await db.Logs.AsNoTracking().SingleOrDefaultAsync(l => l.Id == id, cancellationToken)
                  ?? throw new NotFoundException("SystemLog", id);
        return Map(row, true);
    }

    /// <summary>מקורות קיימים.</summary>
    public async Task<IReadOnlyList<SystemLogSourceDto>> SourcesAsync(CancellationToken cancellationToken)
    {
        await using var db = Context();
        // Distinct pairs are computed by the database. Sorting happens in memory on the reduced
        // list.
        var rows = await db.Logs.AsNoTracking()
            .Select(l => new { l.SourceKind, l.Source }).Distinct().ToListAsync(cancellationToken);
        return [.. rows.OrderBy(s => s.SourceKind).ThenBy(s => s.Source)
            .Select(s => new SystemLogSourceDto(s.SourceKind, s.Source))];
    }

    /// <summary>ייצוא ל-CSV.</summary>
    public async Task<byte[]> ExportAsync(SystemLogFilter filter, CancellationToken cancellationToken)
    {
        await using var db = Context();
        // Only the newest 50,000 matching rows are exported.
        var rows = await Filter(db.Logs.AsNoTracking(), filter)
            .OrderByDescending(l => l.At).Take(50_000).ToListAsync(cancellationToken);
        // The header's column order must match the value array built for each row below.
        var sb = new StringBuilder("Id;At;Level;Kind;SourceKind;Source;Category;Message;User;Database;RequestId;Path;Exception\n");
        foreach (var r in rows)
        {
            // The Exception column keeps only its first line. Every value passes through Csv
            // before it is joined with semicolons.
            sb.AppendJoin(';', new[]
            {
                r.Id.ToString(System.Globalization.CultureInfo.InvariantCulture),
                r.At.ToString("O", System.Globalization.CultureInfo.InvariantCulture),
                r.Level.ToString(), r.Kind.ToString(), r.SourceKind.ToString(), r.Source, r.Category, r.Message,
                r.UserName, r.Database, r.RequestId, r.Path, r.Exception?.Split('\n')[0]
            }.Select(Csv)).Append('\n');
        }
        // The UTF-8 byte order mark is placed ahead of the encoded text in the returned bytes.
        var bom = Encoding.UTF8.GetPreamble();
        var text = Encoding.UTF8.GetBytes(sb.ToString());
        return [.. bom, .. text];
    }

    /// <summary>
    /// A null value becomes an empty field. Values containing a semicolon, quote or line break are
    /// quoted, with inner quotes doubled and CR/LF turned into spaces. For example, a"b;c becomes
    /// "a""b;c".
    /// </summary>
    private static string Csv(string? value)
    {
        if (value is null)
            return "";
        return value.IndexOfAny([';', '"', '\n', '\r']) < 0
            ? value
            : "\"" + value.Replace("\"", "\"\"").Replace("\r", " ").Replace("\n", " ") + "\"";
    }

    /// <summary>
    /// Throws DomainException system_log_unavailable when no SystemDatabase is registered.
    /// </summary>
    private SystemDbContext Context() =>
        (services.GetService<SystemDatabase>()
         ?? throw new DomainException("system_log_unavailable")).CreateContext();

    private static IQueryable<SystemLogRecord> Filter(IQueryable<SystemLogRecord> query, SystemLogFilter f)
    {
        // Bounds are converted to UTC. From is inclusive and To is exclusive.
        if (f.From is { } from)
        {
            var start = from.ToUniversalTime();
            query = query.Where(l => l.At >= start);
        }

        if (f.To is { } to)
        {
            var end = to.ToUniversalTime();
            query = query.Where(l => l.At < end);
        }

        if (f.MinLevel is { } level)
        {
            // Builds the list of every enum value at or above the minimum, and the query matches
            // rows whose level is in that list.
            var levels = Enum.GetValues<SystemLogLevel>().Where(l => l >= level).ToList();
            query = query.Where(l => levels.Contains(l.Level));
        }

        if (f.Kind is { } kind)
            query = query.Where(l => l.Kind == kind);
        if (f.SourceKind is { } sourceKind)
            query = query.Where(l => l.SourceKind == sourceKind);
        if (!string.IsNullOrWhiteSpace(f.Source))
            query = query.Where(l => l.Source == f.Source.Trim());
        if (!string.IsNullOrWhiteSpace(f.Category))
        {
            var category = f.Category.Trim();
            // Category matches by prefix.
            query = query.Where(l => l.Category.StartsWith(category));
        }

        if (!string.IsNullOrWhiteSpace(f.Text))
        {
            // Backslash, % and _ are escaped so they match literally, then the text is wrapped in
            // % for a substring match. For example, 50%_off becomes %50\%\_off%. ILike ignores
            // case and checks both the message and the exception.
            var like = "%" + f.Text.Trim().Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_") + "%";
            query = query.Where(l => EF.Functions.ILike(l.Message, like) ||
                                     (l.Exception != null && EF.Functions.ILike(l.Exception, like)));
        }

        if (!string.IsNullOrWhiteSpace(f.User))
        {
            var user = f.User.Trim();
            // The trimmed name is used as an ILike pattern as is. Matching ignores case, and any %
            // or _ it contains act as wildcards.
            query = query.Where(l => l.UserName != null && EF.Functions.ILike(l.UserName, user));
        }

        if (!string.IsNullOrWhiteSpace(f.Database))
            query = query.Where(l => l.Database == f.Database.Trim());
        if (!string.IsNullOrWhiteSpace(f.RequestId))
            query = query.Where(l => l.RequestId == f.RequestId.Trim());
        return query;
    }

    /// <summary>
    /// Arguments are stored as a JSON string array. With details false, only the first exception
    /// line is kept and Properties is null.
    /// </summary>
    private static SystemLogEntryDto Map(SystemLogRecord r, bool details) => new(
        r.Id, r.At, r.Level, r.Kind, r.SourceKind, r.Source,
        r.Category, r.Message, r.MessageKey,
        (IReadOnlyList<string>?)(r.Arguments is null ? null : JsonSerializer.Deserialize<List<string>>(r.Arguments)),
        r.UserId, r.UserName, r.Database, r.RequestId, r.Link)
    {
        Exception = details ? r.Exception : r.Exception?.Split('\n')[0],
        Properties = details ? r.Properties : null,
        Path = r.Path,
        JobRunId = r.JobRunId,
        ClientAddress = r.ClientAddress,
        Repeated = r.Repeated
    };
}
