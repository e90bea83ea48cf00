using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using PrileNix.Contracts.Api;
using PrileNix.Domain;
using PrileNix.Infrastructure.Persistence;

namespace PrileNix.Infrastructure.Forms;

/// <summary>Persists the client's per-user UI preferences (column layout, dashboard prefs, …)
/// server-side. A per-user row is keyed by its account; rows with a NULL user hold the
/// login-screen state.</summary>
public sealed partial class UiStateService(CoreDbContext db, TimeProvider clock)
{
    /// <summary>Defensive cap against a runaway client; a user owns tens of keys, not thousands.</summary>
    private const int MaxKeysPerUser = 2000;

    // Lowercase keys of letters, digits and _ . : - (e.g. "grid:tfc.mobile.documents.list").
    [GeneratedRegex(@"^[a-z0-9][a-z0-9_.:-]{0,199}$")]
    private static partial Regex KeyRegex();

    /// <summary>All of the user's preferences plus the login-screen (user-less) ones.</summary>
    public async Task<UiStateDto> GetAsync(Guid userId, CancellationToken cancellationToken)
    {
        // One query fetches both the user's rows and the user-less rows; they are split in memory
        // below.
        var rows = await db.UiStates.AsNoTracking()
            .Where(e => e.UserId == userId || e.UserId == null)
            .Select(e => new { e.UserId, e.Key, e.Value })
            .ToListAsync(cancellationToken);
        // ToDictionary throws on a repeated key, so this assumes (UserId, Key) is unique within
        // each group.
        return new UiStateDto(
            rows.Where(e => e.UserId == userId).ToDictionary(e => e.Key, e => e.Value),
            rows.Where(e => e.UserId == null).ToDictionary(e => e.Key, e => e.Value));
    }

    public async Task SetAsync(Guid? userId, string key, string value, CancellationToken cancellationToken)
    {
        Check(key, value);
        var entry = await db.UiStates.SingleOrDefaultAsync(e => e.UserId == userId && e.Key == key, cancellationToken);
        if (entry == null)
        {
            // The cap applies only to new per-user keys. Updating an existing key at the cap still
            // works, and user-less rows are never capped.
            if (userId != null && await db.UiStates.CountAsync(e => e.UserId == userId, cancellationToken) >= MaxKeysPerUser)
                throw new DomainException("ui_state_too_many", MaxKeysPerUser);
            db.UiStates.Add(entry = new UiStateEntry { UserId = userId, Key = key, Value = value });
        }
        // Covers both paths: it overwrites an existing entry and is redundant for a new one.
        entry.Value = value;
        entry.UpdatedAt = clock.GetUtcNow();
        await db.SaveChangesAsync(cancellationToken);
    }

    /// <summary>Drops the exact key, or every key starting with <paramref name="prefix"/>.</summary>
    public Task<int> RemoveAsync(Guid? userId, string? key, string? prefix, CancellationToken cancellationToken)
    {
        // Without a key, an empty prefix would match every row of the user, so it is rejected.
        if (key == null && string.IsNullOrEmpty(prefix)) throw new DomainException("ui_state_key_invalid", "");
        var rows = db.UiStates.Where(e => e.UserId == userId);
        // An exact key takes precedence over a prefix.
        rows = key != null ? rows.Where(e => e.Key == key) : rows.Where(e => e.Key.StartsWith(prefix!));
        return rows.ExecuteDeleteAsync(cancellationToken);
    }

    private static void Check(string key, string value)
    {
        if (!KeyRegex().IsMatch(key ?? "")) throw new DomainException("ui_state_key_invalid", key ?? "");
        // The 4000 limit counts UTF-16 characters, not bytes.
        if (string.IsNullOrEmpty(value) || value.Length > 4000) throw new DomainException("ui_state_value_invalid");
        try { using var _ = JsonDocument.Parse(value); }
        catch (JsonException) { throw new DomainException("ui_state_value_invalid"); }
    }
}
