namespace PrileNix.Contracts.Api;

/// <summary>An access token, its refresh token and when the access token expires.</summary>
public sealed record TokenResponse(string AccessToken, string RefreshToken, DateTimeOffset ExpiresAt);
