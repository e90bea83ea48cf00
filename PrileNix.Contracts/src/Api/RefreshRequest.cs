/*
 * Carries back a refresh token of the kind a TokenResponse issues.
 */
namespace PrileNix.Contracts.Api;

public sealed record RefreshRequest(string RefreshToken);
