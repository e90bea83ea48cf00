using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Channels;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using PrileNix.Contracts.Logs;
using PrileNix.Infrastructure.Installation;

namespace PrileNix.Infrastructure.Logs;

/// Sistem günlüğü deposu. Kayıtlar sınırlı bir kanala yazılır; FlushAsync bunları
/// toplu olarak veritabanına yazar. En düşük seviye ve kaynak başına seviyeler
/// veritabanındaki ayar kaydındadır; taban değişince FloorChanged ile bildirilir.
public sealed partial class SystemLogStore(IServiceProvider services, TimeProvider clock)
{
    /// Deponun kendi günlük kategorisi.
    public const string OwnCategory = "PrileNix.SystemLog";

    private const int Capacity = 20_000;
    private const int BatchSize = 500;

    private sealed record Flood(DateTimeOffset Start, int Count, int Suppressed);

    /// Özgün bir kök neden bir anda patlarsa aynı tümceyi binlerce kez yazmak
    /// asıl kaydı boğar; bir dakikada bir ileti/kaynak çifti için sınır geçilince
    /// kalanı sayılır ve pencere başında satırın üzerine "tekrar" olarak düşer.
    private static readonly TimeSpan FloodWindow = TimeSpan.FromMinutes(1);
    private const int FloodLimit = 5;

    private readonly Channel<SystemLogRecord> _queue =
        Channel.CreateBounded<SystemLogRecord>(new BoundedChannelOptions(Capacity)
        {
            FullMode = BoundedChannelFullMode.DropOldest,
            SingleReader = true,
        });
    private readonly ConcurrentDictionary<string, Flood> _floods = new();
    private readonly ConcurrentQueue<SystemLogRecord> _recent = new();
    private readonly SemaphoreSlim _flushing = new(1, 1);
    /// <summary>
    /// Settings are replaced as a whole object, so a reader such as CleanAsync works from one
    /// consistent snapshot.
    /// </summary>
    private volatile SystemLogSettingsDto _settings = new();
    private DateTimeOffset _settingsLoadedAt = DateTimeOffset.MinValue;
    private DateTimeOffset _cleanedAt = DateTimeOffset.MinValue;

    /// Assembly ad parçasından eklenti kimliğine eşleme.
    private readonly ConcurrentDictionary<string, string> _plugins =
        new(StringComparer.OrdinalIgnoreCase);

    /// Yürürlükteki günlük ayarları.
    public SystemLogSettingsDto Settings => _settings;

    /// Hafızadaki son günlük satırları (en fazla BatchSize). Kopya verir, kuyruğu boşaltmaz.
    public IReadOnlyList<SystemLogRecord> Recent => [.. _recent];

    /// Genel taban ile kaynak başına seviyelerin en düşüğü.
    public SystemLogLevel Floor => new[] { _settings.MinimumLevel }
        .Concat(_settings.SourceLevels.Values).Min();

    /// Taban seviye değişince bildirilir.
    public event Action<SystemLogLevel>? FloorChanged;

    /// <summary>
    /// Resolved on every call and may be null, in which case database work is skipped.
    /// </summary>
    private SystemDatabase? System => services.GetService<SystemDatabase>();

    /// Seviye süzmesi yalnız bir türe uygulanır; diğer türler her zaman kabul edilir.
    public bool Accepts(SystemLogKind kind, string source, SystemLogLevel level) =>
        kind != SystemLogKind.ErrorLog || level >= (_settings.SourceLevels.TryGetValue(source, out var own)
            ? own : _settings.MinimumLevel);

    /// Kaydı süzer, tekrar sınırını uygular ve yalnızca kuyruğa koyar; yazma FlushAsync ile olur.
    public void Enqueue(SystemLogRecord record)
    {
        if (!Accepts(record.Kind, record.Source, record.Level)) return;
        // Stored as UTC so that the retention cutoffs, which come from clock.GetUtcNow, compare on
        // the same basis.
        record.At = record.At.ToUniversalTime();
        // Audit records bypass throttling, so every one is queued.
        if (record.Kind != SystemLogKind.Audit)
        {
            var signature = $"{record.Source}|{record.Category}|{record.Level}|{record.MessageKey ?? record.Template ?? record.Message}";
            var now = clock.GetUtcNow();
            // Within one minute Count keeps rising and Suppressed grows for every hit past
            // FloodLimit. After the window a fresh Flood starts at Count 1 but carries Suppressed
            // over. Example: eight identical records in one minute write five and suppress three.
            var flood = _floods.AddOrUpdate(signature,
                _ => new Flood(now, 1, 0),
                (_, f) => now - f.Start > FloodWindow
                    ? new Flood(now, 1, f.Suppressed)
                    : f with { Count = f.Count + 1, Suppressed = f.Count + 1 > FloodLimit ? f.Suppressed + 1 : f.Suppressed });
            if (flood.Count > FloodLimit) return;
            // The first record of a new window reports the carried count, for example Repeated =
            // 3. The count is then reset so it is reported only once. Suppressed hits with no
            // later repeat are never reported.
            if (flood.Count == 1 && flood.Suppressed > 0)
            {
                record.Repeated = flood.Suppressed;
                _floods[signature] = flood with { Suppressed = 0 };
            }
            // Keeps memory bounded when there are many distinct signatures. Pending suppressed
            // counts are discarded along with the entries.
            if (_floods.Count > 10_000) _floods.Clear();
        }
        _recent.Enqueue(record);
        // Keeps at most BatchSize records. The TryDequeue check ends the loop if another thread
        // has already emptied the queue.
        while (_recent.Count > BatchSize && _recent.TryDequeue(out _)) { }
        // With DropOldest, a full channel of 20,000 discards its oldest pending record instead of
        // rejecting this one, so the write never blocks.
        _queue.Writer.TryWrite(record);
    }

    /// Kuyruktaki günlük satırlarını toplu olarak yazar.
    public async Task<int> FlushAsync(CancellationToken cancellationToken = default)
    {
        // Only one drain runs at a time, which the channel's SingleReader option relies on.
        await _flushing.WaitAsync(cancellationToken);
        try
        {
            var written = 0;
            var database = System;
            while (true)
            {
                var batch = new List<SystemLogRecord>(BatchSize);
                while (batch.Count < BatchSize && _queue.Reader.TryRead(out var record))
                    batch.Add(record);
                if (batch.Count == 0) return written;
                // Without a database the batch is still drained and dropped, and it is not
                // counted. If SaveChangesAsync throws, records already read for that batch are not
                // put back.
                if (database is not null)
                {
                    await using var db = database.CreateContext();
                    db.Logs.AddRange(batch);
                    await db.SaveChangesAsync(cancellationToken);
                    written += batch.Count;
                }
            }
        }
        finally { _flushing.Release(); }
    }

    /// Ayarlar veritabanındadır; her çağrıda yeniden yüklenmesin diye
    /// dakika dolunca tazelenir.
    public async Task LoadSettingsAsync(bool force, CancellationToken cancellationToken)
    {
        var database = System;
        if (database is null || (!force && clock.GetUtcNow() - _settingsLoadedAt < TimeSpan.FromMinutes(1)))
            return;
        await using var db = database.CreateContext();
        var json = await db.LogSettings.AsNoTracking()
            .Where(s => s.Id == 1).Select(s => s.Json).FirstOrDefaultAsync(cancellationToken);
        // A missing row or blank JSON gives normalized defaults. Malformed JSON gives plain
        // defaults.
        Apply(Parse(json));
        // Set only after a successful load, so a failed load is retried on the next call.
        _settingsLoadedAt = clock.GetUtcNow();
    }

    /// Ayarları veritabanına yazar ve yürürlüğe koyar.
    public async Task SaveSettingsAsync(SystemLogSettingsDto settings, string? userName, CancellationToken cancellationToken)
    {
        var normal = Normalize(settings);
        var database = System;
        if (database is not null)
        {
            await using var db = database.CreateContext();
            var record = await db.LogSettings.SingleOrDefaultAsync(s => s.Id == 1, cancellationToken);
            if (record is null)
            {
                record = new SystemLogSettingsRecord();
                db.LogSettings.Add(record);
            }
            record.Json = JsonSerializer.Serialize(normal);
            record.UpdatedAt = clock.GetUtcNow();
            record.UpdatedBy = userName;
            await db.SaveChangesAsync(cancellationToken);
        }
        // The new settings take effect in memory even when no database is available.
        Apply(normal);
    }

    /// Saklama sürelerine göre eski kayıtları siler; denetim izi kendi süresiyle tutulur.
    public async Task<int> CleanAsync(bool force, CancellationToken cancellationToken)
    {
        var now = clock.GetUtcNow();
        var database = System;
        if (database is null || (!force && now - _cleanedAt < TimeSpan.FromHours(1))) return 0;
        // Set before deleting, so a failed run still waits an hour before the next unforced
        // attempt.
        _cleanedAt = now;
        var settings = _settings;
        await using var db = database.CreateContext();
        var deleted = await db.Logs
            .Where(l => l.Kind == SystemLogKind.Audit && l.At < now.AddDays(-settings.AuditDays))
            .ExecuteDeleteAsync(cancellationToken);
        // Critical rows use the error retention. With ErrorDays 90, error and critical rows older
        // than 90 days are deleted.
        foreach (var (level, days) in new (SystemLogLevel Level, int Days)[]
            {(SystemLogLevel.Debug, settings.DebugDays), (SystemLogLevel.Information, settings.InformationDays),
             (SystemLogLevel.Warning, settings.WarningDays), (SystemLogLevel.Error, settings.ErrorDays),
             (SystemLogLevel.Critical, settings.ErrorDays)})
        {
            var before = now.AddDays(-days);
            deleted += await db.Logs
                .Where(l => l.Kind != SystemLogKind.Audit && l.Level == level && l.At < before)
                .ExecuteDeleteAsync(cancellationToken);
        }
        return deleted;
    }

    private void Apply(SystemLogSettingsDto settings)
    {
        // The floor is read before and after the swap, so FloorChanged fires only when the lowest
        // effective level moves.
        var old = Floor;
        _settings = settings;
        if (Floor != old) FloorChanged?.Invoke(Floor);
    }

    private static SystemLogSettingsDto Parse(string? json)
    {
        try { return Normalize(string.IsNullOrWhiteSpace(json) ? new() : JsonSerializer.Deserialize<SystemLogSettingsDto>(json) ?? new()); }
        catch (JsonException) { return new(); }
    }

    /// <summary>
    /// Keys are trimmed and lower-cased. Two keys that end up the same, such as " Sales" and
    /// "sales", make ToDictionary throw. Day counts are clamped, so 0 becomes 1 and audit days
    /// below 30 become 30.
    /// </summary>
    private static SystemLogSettingsDto Normalize(SystemLogSettingsDto settings) => new()
    {
        MinimumLevel = settings.MinimumLevel,
        SourceLevels = settings.SourceLevels.Where(p => !string.IsNullOrWhiteSpace(p.Key))
            .ToDictionary(p => p.Key.Trim().ToLowerInvariant(), p => p.Value),
        ErrorDays = Math.Clamp(settings.ErrorDays, 1, 3650), WarningDays = Math.Clamp(settings.WarningDays, 1, 3650),
        InformationDays = Math.Clamp(settings.InformationDays, 1, 3650), DebugDays = Math.Clamp(settings.DebugDays, 1, 3650),
        AuditDays = Math.Clamp(settings.AuditDays, 30, 3650),
    };

    /// Eklenti assembly'sini eklenti kimliğiyle kaydeder.
    public void RegisterPlugin(string pluginId, System.Reflection.Assembly assembly)
    {
        var parts = assembly.GetName().Name?.Split('.');
        // Only assemblies named "PrileNix.<segment>…" register, keyed case-insensitively by the
        // second segment. A later registration for the same segment replaces the earlier one.
        if (parts is { Length: >= 2 } && parts[0] == "PrileNix")
            _plugins[parts[1]] = pluginId;
    }

    /// Günlük kategorisinden kaynak türünü ve kimliğini çıkarır.
    public (LogSourceKind Kind, string Id) SourceOfCategory(string category)
    {
        // Yalnızca "PrileNix." altındaki kategoriler bizimdir; gerisi ev sahibinindir.
        var parts = (category ?? "").Split('.');
        if (parts.Length < 2 || parts[0] != "PrileNix")
            return (LogSourceKind.Host, "host");
        if (parts[1] is "Infrastructure" or "Api" or "Contracts" or "Domain" or "Client" or "SystemLog")
            return (LogSourceKind.Core, "core");
        // Registered plugin ids are used as given. Unregistered segments are lower-cased first.
        return OfId(_plugins.TryGetValue(parts[1], out var id) ? id : parts[1].ToLowerInvariant());
    }

    /// Olay adının ilk parçası kaynaktır; boş ya da "core" ise çekirdeğin kendi olayıdır.
    public (LogSourceKind Kind, string Id) SourceOfEvent(string category)
    {
        var id = category.Split('.')[0].Trim().ToLowerInvariant();
        return id is "" or "core" ? (LogSourceKind.Core, "core") : OfId(id);
    }

    /// <summary>
    /// Ids listed in LogSources.Modules are modules, and all others are plugins. Ids are cut to 64
    /// characters.
    /// </summary>
    private static (LogSourceKind Kind, string Id) OfId(string id) =>
        (LogSources.Modules.Contains(id) ? LogSourceKind.Module : LogSourceKind.Plugin,
         id.Length > 64 ? id[..64] : id);

    /// Gizli değer taşıyan adları tanır: çerez, yetkilendirme, belirteç, parola/anahtar adları.
    public static bool IsSecretName(string name) => SecretName().IsMatch(name);

    /// Metindeki gizli değerleri maskeler.
    public static string MaskText(string text) => SecretInText().Replace(
        BearerInText().Replace(text, "Bearer ***"), "$1***");

    /// <summary>
    /// Only "pin" is anchored to the end, so "userPin" matches and "pinned" does not. The other
    /// words match anywhere in the name.
    /// </summary>
    [GeneratedRegex(@"pass(word|wd)?|secret|token|authorization|api[-_]?key|consumer[-_]?key|cookie|credential|setup[-_]?code|pin$", RegexOptions.IgnoreCase)]
    private static partial Regex SecretName();

    /// <summary>
    /// Group 1 keeps the name and separator, so "password=abc123" becomes "password=***". The value
    /// ends at whitespace, &amp;, ;, a comma, a quote or a period.
    /// </summary>
    [GeneratedRegex(@"((?:password|passwd|pwd|secret|token|api[-_]?key|consumer_?key|consumer_?secret)\s*[=:]\s*|setup code\s+)[^\s&;,""'.]+", RegexOptions.IgnoreCase)]
    private static partial Regex SecretInText();

    [GeneratedRegex(@"Bearer\s+[A-Za-z0-9\-_\.=]+", RegexOptions.IgnoreCase)]
    private static partial Regex BearerInText();

    /// Değeri en fazla max karaktere kısaltır.
    public static string? Cap(string? value, int max) =>
        value is null || value.Length <= max ? value : value[..max];
}
