/*
 * Turns the AuthService user into an AuthenticationState. Each query first waits for the shared
 * session restore, then builds a principal from the current user. Every Changed event from
 * AuthService pushes a freshly built state to listeners.
 */
using Microsoft.AspNetCore.Components.Authorization;
using System.Security.Claims;
using PrileNix.Contracts.Api;

namespace PrileNix.Client.Services;

/// <summary>Maps the session state onto the authentication state model.</summary>
public sealed class AppAuthenticationStateProvider : AuthenticationStateProvider {
	private readonly AuthService _auth;

	public AppAuthenticationStateProvider(AuthService auth) {
		_auth = auth;
		// Build runs when the event fires, so listeners get the user as it stands at that moment.
		_auth.Changed += () =>
			NotifyAuthenticationStateChanged(Task.FromResult(Build()));
	}

	public override async Task<AuthenticationState> GetAuthenticationStateAsync() {
		// the shared restore, so the startup hooks do not each refresh the same token
		await _auth.InitializeAsync();
		return Build();
	}

	private AuthenticationState Build() {
		var user = _auth.User;
		if (user is null)
			return new AuthenticationState(new ClaimsPrincipal(new ClaimsIdentity()));
		var claims = new List<Claim> {
			new(ClaimTypes.Name, user.UserName),
			new(ClaimTypes.NameIdentifier, user.Id.ToString())
		};
		claims.AddRange(user.Roles.Select(r => new Claim(ClaimTypes.Role, r)));
		claims.AddRange(user.Permissions.Select(p => new Claim("permission", p)));
		// The non-empty "jwt" authentication type is what marks this identity as authenticated.
		return new AuthenticationState(new ClaimsPrincipal(new ClaimsIdentity(claims, "jwt")));
	}
}
