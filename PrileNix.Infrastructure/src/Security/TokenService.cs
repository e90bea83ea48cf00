using System.Linq;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Tokens;
using PrileNix.Contracts.Api;
using PrileNix.Contracts.Server;
using PrileNix.Infrastructure.Installation;
using PrileNix.Infrastructure.Persistence;

namespace PrileNix.Infrastructure.Security;

public sealed class JwtOptions
{
    public const string Section = "Jwt";
    public string Issuer { get; set; } = "PrileNix";
    public string Audience { get; set; } = "PrileNix";
    /// <summary>The HMAC signing key. It has no default: it comes from the configuration or, where that holds
    /// none, from the installation's token key.</summary>
    public string SigningKey { get; set; } = "";
    public int AccessTokenMinutes { get; set; } = 30;
    public int RefreshTokenDays { get; set; } = 14;

    public SymmetricSecurityKey CreateKey() => new(Encoding.UTF8.GetBytes(this.SigningKey));
}

public sealed class TokenService(CoreDbContext db, IOptions<JwtOptions> options, TimeProvider clock, ICurrentDatabase database)
{
    private CoreDbContext db = db;
    private TimeProvider clock = clock;
    private ICurrentDatabase database = database;
    public const string RoleClaim = "role";
    public const string NameClaim = "name";
    public const string DisplayNameClaim = "display_name";
    public const string SubjectClaim = "sub";
    /// <summary>
    /// The options are read once, when the service is created.
    /// </summary>
    private readonly JwtOptions _options = options.Value;

    public async Task<TokenResponse> IssueAsync(AppUser user, IEnumerable<string> roles, CancellationToken cancellationToken)
    {
        var now = this.clock.GetUtcNow();
        var expires = now.AddMinutes(this._options.AccessTokenMinutes);

        // The "db" claim holds the database the token was issued in; the personal token handler
        // sets the same claim.
        var claims = new List<Claim>
        {
            new(SubjectClaim, user.Id.ToString()),
            new(NameClaim, user.UserName ?? ""),
            new(DisplayNameClaim, user.DisplayName),
            new("db", this.database.Key),
        };
        claims.AddRange(roles.Select(r => new Claim(RoleClaim, r)));

        // One library for the whole token path — issue, read the claims back, validate the
        // bearer. A second one would mean two notions of whose the token is.
        var handler = new Microsoft.IdentityModel.JsonWebTokens.JsonWebTokenHandler();
        var descriptor = new SecurityTokenDescriptor
        {
            Subject = new ClaimsIdentity(claims),
            Issuer = this._options.Issuer,
            Audience = this._options.Audience,
            NotBefore = now.UtcDateTime,
            Expires = expires.UtcDateTime,
            SigningCredentials = new(this._options.CreateKey(), SecurityAlgorithms.HmacSha256),
        };
        var accessToken = handler.CreateToken(descriptor);

        // 48 random bytes give a 64-character Base64 token. Only its hash is stored; the plain
        // value goes to the caller alone.
        var refreshToken = Convert.ToBase64String(RandomNumberGenerator.GetBytes(48));
        this.db.RefreshTokens.Add(new RefreshToken
        {
            UserId = user.Id,
            TokenHash = Hash(refreshToken),
            ExpiresAt = now.AddDays(this._options.RefreshTokenDays),
        });
        await this.db.SaveChangesAsync(cancellationToken);

        return new TokenResponse(accessToken, refreshToken, expires);
    }

    public async Task<Guid?> ConsumeRefreshTokenAsync(string refreshToken, CancellationToken cancellationToken)
    {
        var hash = Hash(refreshToken);
        var now = this.clock.GetUtcNow();
        // Two rows with the same hash would make this throw, so hashes must stay unique.
        var stored = await this.db.RefreshTokens.SingleOrDefaultAsync(t => t.TokenHash == hash, cancellationToken);
        // Unknown, revoked and expired tokens all get the same null; an expiry equal to now counts
        // as expired.
        if (stored is null || stored.RevokedAt is not null || stored.ExpiresAt <= now)
            return null;

        // Rotate: the old refresh token is dead.
        stored.RevokedAt = now;
        // Saved before the user id is returned, so a later use of the same token finds it revoked.
        await this.db.SaveChangesAsync(cancellationToken);
        return stored.UserId;
    }

    /// <summary>
    /// Upper-case hex of SHA-256, 64 characters long. Issuing and lookup must both hash this way,
    /// or no stored token is ever found.
    /// </summary>
    private static string Hash(string token) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token)));
}

/// <summary>Reads the current identity from the authenticated user's claims — available in the whole
/// request pipeline, so anything running after UseAuthentication can ask.</summary>
public sealed class CurrentUser(Microsoft.AspNetCore.Http.IHttpContextAccessor accessor) : ICurrentUser
{
    private Microsoft.AspNetCore.Http.IHttpContextAccessor accessor = accessor;

    public Guid? UserId
    {
        get
        {
            var id = this.accessor.HttpContext?.User.FindFirstValue(TokenService.SubjectClaim);
            // A missing or non-Guid subject gives null.
            return Guid.TryParse(id, out var parsed) ? parsed : null;
        }
    }

    public string? UserName => this.accessor.HttpContext?.User.FindFirstValue(TokenService.NameClaim);

    /// <summary>
    /// Tokens without a display_name claim, such as personal tokens, show the user name instead.
    /// </summary>
    public string? DisplayName => this.accessor.HttpContext?.User.FindFirstValue(TokenService.DisplayNameClaim) ?? this.UserName;
}

/// <summary>Makes the installation's token signing key ready: read from the system database, or made and
/// stored there.</summary>
public sealed class TokenSigningKey(IDataProtectionProvider protection, ILogger<TokenSigningKey> logger, SystemDatabase? system = null)
{
    private IDataProtectionProvider protection = protection;
    private ILogger<TokenSigningKey> logger = logger;
    private SystemDatabase? system = system;
    private const string Purpose = "PrileNix.Installation.TokenKey";

    /// <summary>The key once loaded — without a system database or an installation it stays null.</summary>
    public string? Key { get; private set; }

    public async Task LoadAsync(CancellationToken cancellationToken = default)
    {
        if (this.system is null)
            return; // no system database: there is no key to load

        var protector = this.protection.CreateProtector(Purpose);
        await using var db = this.system.CreateContext();
        // The installation is the single row with id 1.
        var record = await db.Installation.SingleOrDefaultAsync(r => r.Id == 1, cancellationToken);
        if (record is null)
            return; // no installation: the key is made after the wizard

        // An empty stored key counts as none, and a new one is made.
        if (record.TokenKey is { Length: > 0 } sealedKey)
        {
            try
            {
                this.Key = protector.Unprotect(sealedKey);
                return;
            }
            catch (CryptographicException)
            {
                // The Data Protection keys were replaced: the stored key cannot be read, so a new one is made
                // and the tokens issued before no longer validate.
                this.logger.LogWarning("The token key of the installation cannot be read (other Data Protection keys); a new one is made");
            }
        }

        // Base64 of 48 bytes is 64 characters, above the 32-character minimum of
        // TokenSigningKeyOptions. Only the protected form is stored.
        this.Key = Convert.ToBase64String(RandomNumberGenerator.GetBytes(48));
        record.TokenKey = protector.Protect(this.Key);
        await db.SaveChangesAsync(cancellationToken);
        this.logger.LogInformation("A token key of the installation was made");
    }
}

/// <summary>Puts the installation's token key into the JWT options when the configuration holds no key of at
/// least 32 characters.</summary>
public sealed class TokenSigningKeyOptions(TokenSigningKey key) : IPostConfigureOptions<JwtOptions>
{
    /// <summary>
    /// LoadAsync must have run before the JWT options are first built. Otherwise Key is still null
    /// and the configured key stays, however short it is.
    /// </summary>
    public void PostConfigure(string? name, JwtOptions options)
    {
        // A key in settings wins: a shared server deployment may put one value on the whole farm.
        if (options.SigningKey.Length < 32 && key.Key is { } own)
            options.SigningKey = own;
    }
}
