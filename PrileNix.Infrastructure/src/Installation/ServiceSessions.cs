using System.Text.Json;
using System.Collections.Concurrent;
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Logging;
using PrileNix.Contracts.Api;
using PrileNix.Domain;
using PrileNix.Infrastructure.Persistence;

namespace PrileNix.Infrastructure.Installation;

/// <summary>
/// Entry of the operator into a company's database: a one-time code is issued, which the browser exchanges at the company for a sign-in, <i>only</i> for a company whose service access date is not past.
/// A service account is recognised by its name — it always starts with <see cref="UserPrefix"/>.
/// The account is locked out for ordinary sign-in: entry is possible only with a code in hand, and its name is derived from the operator's name (<see cref="UserNameOf"/>).
/// </summary>
public sealed class ServiceSessions(DatabaseCatalog catalog, Tenancy tenancy, TimeProvider clock, ILogger<ServiceSessions> logger)
{
    /// <summary>Sign-in name prefix that makes an account a service account.</summary>
    public const string UserPrefix = "serwis.";

    /// <summary>One-time code lifetime; codes are held in memory only.</summary>
    public static readonly TimeSpan CodeLifetime = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Lockout end of the service account: it cannot sign in by password and enters only through a redeemed code.
    /// </summary>
    public static readonly DateTimeOffset LockedUntil = new(9999, 1, 1, 0, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Codes are compared ordinally and live only in this instance's dictionary, so a code issued
    /// here can be redeemed only here.
    /// </summary>
    private readonly ConcurrentDictionary<string, (string Database, string Operator, DateTimeOffset Expires)> _codes = new(StringComparer.Ordinal);

    /// <summary>Whether the account is a service account.</summary>
    public static bool IsServiceUserName(string? userName) =>
        userName is not null && userName.StartsWith(UserPrefix, StringComparison.OrdinalIgnoreCase);

    /// <summary>Sign-in name of an operator's account in a company's database; only ASCII letters and digits of the operator's name are kept.</summary>
    public static string UserNameOf(string operatorName)
    {
        // For example, "Jan Kowalski-2" gives "serwis.jankowalski2". Non-ASCII letters are dropped
        // and the token is cut at 40 characters, so different operator names can map to one
        // account.
        string token = new(operatorName.ToLowerInvariant().Where(char.IsAsciiLetterOrDigit).Take(40).ToArray());
        // Names with no ASCII letter or digit all share "serwis.operator".
        return UserPrefix + (token.Length == 0 ? "operator" : token);
    }

    /// <summary>Whether entry into the company is permitted now.</summary>
    public bool Allowed(string key) =>
        catalog.Find(key)?.ServiceAccessUntil is { } until && until > clock.GetUtcNow();

    /// <summary>Issues the entry code and names the address the browser goes to: the company's own address in the cloud when the company has one, otherwise the address of this request.</summary>
    public ServiceSessionDto Start(string key, string operatorName, HttpRequest request)
    {
        var definition = catalog.Find(key) ?? throw new NotFoundException("Database", key);
        if (!Allowed(key))
        {
            throw new DomainException("service_access_not_granted", definition.Name);
        }
        // Expired codes are purged only here, when a new one is issued.
        foreach (var stale in _codes.Where(c => c.Value.Expires <= clock.GetUtcNow()).Select(c => c.Key).ToList())
        {
            _codes.TryRemove(stale, out _);
        }
        // The code is 32 random bytes in URL-safe Base64 without padding, which gives 43
        // characters.
        var code = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        _codes[code] = (key, operatorName, clock.GetUtcNow().Add(CodeLifetime));
        var destination = tenancy.IsCloud && definition.Address is { } address ? tenancy.CompanyUrl(address, request) : $"{request.Scheme}://{request.Host}{request.PathBase}";
        logger.LogWarning("Service session of the operator {Operator} to the company {Database} started", operatorName, key);
        return new ServiceSessionDto($"{destination}/login?service={Uri.EscapeDataString(code)}&db={Uri.EscapeDataString(key)}");
    }

    /// <summary>Exchanges the code for the service account to sign in, along with the operator's name.</summary>
    public async Task<(AppUser User, string By)> RedeemAsync(string code, string databaseKey, UserManager<AppUser> users)
    {
        // The code is removed before its expiry and database are checked, so every attempt spends
        // it: an expired code, or one presented at another database, cannot be retried. TryRemove
        // lets only one concurrent caller obtain the entry.
        if (string.IsNullOrEmpty(code) || !_codes.TryRemove(code, out var entry) || entry.Expires <= clock.GetUtcNow() || entry.Database != databaseKey)
        {
            throw new DomainException("service_session_invalid");
        }
        // Access is checked again because the company may withdraw it during the code's two-minute
        // life.
        if (!Allowed(databaseKey))
        {
            throw new DomainException("service_access_not_granted", catalog.Get(databaseKey).Name);
        }
        var name = UserNameOf(entry.Operator);
        var user = await users.FindByNameAsync(name);
        if (user is null)
        {
            // A new account is created already locked and without a password.
            user = new AppUser { Id = Guid.CreateVersion7(), UserName = name, FirstName = "Serwis", LastName = entry.Operator, LockoutEnabled = true, LockoutEnd = LockedUntil };
            Ensure(await users.CreateAsync(user));
        }
        // This re-locks an existing account whose lockout was cleared or shortened, so password
        // sign-in stays closed.
        if (user.LockoutEnd is null || user.LockoutEnd < LockedUntil)
        {
            Ensure(await users.SetLockoutEnabledAsync(user, true));
            Ensure(await users.SetLockoutEndDateAsync(user, LockedUntil));
        }
        if (!await users.IsInRoleAsync(user, "Administrator"))
        {
            Ensure(await users.AddToRoleAsync(user, "Administrator"));
        }
        logger.LogWarning("Service session of the operator {Operator} in the company {Database} as {User}", entry.Operator, databaseKey, name);
        return (user, entry.Operator);
    }

    private static void Ensure(IdentityResult result)
    {
        if (!result.Succeeded)
        {
            throw new InvalidOperationException("Service account: " + string.Join("; ", result.Errors.Select(e => e.Description)));
        }
    }
}
