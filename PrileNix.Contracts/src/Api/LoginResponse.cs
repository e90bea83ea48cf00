/*
 * Data contracts for a login exchange: a LoginResponse holds access and refresh tokens and may
 * hold a TwoFactorChallengeDto, whose Challenge string matches the field of that name in both
 * request classes.
 */
using System;
using System.Collections.Generic;

namespace PrileNix.Contracts.Api;

public sealed record TwoFactorChallengeDto(
	string Challenge,
	bool Setup,
	IReadOnlyList<TwoFactorMethod> Methods,
	IReadOnlyList<TwoFactorMethod> Allowed,
	string? EmailHint,
	int RememberDays
) {
	/// <summary>
	/// Declared outside the positional parameters as an init property, so constructing the record
	/// does not require it and it is set with an object initializer.
	/// </summary>
	public string? PhoneHint { get; init; }
}

public sealed record LoginResponse(
	string AccessToken,
	string RefreshToken,
	DateTimeOffset? ExpiresAt,
	TwoFactorChallengeDto? TwoFactor = null
);

public sealed class TwoFactorLoginRequest {
	/// <summary>
	/// The null! initializer only silences the nullable warning; the value stays null until a
	/// caller or deserializer sets it.
	/// </summary>
	public string Challenge { get; set; } = null!;
	public TwoFactorMethod Method { get; set; }
	public string? Code { get; set; }
	public bool RememberDevice { get; set; }
	public string? Phone { get; set; }
}

public sealed class TwoFactorChallengeRequest {
	public string Challenge { get; set; } = null!;
	public TwoFactorMethod Method { get; set; }
	public string? Phone { get; set; }
}

public sealed record AuthenticatorSetupDto(string Key, string Uri, string? QrDataUri);

/// <summary>
/// Tokens defaults to null, so it can be omitted when constructing.
/// </summary>
public sealed record TwoFactorEnabledDto(IReadOnlyList<string> RecoveryCodes, LoginResponse? Tokens = null);

public sealed record TrustedDeviceDto(
	Guid Id,
	string? Name,
	DateTimeOffset CreatedAt,
	DateTimeOffset? LastUsedAt,
	DateTimeOffset ExpiresAt,
	bool Current
);
