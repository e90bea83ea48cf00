/*
 * Request and response shapes for operator setup, login and recovery, for issuing access tokens,
 * and for listing database users and resetting their passwords. Records carry the server's replies
 * and settable classes carry client input.
 */
namespace PrileNix.Contracts.Api;

public sealed record OperatorSetupStatus(bool NeedsSetup);

public sealed class OperatorSetupRequest
{
    public string Code { get; set; }
    public string UserName { get; set; }
    public string Password { get; set; }
}

public sealed class OperatorLoginRequest
{
    public string UserName { get; set; }
    public string Password { get; set; }
}

public sealed record OperatorTokenResponse(
    string AccessToken,
    DateTimeOffset ExpiresAt,
    string UserName);

public sealed record OperatorRecoveryStatus(bool Enabled);

public sealed class OperatorRecoveryRequest
{
    public string Code { get; set; }
    public string UserName { get; set; }
    public string Password { get; set; }
}

public sealed record DatabaseUserDto(
    Guid Id,
    string UserName,
    string? Email,
    bool IsAdministrator,
    bool LockedOut,
    bool MustChangePassword);

public sealed class SetDatabaseUserPasswordRequest
{
    public string Password { get; set; }
    /// <summary>
    /// Unlock and MustChange start as true, so a request that leaves them out asks for both;
    /// ResetTwoFactor starts false.
    /// </summary>
    public bool Unlock { get; set; } = true;
    public bool MustChange { get; set; } = true;
    public bool ResetTwoFactor { get; set; }
}
