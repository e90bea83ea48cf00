/*
 * Carries the user name and password a client submits to sign in.
 */
namespace PrileNix.Contracts.Api;

public sealed record LoginRequest(string UserName, string Password);
