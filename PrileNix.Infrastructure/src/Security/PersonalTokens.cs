using System.Security.Cryptography;
using System.Text;
using Microsoft.EntityFrameworkCore;
using PrileNix.Contracts.Api;
using PrileNix.Contracts.Server;
using PrileNix.Domain;
using PrileNix.Infrastructure.Persistence;

namespace PrileNix.Infrastructure.Security;

/// <summary>
/// A user's own long-lived API credential. The wire format is
/// <c>tfc_&lt;database&gt;.&lt;secret&gt;</c>; <see cref="PersonalTokenService.Hash"/> of it is stored
/// and the wire value never is, so a stolen database dump is not a working credential. The hash
/// carries no salt because the secret is long and random -- there is nothing to brute-force
/// offline, and no salt lets the lookup be a single indexed comparison.
/// </summary>
public sealed class PersonalToken
{
    public Guid Id { get; set; } = Guid.CreateVersion7();
    public Guid UserId { get; set; }
    public required string Name { get; set; }
    public required string TokenHash { get; set; }
    /// <summary>
    /// This holds the first 12 characters of the wire token, "tfc_" plus the next 8. It is kept
    /// only so the list can show which token is which.
    /// </summary>
    public required string Prefix { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset ExpiresAt { get; set; }
    public DateTimeOffset? LastUsedAt { get; set; }
    public DateTimeOffset? RevokedAt { get; set; }
}

public sealed class PersonalTokenService
{
    private CoreDbContext db;
    private TimeProvider clock;
    private ICurrentDatabase currentDatabase;

    public PersonalTokenService(CoreDbContext db, TimeProvider clock, ICurrentDatabase database)
    {
        this.db = db; this.clock = clock; this.currentDatabase = database;
    }

    public async Task<IReadOnlyList<PersonalTokenDto>> ListAsync(Guid userId, CancellationToken cancellationToken) =>
        (await db.PersonalTokens.AsNoTracking().Where(t => t.UserId == userId)
            .OrderByDescending(t => t.CreatedAt).ToListAsync(cancellationToken))
        .Select(t => new PersonalTokenDto(t.Id, t.Name, t.Prefix, t.CreatedAt, t.ExpiresAt, t.LastUsedAt, t.RevokedAt is not null))
        .ToList();

    public async Task<CreatedPersonalToken> CreateAsync(
        Guid userId, CreatePersonalTokenRequest request, CancellationToken cancellationToken)
    {
        // A null name counts as empty and is rejected. The trimmed length must be 1 to 100.
        var name = (request.Name ?? "").Trim();
        if (name.Length is > 100 or 0)
            throw new DomainException("personal_token_name_invalid");
        if (request.Days is < 1 or > 365)
            throw new DomainException("personal_token_days_invalid", 365);

        var now = clock.GetUtcNow();
        // Only tokens that are neither revoked nor expired count toward the limit of 10.
        var active = await db.PersonalTokens.CountAsync(
            t => t.UserId == userId && t.RevokedAt == null && t.ExpiresAt > now, cancellationToken);
        if (active >= 10)
            throw new DomainException("personal_token_too_many", 10);

        // The database key is embedded so DatabaseOf can pick the database before any lookup. 32
        // random bytes become 43 base64url characters.
        var token = "tfc_" + currentDatabase.Key + "." + Base64Url(RandomNumberGenerator.GetBytes(32));

        var entry = new PersonalToken
        {
            UserId = userId, Name = name, TokenHash = Hash(token), Prefix = token[..12],
            CreatedAt = now, ExpiresAt = now.AddDays(request.Days)
        };
        db.PersonalTokens.Add(entry);
        await db.SaveChangesAsync(cancellationToken);
        // This is the only place the plain token leaves the service.
        return new CreatedPersonalToken(entry.Id, token, entry.ExpiresAt);
    }

    public async Task RevokeAsync(Guid userId, Guid id, CancellationToken cancellationToken)
    {
        // Filtering by owner makes another user's token id look the same as one that does not
        // exist.
        var entry = await db.PersonalTokens.SingleOrDefaultAsync(t => t.Id == id && t.UserId == userId, cancellationToken)
            ?? throw new NotFoundException(nameof(PersonalToken), id);
        // A repeated revoke keeps the first revocation time.
        entry.RevokedAt ??= clock.GetUtcNow();
        await db.SaveChangesAsync(cancellationToken);
    }

    /// <summary>The owner if the token is registered, active and unexpired; else null.</summary>
    public async Task<Guid?> ValidateAsync(string token, CancellationToken cancellationToken)
    {
        var hash = Hash(token);
        var now = clock.GetUtcNow();
        var entry = await db.PersonalTokens.SingleOrDefaultAsync(t => t.TokenHash == hash, cancellationToken);
        // A token stops working at the exact instant of ExpiresAt.
        if (entry is null || entry.RevokedAt is not null || entry.ExpiresAt <= now)
            return null;

        // Touch at most once a minute, so polling does not turn into a write per request.
        if (entry.LastUsedAt is null || now - entry.LastUsedAt > TimeSpan.FromMinutes(1))
        {
            // Because of this, LastUsedAt can lag real use by up to a minute.
            entry.LastUsedAt = now;
            await db.SaveChangesAsync(cancellationToken);
        }
        return entry.UserId;
    }

    /// <summary>Which database a wire token names, without validating it.</summary>
    public static string? DatabaseOf(string token)
    {
        // The caller must have checked the "tfc_" prefix first; a string shorter than four
        // characters throws here. For example, "tfc_main.abc" gives "main". A missing dot or an
        // empty key gives null.
        var body = token["tfc_".Length..];
        var index = body.IndexOf('.');
        return index <= 0 ? null : body[..index];
    }

    /// <summary>
    /// The result is 64 uppercase hex characters. It is matched to TokenHash by exact string
    /// comparison, so its format must not change.
    /// </summary>
    public static string Hash(string token) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token)));

    private static string Base64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
