/*
 * Exposes the AuthService session through IAuthSession, passing sign-in and sign-out straight
 * through.
 */
using PrileNix.Client.Services;
using PrileNix.Contracts.Api;
using PrileNix.Contracts.Client;

namespace PrileNix.Client.Services;

/// <summary>The web application's view of the sign-in state.</summary>
public sealed class AuthSession(AuthService auth) : IAuthSession {
	public Guid? UserId => auth.User?.Id;
	/// <summary>
	/// Uses the signed-in user's database key, or the last chosen database when signed out.
	/// </summary>
	public string? Database => auth.User?.Database?.Key ?? auth.Database;

	public Task SignInAsync(TokenResponse tokens) => auth.UseTokensAsync(tokens);

	public Task SignOutAsync() => auth.SignOutAsync();
}
