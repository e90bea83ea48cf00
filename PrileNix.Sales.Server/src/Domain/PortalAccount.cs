/*
 * Keeps the state behind customer portal sign-in. This covers an account with a password hash, a
 * second factor, recovery codes, a failure lockout and a security stamp, plus two short-lived
 * records: a login link token and a code challenge. Secrets are held as hashes or as values the
 * caller supplies already protected. Plain tokens and recovery codes are handed back to the
 * caller, and only their hashes are kept. Configure, ChangePassword and ResetTwoFactor each issue
 * a new SecurityStamp. Counters cap retries: the account locks after five failures, a link token
 * allows three SMS sends, and code checks stop after five wrong attempts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using PrileNix.Domain;
using PrileNix.Sales.Contracts;

namespace PrileNix.Sales.Server.Domain;

/// <summary>
/// Konto do portalu klienta: login = e-mail (znormalizowany).
/// </summary>
public sealed class PortalAccount : AggregateRoot
{
    /// <summary>
    /// Five failures in a row lock the account for fifteen minutes, as worked through in Failed.
    /// </summary>
    public const int MaxFailures = 5;
    public const int LockMinutes = 15;

    public string Email { get; private set; } = "";
    /// <summary>
    /// Configure fills this with hashes, and the plain codes are only returned to its caller.
    /// </summary>
    public List<string> RecoveryCodes { get; private set; } = new();

    private PortalAccount() { }

    public PortalAccount(Guid customerId, string email, DateTimeOffset now)
    {
        CustomerId = customerId;
        Email = NormalizeEmail(email);
        IsActive = true;
        CreatedAt = now;
    }

    public Guid CustomerId { get; private set; }
    public bool IsActive { get; private set; }
    public DateTimeOffset CreatedAt { get; private set; }
    public DateTimeOffset? LastLoginAt { get; private set; }

    // Null = dostęp jeszcze nieskonfigurowany.
    public string? PasswordHash { get; private set; }

    // Drugi składnik logowania: aplikacja (TOTP) albo SMS.
    // Kod odzyskiwania zastępuje składnik (jednorazowy).
    public PortalTwoFactor TwoFactor { get; private set; }
    public string? TotpSecret { get; private set; }

    // Telefon do kodów SMS, niezależny od karty klienta.
    public string? Phone { get; private set; }

    public long? TotpLastStep { get; private set; }
    public int FailedAttempts { get; private set; }
    public DateTimeOffset? LockedUntil { get; private set; }

    // Znacznik do unieważniania sesji.
    public string? SecurityStamp { get; private set; }

    // Admin może wyzerować składnik, gdy klient zgubi dostęp — wtedy portal
    // wymaga ponownej konfiguracji.
    public DateTimeOffset? TwoFactorResetAt { get; private set; }
    public string? TwoFactorResetBy { get; private set; }

    /// <summary>
    /// True until both a password and a second factor exist. A second-factor reset makes it true
    /// again, while the password hash stays.
    /// </summary>
    public bool SetupRequired => PasswordHash is null || TwoFactor == PortalTwoFactor.None;

    /// <summary>
    /// The account is locked only while LockedUntil lies strictly in the future, so an expired lock
    /// needs no clearing.
    /// </summary>
    public bool IsLocked(DateTimeOffset now) => LockedUntil is { } t && t > now;

    public void SetActive(bool isActive) => IsActive = isActive;

    public void SignedIn(DateTimeOffset now)
    {
        LastLoginAt = now;
        FailedAttempts = 0;
        LockedUntil = null;
    }

    /// <summary>Nieudane logowanie; piąte zamyka konto na kwadrans.</summary>
    public void Failed(DateTimeOffset now)
    {
        // Example: with four failures counted, the fifth makes FailedAttempts 5. That sets
        // LockedUntil to now plus 15 minutes and resets the counter to 0, so counting starts
        // afresh.
        FailedAttempts++;
        if (FailedAttempts >= MaxFailures)
        {
            LockedUntil = now.AddMinutes(LockMinutes);
            FailedAttempts = 0;
        }
    }

    /// <summary>
    /// Pierwsza konfiguracja: hasło i składnik logowania — aplikacja (TOTP,
    /// sekret zaszyfrowany) albo SMS (telefon). Zwraca jawne kody odzyskiwania.
    /// </summary>
    public IReadOnlyList<string> Configure(string passwordHash, PortalTwoFactor method, string? protectedTotpSecret, long? totpStep, string? phone = null)
    {
        // None is refused, Totp needs a protected secret and Sms needs a phone. The check runs
        // before any state changes.
        if (method == PortalTwoFactor.None ||
            (method == PortalTwoFactor.Totp && protectedTotpSecret is null) ||
            (method == PortalTwoFactor.Sms && phone is null))
        {
            throw new DomainException("portal_two_factor_required");
        }

        PasswordHash = passwordHash;
        TwoFactor = method;
        // Only the data for the chosen method is kept, so switching methods clears the other
        // method's secret or phone.
        TotpSecret = method == PortalTwoFactor.Totp ? protectedTotpSecret : null;
        // The step is stored whatever the method.
        TotpLastStep = totpStep;
        Phone = method == PortalTwoFactor.Sms ? phone : null;
        // Ten new codes replace any earlier set. Only their hashes are stored, and the plain list
        // is the return value.
        var plain = PortalCodes.NewRecoveryCodes(10);
        RecoveryCodes = plain.Select(PortalCodes.Hash).ToList();
        FailedAttempts = 0;
        LockedUntil = null;
        NewStamp();
        return plain;
    }

    public void ChangePassword(string passwordHash)
    {
        PasswordHash = passwordHash;
        FailedAttempts = 0;
        LockedUntil = null;
        NewStamp();
    }

    public void TotpUsed(long step) => TotpLastStep = step;

    /// <summary>Jednorazowy kod odzyskiwania — pasuje raz, po użyciu jest usuwany.</summary>
    public bool UseRecoveryCode(string code)
    {
        if (string.IsNullOrWhiteSpace(code))
        {
            return false;
        }
        var hash = PortalCodes.Hash(code);
        if (!RecoveryCodes.Contains(hash))
        {
            return false;
        }
        // Removes every stored entry equal to the hash, so the code cannot match again.
        RecoveryCodes = RecoveryCodes.Where(c => c != hash).ToList();
        return true;
    }

    public void ResetTwoFactor(string by, DateTimeOffset now)
    {
        TwoFactor = PortalTwoFactor.None;
        TotpSecret = null;
        TotpLastStep = null;
        Phone = null;
        // The recovery codes are cleared together with the factor, while the password hash stays.
        // The reset time and actor are recorded.
        RecoveryCodes = new List<string>();
        TwoFactorResetAt = now;
        TwoFactorResetBy = by;
        NewStamp();
    }

    /// <summary>
    /// A fresh random value in "N" format: 32 hex digits without hyphens.
    /// </summary>
    public void NewStamp() => SecurityStamp = Guid.NewGuid().ToString("N");

    /// <summary>
    /// Trimmed and lower-cased, so " Ab " and "ab" name the same login.
    /// </summary>
    public static string NormalizeEmail(string email) => Guard.NotEmpty(email, "Email").Trim().ToLowerInvariant();
}

/// <summary>
/// Jednorazowy link logowania z terminem ważności. Przechowuje oczekujący
/// sekret TOTP, a dla SMS — kod oczekujący na potwierdzenie (hash + termin)
/// i liczbę wysłań.
/// </summary>
public sealed class PortalLoginToken : Entity
{
    public string TokenHash { get; private set; } = "";

    private PortalLoginToken() { }

    public PortalLoginToken(Guid accountId, string tokenHash, DateTimeOffset now, DateTimeOffset expiresAt)
    {
        AccountId = accountId;
        TokenHash = tokenHash;
        CreatedAt = now;
        ExpiresAt = expiresAt;
    }

    public Guid AccountId { get; private set; }
    public DateTimeOffset CreatedAt { get; private set; }
    public DateTimeOffset ExpiresAt { get; private set; }
    public DateTimeOffset? UsedAt { get; private set; }
    public string? PendingTotpSecret { get; private set; }

    public bool IsValid(DateTimeOffset now) => UsedAt is null && ExpiresAt > now;

    public void Pending(string protectedSecret) => PendingTotpSecret = protectedSecret;

    public string? PendingPhone { get; private set; }
    public string? PendingCodeHash { get; private set; }
    public DateTimeOffset? PendingCodeUntil { get; private set; }
    public int CodesSent { get; private set; }
    public int CodeAttempts { get; private set; }

    /// <summary>Zapisuje wysłany kod; po trzech wysłaniach odrzuca kolejne.</summary>
    public void SendCode(string phone, string codeHash, DateTimeOffset until)
    {
        // A fourth send on the same token throws portal_sms_limit. CodesSent is only ever
        // increased, so more codes need a new token.
        if (CodesSent >= 3) // maks. 3 wysłania, potem nowy link
        {
            throw new DomainException("portal_sms_limit", 3);
        }
        CodesSent++;
        // Each send starts a new code: attempts reset to zero, and the pending phone, hash and
        // deadline are replaced, so the previous code stops matching.
        CodeAttempts = 0;
        PendingPhone = phone;
        PendingCodeHash = codeHash;
        PendingCodeUntil = until;
    }

    public string? ConfirmCode(string? code, DateTimeOffset now)
    {
        // Returns null without counting an attempt when the code is blank, no code is pending, the
        // deadline has passed or PortalChallenge.MaxAttempts (5) wrong tries are used up.
        if (string.IsNullOrWhiteSpace(code) ||
            PendingCodeHash is null ||
            PendingCodeUntil is not { } until ||
            until <= now ||
            CodeAttempts >= PortalChallenge.MaxAttempts)
        {
            return null;
        }
        // Hashes are compared ordinally, and only a wrong code increments CodeAttempts.
        if (!string.Equals(PortalCodes.Hash(code), PendingCodeHash, StringComparison.Ordinal))
        {
            CodeAttempts++;
            return null;
        }
        // Clearing the hash makes the code single-use. The token itself stays valid until Use is
        // called.
        PendingCodeHash = null;
        return PendingPhone;
    }

    public void Use(DateTimeOffset now) => UsedAt = now;

    /// <summary>Losowy token: (plain do linku, hash do bazy).</summary>
    public static (string Plain, string Hash) NewToken()
    {
        // 32 random bytes give 44 Base64 characters, and trimming the single '=' pad leaves 43.
        // '+' and '/' become '-' and '_' so the token fits in a URL unescaped.
        var plain = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');
        return (plain, Hash(plain));
    }

    /// <summary>
    /// SHA-256 over the UTF-8 bytes, written as 64 upper-case hex digits. The same function lets a
    /// presented token be matched against the stored hash.
    /// </summary>
    public static string Hash(string token) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token)));
}

/// <summary>
/// Jednorazowe wyzwanie logowania (hash tokenu i hash kodu) z terminem
/// ważności i limitem prób.
/// </summary>
public sealed class PortalChallenge : Entity
{
    public const int MaxAttempts = 5;

    public string TokenHash { get; private set; } = "";

    private PortalChallenge() { }

    public PortalChallenge(Guid accountId, string tokenHash, string codeHash, DateTimeOffset now, DateTimeOffset expiresAt)
    {
        AccountId = accountId;
        TokenHash = tokenHash;
        CodeHash = codeHash;
        CreatedAt = now;
        ExpiresAt = expiresAt;
    }

    public Guid AccountId { get; private set; }
    public string CodeHash { get; private set; }
    public DateTimeOffset CreatedAt { get; private set; }
    public DateTimeOffset ExpiresAt { get; private set; }
    public int Attempts { get; private set; }
    public DateTimeOffset? UsedAt { get; private set; }

    /// <summary>
    /// Valid while unused, unexpired and with fewer than five failed attempts, so the fifth Failed
    /// call ends it.
    /// </summary>
    public bool IsValid(DateTimeOffset now) => UsedAt is null && ExpiresAt > now && Attempts < MaxAttempts;

    public void Failed() => Attempts++;

    public void Use(DateTimeOffset now) => UsedAt = now;
}
