using System.Security.Claims;

using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

using PrileNix.Contracts.Api;
using PrileNix.Domain;
using PrileNix.Infrastructure.Security;

namespace PrileNix.Infrastructure.Installation;

/// <summary>The installation's operator accounts: the first one is created with the setup code.
/// Sign-in is by user name and password into an installation token.</summary>
public sealed class OperatorService
{
    public static readonly TimeSpan Lockout = TimeSpan.FromMinutes(15);
    public static readonly TimeSpan TokenLifetime = TimeSpan.FromHours(8);
    public const int MinPasswordLength = 12;
    public const int MaxFailedSignIns = 5;

    private static readonly PasswordHasher<InstallationOperator> Hasher = new();

    // a hash that never matches, verified when the account is unknown, so a sign-in costs the same
    // either way (no operator-user-name oracle).
    private static readonly string DummyHash = Hasher.HashPassword(new InstallationOperator(), Guid.NewGuid().ToString());

    private readonly SystemDatabase _system;
    private readonly OperatorSetupCode _setupCode;
    private readonly IOptions<JwtOptions> _jwt;
    private readonly TimeProvider _clock;
    private readonly ILogger<OperatorService> _logger;
    private readonly OperatorRecovery? _recovery;

    public OperatorService(SystemDatabase system, OperatorSetupCode setupCode, IOptions<JwtOptions> jwt, TimeProvider clock,
        ILogger<OperatorService> logger, OperatorRecovery? recovery = null)
    {
        _system = system;
        _setupCode = setupCode;
        _jwt = jwt;
        _clock = clock;
        _logger = logger;
        _recovery = recovery;
    }

    public async Task<bool> NeedsSetupAsync(CancellationToken cancellationToken)
    {
        await using var db = _system.CreateContext();
        // Setup is open exactly while the table is empty, so removing every operator reopens it.
        return !await db.Operators.AnyAsync(cancellationToken);
    }

    /// <summary>On startup, when no operator exists yet: point to the configured setup code, or
    /// announce the generated fallback code in the log.</summary>
    public async Task AnnounceSetupAsync(CancellationToken cancellationToken)
    {
        if (!await NeedsSetupAsync(cancellationToken))
        {
            return;
        }
        if (_setupCode.Configured)
        {
            _logger.LogWarning("The installation has no operator yet: create one at /operator with the setup code of the configuration (System:SetupCode).");
        }
        else
        {
            _logger.LogWarning("The installation has no operator yet: create one at /operator with the setup code {SetupCode}.",
                _setupCode.Value);
        }
    }

    /// <summary>On startup, while <c>System:OperatorRecovery</c> is on: announce the one-time code and
    /// when its hour ends (<see cref="OperatorRecovery"/>).</summary>
    public void AnnounceRecovery()
    {
        if (_recovery is not { Enabled: true })
        {
            return;
        }
        _logger.LogWarning(
            "The recovery of operator passwords is ON (System:OperatorRecovery). One-time code {RecoveryCode}, valid until {ExpiresAt:u}; use it at /operator (Forgot password), then switch the setting off and restart.",
            _recovery.Code, _recovery.ExpiresAt);
    }

    /// <summary>The one-time code that sets an operator's password (<see cref="OperatorRecovery"/>):
    /// answered only while the setting is on; never for the wrong code, or once the hour or the
    /// attempts run out. Sets the password and signs in at once.</summary>
    public async Task<OperatorTokenResponse?> RecoverAsync(OperatorRecoveryRequest request, CancellationToken cancellationToken)
    {
        if (_recovery is not { Enabled: true })
        {
            throw new NotFoundException("OperatorRecovery", "off");
        }
        // Checked before the code is tried, so a too-short password does not use up a recovery
        // attempt.
        if ((request.Password ?? "").Length < MinPasswordLength)
        {
            throw new DomainException("operator_password_too_short", MinPasswordLength);
        }

        await using var db = _system.CreateContext();
        var userName = (request.UserName ?? "").Trim();
        var account = await db.Operators.SingleOrDefaultAsync(o => o.UserName == userName, cancellationToken);
        // one code, spent or not, answers the same whether the name is right or not: no oracle.
        if (!_recovery.TrySpend(request.Code) || account is null)
        {
            _logger.LogWarning("A failed recovery of the operator password for {Operator}", userName);
            return null;
        }
        account.PasswordHash = Hasher.HashPassword(account, request.Password!);
        // A new stamp makes IsValidAsync reject every token issued before the reset.
        account.SecurityStamp = Guid.NewGuid().ToString("N");
        // Also lifts a lockout, so recovery works on a locked account.
        account.FailedSignIns = 0;
        account.LockedUntil = null;
        account.LastSignInAt = _clock.GetUtcNow();
        await db.SaveChangesAsync(cancellationToken);
        _logger.LogWarning("The password of the installation operator {Operator} was set with the recovery code; switch System:OperatorRecovery off", userName);
        return Issue(account);
    }

    /// <summary>Anyone who knows the setup code (<see cref="OperatorSetupCode"/>) creates the first
    /// operator account; the password is theirs from then on.</summary>
    public async Task<OperatorTokenResponse?> SetUpAsync(OperatorSetupRequest request, CancellationToken cancellationToken)
    {
        // The code is checked first, so without it nothing is reported about the name or the
        // password.
        if (!_setupCode.Matches(request.Code))
        {
            throw new DomainException("operator_setup_code_invalid");
        }
        var userName = (request.UserName ?? "").Trim();
        // The name must be 3 to 100 characters after trimming. Sign-in trims the same way, so the
        // stored name matches what is typed.
        if (userName is not { Length: >= 3 and <= 100 })
        {
            throw new DomainException("operator_user_name_invalid");
        }
        // Length counts UTF-16 characters, not bytes.
        if ((request.Password ?? "").Length < MinPasswordLength)
        {
            throw new DomainException("operator_password_too_short", MinPasswordLength);
        }

        await using var db = _system.CreateContext();
        // Serializable keeps two concurrent setups from both finding no operator and each creating
        // one. The check and the insert commit together.
        await using var transaction = await db.Database.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, cancellationToken);
        if (await db.Operators.AnyAsync(cancellationToken))
        {
            // setup is closed once the first account exists.
            throw new DomainException("operator_setup_done");
        }
        var account = new InstallationOperator
        {
            UserName = userName,
            CreatedAt = _clock.GetUtcNow(),
            LastSignInAt = _clock.GetUtcNow(),
        };
        account.PasswordHash = Hasher.HashPassword(account, request.Password!);
        db.Operators.Add(account);
        await db.SaveChangesAsync(cancellationToken);
        await transaction.CommitAsync(cancellationToken);

        _logger.LogInformation("Installation operator {Operator} created with the setup code", userName);
        return Issue(account);
    }

    /// <summary>Signs an operator in with user name and password; null when wrong, locked, or unknown
    /// (one answer for all three, plus a fixed-cost verification on the unknown one).</summary>
    public async Task<OperatorTokenResponse?> SignInAsync(OperatorLoginRequest request, CancellationToken cancellationToken)
    {
        await using var db = _system.CreateContext();
        var userName = (request.UserName ?? "").Trim();
        var account = await db.Operators.SingleOrDefaultAsync(o => o.UserName == userName, cancellationToken);
        var now = _clock.GetUtcNow();
        if (account is null)
        {
            // The result is ignored; only the cost of the verification matters.
            Hasher.VerifyHashedPassword(new InstallationOperator(), DummyHash, request.Password ?? "");
            return null;
        }
        // A locked account is refused before its password is checked. The refusal neither counts
        // as a failure nor extends the lock.
        if (account.LockedUntil is { } lockedUntil && lockedUntil > now)
        {
            return null;
        }
        var result = Hasher.VerifyHashedPassword(account, account.PasswordHash, request.Password ?? "");
        if (result == PasswordVerificationResult.Failed)
        {
            account.FailedSignIns++;
            // The fifth consecutive failure locks the account for 15 minutes and resets the count.
            // Once the lock ends, five more attempts are allowed before the next lock.
            if (account.FailedSignIns >= MaxFailedSignIns)
            {
                account.FailedSignIns = 0;
                account.LockedUntil = now + Lockout;
                _logger.LogWarning("Installation operator {Operator} locked after failed sign-ins", account.UserName);
            }
            await db.SaveChangesAsync(cancellationToken);
            return null;
        }
        // A hash in an older format is replaced with a current one while the plain password is at
        // hand.
        if (result == PasswordVerificationResult.SuccessRehashNeeded)
        {
            account.PasswordHash = Hasher.HashPassword(account, request.Password!);
        }
        // A success clears the count, so only consecutive failures lead to a lock.
        account.FailedSignIns = 0;
        account.LockedUntil = null;
        account.LastSignInAt = now;
        await db.SaveChangesAsync(cancellationToken);
        return Issue(account);
    }

    /// <summary>Whether the operator still exists and the token's stamp still matches, so resetting
    /// the password ends its tokens there and then.</summary>
    public async Task<bool> IsValidAsync(Guid operatorId, string? stamp, CancellationToken cancellationToken)
    {
        await using var db = _system.CreateContext();
        // A recovery changes SecurityStamp, so a token carrying an older op_stamp no longer
        // matches. A removed operator fails this check as well.
        return await db.Operators.AnyAsync(o => o.Id == operatorId && o.SecurityStamp == stamp, cancellationToken);
    }

    private OperatorTokenResponse Issue(InstallationOperator account)
    {
        var now = _clock.GetUtcNow();
        var expiresAt = now + TokenLifetime;
        var handler = new Microsoft.IdentityModel.JsonWebTokens.JsonWebTokenHandler();
        // The token is valid from now for TokenLifetime (8 hours) and is signed with HMAC-SHA256
        // under the JWT key. op_stamp carries the SecurityStamp that IsValidAsync compares.
        var descriptor = new Microsoft.IdentityModel.Tokens.SecurityTokenDescriptor
        {
            Subject = new ClaimsIdentity([
                new Claim("sub", account.Id.ToString()),
                new Claim("op", account.Id.ToString()),
                new Claim("op_stamp", account.SecurityStamp),
                new Claim("name", account.UserName),
            ]),
            Issuer = _jwt.Value.Issuer,
            Audience = OperatorAuthentication.Audience(_jwt.Value),
            NotBefore = now.UtcDateTime,
            Expires = expiresAt.UtcDateTime,
            SigningCredentials = new Microsoft.IdentityModel.Tokens.SigningCredentials(_jwt.Value.CreateKey(), Microsoft.IdentityModel.Tokens.SecurityAlgorithms.HmacSha256),
        };
        var token = handler.CreateToken(descriptor);
        return new OperatorTokenResponse(token, expiresAt, account.UserName);
    }
}
