using System.Collections.Generic;

namespace PrileNix.Contracts.Api;

/// <summary>Two-factor state of the signed-in account.</summary>
/// <param name="AppEnabled">Authenticator-app codes are configured.</param>
/// <param name="EmailEnabled">Email codes are configured.</param>
/// <param name="Required">The server policy demands two factors.</param>
/// <param name="Allowed">Factors the account may switch to (Auto/None excluded).</param>
/// <param name="RecoveryCodesLeft">Unused recovery codes (authenticator only).</param>
/// <param name="Email">Masked address codes are sent to — empty if none.</param>
/// <param name="RememberDays">1-90 when "Remember me" applies, else 0.</param>
/// <param name="Devices">Browsers currently trusted for two-factor sign-in.</param>
public sealed record TwoFactorStatusDto(
    bool AppEnabled,
    bool EmailEnabled,
    bool Required,
    IReadOnlyList<TwoFactorMethod> Allowed,
    int RecoveryCodesLeft,
    string Email,
    int RememberDays,
    IReadOnlyList<TrustedDeviceDto> Devices)
{
    /// <summary>True when any sign-in method is configured.</summary>
    public bool Enabled => AppEnabled || EmailEnabled || SmsEnabled;

    /// <summary>SMS codes are configured.</summary>
    public bool SmsEnabled { get; init; }

    /// <summary>Masked number codes are sent to (e.g. "••••••34").</summary>
    public string PhoneHint { get; init; }
}

/// <summary>Sets up or re-proves app/email two-factor — a current code, plus the phone for SMS.</summary>
public sealed class TwoFactorCodeRequest
{
    /// <summary>
    /// Kept as a string so leading zeros in a numeric code survive the round trip.
    /// </summary>
    public string Code { get; set; }

    /// <summary>Mobile number for SMS setup; ignored for the other factors.</summary>
    public string Phone { get; set; }
}

/// <summary>Sends a sign-in code to an explicitly chosen phone number.</summary>
public sealed class TwoFactorPhoneRequest
{
    /// <summary>
    /// Held as text, so a leading plus or leading zeros keep their form.
    /// </summary>
    public string Phone { get; set; }
}

/// <summary>Turns two-factor off — confirmed by the account password.</summary>
public sealed class DisableTwoFactorRequest
{
    /// <summary>
    /// The password is the only confirmation this request carries; no code is sent with it.
    /// </summary>
    public string Password { get; set; }
}

/// <summary>Toggles the server policy demanding two factors (admin).</summary>
public sealed class SetTwoFactorRequiredRequest
{
    /// <summary>
    /// A plain bool, so a body that omits this field reads as false and lifts the demand.
    /// </summary>
    public bool Required { get; set; }
}
