namespace PrileNix.Contracts.Api;

/// <summary>
/// Edit own profile (first/last name). Phone has dedicated commands because it requires SMS verification.
/// </summary>
public sealed class SaveOwnProfileRequest
{
    /// <summary>User's first name. Empty allowed (operators may leave it blank temporarily).</summary>
    public string? FirstName { get; set; }

    /// <summary>User's last name.</summary>
    public string? LastName { get; set; }
}

/// <summary>
/// Set (or replace) own phone number. The new number goes to <c>PendingPhone</c> until the code is confirmed
/// via <see cref="ConfirmOwnPhoneRequest"/>. Also fires an SMS verification code.
/// </summary>
public sealed class SetOwnPhoneRequest
{
    /// <summary>Mobile phone in E.164 (e.g. "+421900000000"); the server normalizes/validates it.</summary>
    public string Phone { get; set; } = null!;
}

/// <summary>
/// Confirm the just-entered phone with the SMS code. On success <c>PendingPhone</c> is promoted into
/// <c>Phone</c> and <c>PhoneConfirmed</c> becomes <c>true</c>.
/// </summary>
public sealed class ConfirmOwnPhoneRequest
{
    /// <summary>Verification code received by SMS.</summary>
    public string Code { get; set; } = null!;
}

/// <summary>
/// Change own password – current password is required (defends against session hijack).
/// </summary>
public sealed class ChangeOwnPasswordRequest
{
    /// <summary>Current password (verification required).</summary>
    public string CurrentPassword { get; set; } = null!;

    /// <summary>New password</summary>
    public string NewPassword { get; set; } = null!;
}
