using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using PrileNix.Contracts.Api;
using Microsoft.JSInterop;

namespace PrileNix.Client.Services;

/// <summary>Sign-in lifecycle and token storage for the web application.</summary>
public sealed class AuthService(HttpClient http, IJSRuntime js) {
	private const string StorageKey = "prilenix.auth";
	private const string DatabaseKey = "prilenix.database";
	private const string DatabaseHeader = "X-PrileNix-Database";
	/// <summary>
	/// The access token is renewed once less than this is left before expiry. For example, a token
	/// with 45 seconds left is refreshed, because 45 is under 60.
	/// </summary>
	private static readonly TimeSpan RefreshMargin = TimeSpan.FromSeconds(60);

	/// <summary>
	/// Null means signed out. SaveAsync and ClearAsync keep the stored copy under StorageKey in
	/// step with it.
	/// </summary>
	private TokenResponse? _tokens;
	/// <summary>
	/// Cached for the life of this service, so the restore runs only once. An exception other than
	/// those RestoreAsync catches stays in this task and is rethrown to every later caller.
	/// </summary>
	private Task? _initialization;
	/// <summary>
	/// Holds the refresh that is in flight; reset to null after it completes, so the next expiry
	/// starts a new one.
	/// </summary>
	private Task<bool>? _refresh;
	// language remembered for the two-factor steps that happen after the password check
	private string _language = "pl";

	/// <summary>The two-factor challenge waiting for a code; null when none is pending.</summary>
	public TwoFactorChallengeDto? PendingTwoFactor { get; private set; }

	/// <summary>The database this session was signed into (domain name).</summary>
	public string? Database { get; private set; }

	/// <summary>The signed-in user; null while signed out.</summary>
	public UserInfo? User { get; private set; }

	/// <summary>
	/// Records that the current user changed their own password: drops the
	/// must-change flag without a reload, and notifies subscribers.
	/// </summary>
	public void PasswordChanged() {
		var user = User;
		// Raises Changed only when the flag actually flips.
		if (user is not null && user.MustChangePassword) {
			User = user with { MustChangePassword = false };
			Changed?.Invoke();
		}
	}

	/// <summary>
	/// Records that the current user's own profile changed (name, phone), so
	/// the shell and other components render the new values without a reload.
	/// </summary>
	public void ProfileChanged(UserInfo current) {
		var user = User;
		if (user is not null) {
			User = user with {
				FirstName = current.FirstName,
				LastName = current.LastName,
				DisplayName = current.DisplayName,
				Phone = current.Phone,
				PhoneConfirmed = current.PhoneConfirmed,
				PendingPhone = current.PendingPhone
			};
			Changed?.Invoke();
		}
	}

	/// <summary>Records the user's own menu order, so the navigation renders it without a reload.</summary>
	public void MenuOrderChanged(IReadOnlyList<string> groups) {
		var user = User;
		if (user is not null) {
			User = user with { MenuGroupOrder = groups };
			Changed?.Invoke();
		}
	}

	/// <summary>Raised when the user changes and the shell should re-render.</summary>
	public event Action? Changed;

	/// <summary>
	/// Restores a session saved by an earlier visit, once — the parallel
	/// startup hooks await this instead of each triggering its own restore, so
	/// they do not read one token at the same time and try to refresh it with
	/// the same refresh token.
	/// </summary>
	public Task InitializeAsync() => _initialization ??= RestoreAsync();

	/// <summary>The installation's databases; no sign-in needed.</summary>
	public async Task<IReadOnlyList<DatabaseInfo>> GetDatabasesAsync() =>
		await http.GetFromJsonAsync<List<DatabaseInfo>>("api/auth/databases", ApiJson.Options) ?? [];

	/// <summary>
	/// The installation's branded header, so the sign-in page can render it
	/// while the visitor is still logged out.
	/// </summary>
	public async Task<SiteInfo> GetSiteAsync() =>
		await http.GetFromJsonAsync<SiteInfo>("api/auth/site", ApiJson.Options) ??
		new SiteInfo(false, null, null, null);

	/// <summary>
	/// Asks the backend to e-mail the login address tied to the given e-mail
	/// across the installation's databases.
	/// </summary>
	/// <returns>The error from the attempt; null on success.</returns>
	public async Task<ApiError?> RemindAddressAsync(string email, string language) {
		// Stored before the call, so this request and later anonymous ones carry this language.
		_language = language;
		var (_, error) = await PostAnonymousAsync<object>("api/auth/remind-address", new RemindAddressRequest { Email = email });
		return error;
	}

	/// <summary>
	/// Exchanges a single-use service-login code for a normal session.
	/// </summary>
	/// <returns>The error from the attempt; null on success.</returns>
	public async Task<ApiError?> ServiceSignInAsync(string code, string database, string language) {
		_language = language;
		// the target database rides the same header a password sign-in sends
		if (!string.IsNullOrEmpty(database)) {
			Database = database;
			await js.InvokeVoidAsync("localStorage.setItem", DatabaseKey, database);
		}
		var (answer, error) = await PostAnonymousAsync<LoginResponse>("api/auth/service",
			new ServiceLoginRequest { Code = code });
		if (error is null)
			await FinishAsync(answer!);
		return error;
	}

	/// <summary>
	/// The database last signed into, so the login page can try it first.
	/// </summary>
	public async Task<string?> GetLastDatabaseAsync() =>
		Database ??= await js.InvokeAsync<string?>("localStorage.getItem", DatabaseKey);

	/// <summary>
	/// Signs in. On success the session is stored and
	/// <see cref="Changed"/> is raised.
	/// </summary>
	/// <param name="database">
	/// The login page's database selector; sent as the tenant header so the
	/// sign-in reaches the chosen database.
	/// </param>
	/// <returns>The error from the attempt; null on success.</returns>
	public async Task<ApiError?> SignInAsync(string userName, string password, string language,
		string? database = null) {
		// sent explicitly so the backend renders validation messages in the
		// user's language instead of the browser's default
		using var request = new HttpRequestMessage(HttpMethod.Post, "api/auth/login") {
			Content = JsonContent.Create(new LoginRequest(userName, password), options: ApiJson.Options)
		};
		// ParseAdd throws on a malformed language tag.
		request.Headers.AcceptLanguage.ParseAdd(language);
		if (!string.IsNullOrEmpty(database)) {
			request.Headers.Add(DatabaseHeader, database);
			// Remembered before sending, so the choice is kept even when the sign-in fails.
			Database = database;
			await js.InvokeVoidAsync("localStorage.setItem", DatabaseKey, database);
		}
		using var response = await http.SendAsync(request);
		if (!response.IsSuccessStatusCode)
			return await ApiClient.ReadErrorAsync(response);
		// Set only after the password step succeeds, so later two-factor calls use this language.
		_language = language;

		var answer = await response.Content.ReadFromJsonAsync<LoginResponse>(ApiJson.Options);
		var challenge = answer?.TwoFactor;
		// No tokens exist yet, so no session starts and Changed is not raised. The challenge must
		// be finished through CompleteTwoFactorAsync or EnableTwoFactorAsync.
		if (challenge is not null) {
			PendingTwoFactor = challenge;
			return null;
		}
		await FinishAsync(answer!);
		return null;
	}

	/// <summary>Abandons a pending two-factor step and returns to the password form.</summary>
	public void CancelTwoFactor() => PendingTwoFactor = null;

	/// <summary>
	/// Completes a pending two-factor sign-in.
	/// </summary>
	public async Task<ApiError?> CompleteTwoFactorAsync(TwoFactorMethod method, string code, bool rememberDevice) {
		var (answer, error) = await PostAnonymousAsync<LoginResponse>("api/auth/login/2fa", new TwoFactorLoginRequest {
			Challenge = PendingTwoFactor?.Challenge,
			Method = method,
			Code = code,
			RememberDevice = rememberDevice
		});
		if (error is null) {
			// Cleared only on success, so a wrong code can be retried against the same challenge.
			PendingTwoFactor = null;
			await FinishAsync(answer!);
		}
		return error;
	}

	/// <summary>Asks for a fresh e-mail code during a pending two-factor step.</summary>
	public async Task<ApiError?> SendTwoFactorEmailAsync() {
		var (_, error) = await PostAnonymousAsync<object>("api/auth/login/2fa/email",
			new TwoFactorChallengeRequest { Challenge = PendingTwoFactor?.Challenge, Method = TwoFactorMethod.Email });
		return error;
	}

	/// <summary>Asks for a fresh SMS code, optionally at a replacement number to record.</summary>
	public async Task<ApiError?> SendTwoFactorSmsAsync(string? phone = null) {
		var (_, error) = await PostAnonymousAsync<object>("api/auth/login/2fa/sms",
			new TwoFactorChallengeRequest { Challenge = PendingTwoFactor?.Challenge, Method = TwoFactorMethod.Sms, Phone = phone });
		return error;
	}

	/// <summary>
	/// Mints the details for enrolling an authenticator app; nothing changes
	/// on the account until the code is confirmed through
	/// <see cref="EnableTwoFactorAsync"/>.
	/// </summary>
	public Task<(AuthenticatorSetupDto? Setup, ApiError? Error)> StartTwoFactorAppAsync() =>
		PostAnonymousAsync<AuthenticatorSetupDto>("api/auth/login/2fa/app",
			new TwoFactorChallengeRequest { Challenge = PendingTwoFactor?.Challenge, Method = TwoFactorMethod.Authenticator });

	/// <summary>
	/// Turns a login challenge into an enrollment for the given method and
	/// signs the user in. Returns the recovery codes that must be shown once.
	/// </summary>
	public async Task<(IReadOnlyList<string>? RecoveryCodes, ApiError? Error)> EnableTwoFactorAsync(
		TwoFactorMethod method, string code, bool rememberDevice, string? phone = null) {
		var (answer, error) = await PostAnonymousAsync<TwoFactorEnabledDto>("api/auth/login/2fa/enable", new TwoFactorLoginRequest {
			Challenge = PendingTwoFactor?.Challenge,
			Method = method,
			Code = code,
			RememberDevice = rememberDevice,
			Phone = phone
		});
		// A success with no body returns neither codes nor an error, and the challenge stays
		// pending.
		if (error is not null || answer is null)
			return (null, error);
		PendingTwoFactor = null;
		await FinishAsync(answer.Tokens);
		return (answer.RecoveryCodes, null);
	}

	/// <summary>Signs in with tokens obtained elsewhere, e.g. by registration.</summary>
	public async Task UseTokensAsync(TokenResponse tokens) {
		// The current session is signed out first, so its refresh token is revoked before it is
		// replaced.
		if (_tokens is not null)
			await SignOutAsync();
		await FinishAsync(new LoginResponse(tokens.AccessToken, tokens.RefreshToken, tokens.ExpiresAt, null));
	}

	private async Task FinishAsync(LoginResponse answer) {
		// If any part is missing, _tokens becomes null. SaveAsync then stores the JSON "null", and
		// a later restore and LoadUserAsync treat that as signed out.
		_tokens = answer is { AccessToken: { } access, RefreshToken: { } refresh, ExpiresAt: { } expires }
			? new TokenResponse(access, refresh, expires)
			: null;
		await SaveAsync();
		// Must come after _tokens is set, because LoadUserAsync gets its token through
		// GetAccessTokenAsync.
		await LoadUserAsync();
		// Raised even when loading the user cleared the session, so listeners also see a failed
		// sign-in.
		Changed?.Invoke();
	}

	// a non-success response is converted into an ApiError rather than read as a result
	private async Task<(T? Result, ApiError? Error)> PostAnonymousAsync<T>(string url, object body) {
		using var request = new HttpRequestMessage(HttpMethod.Post, url) {
			Content = JsonContent.Create(body, options: ApiJson.Options)
		};
		request.Headers.AcceptLanguage.ParseAdd(_language);
		if (!string.IsNullOrEmpty(Database))
			request.Headers.Add(DatabaseHeader, Database);
		using var response = await http.SendAsync(request);
		// A 204 gives a null result together with a null error.
		return response.IsSuccessStatusCode
			? (response.StatusCode == System.Net.HttpStatusCode.NoContent
				? default!
				: await response.Content.ReadFromJsonAsync<T>(ApiJson.Options), null)
			: (default!, await ApiClient.ReadErrorAsync(response));
	}

	/// <summary>Revokes the refresh token and forgets the session.</summary>
	public async Task SignOutAsync() {
		if (_tokens is not null) {
			// The logout status code is ignored. Only network failures are caught; any other
			// exception skips ClearAsync.
			try {
				var message = new HttpRequestMessage(HttpMethod.Post, "api/auth/logout") {
					Content = JsonContent.Create(new RefreshRequest(_tokens.RefreshToken), options: ApiJson.Options)
				};
				using (var request = WithDatabase(message))
				using (await http.SendAsync(request)) {
				}
			}
			catch (HttpRequestException) {
				// the identity service is down — sign out locally anyway
			}
		}
		await ClearAsync();
		Changed?.Invoke();
	}

	/// <summary>
	/// The current access token, refreshed ahead of expiry; null when
	/// signed out or when the session can no longer be renewed.
	/// </summary>
	public async Task<string?> GetAccessTokenAsync(bool forceRefresh = false) {
		if (_tokens is null)
			return null;
		// Example: forceRefresh false with 30 seconds left still refreshes, but with 5 minutes
		// left it returns the current token.
		if (forceRefresh || _tokens.ExpiresAt - DateTimeOffset.UtcNow < RefreshMargin) {
			// concurrent callers share one refresh rather than racing with two
			_refresh ??= RefreshAsync();
			bool refreshed;
			try {
				refreshed = await _refresh;
			}
			finally {
				// Every caller awaiting the shared task sets this to null; that is harmless once the
				// task has finished.
				_refresh = null;
			}
			// A failed refresh ends the session, because the refresh token can no longer renew it.
			if (!refreshed) {
				await ClearAsync();
				Changed?.Invoke();
				return null;
			}
		}
		// Null-conditional because _tokens can be cleared elsewhere while the refresh is awaited.
		return _tokens?.AccessToken;
	}

	private async Task<bool> RefreshAsync() {
		try {
			var message = new HttpRequestMessage(HttpMethod.Post, "api/auth/refresh") {
				Content = JsonContent.Create(new RefreshRequest(_tokens!.RefreshToken), options: ApiJson.Options)
			};
			using var request = WithDatabase(message);
			using var response = await http.SendAsync(request);
			// Leaves the old tokens in place; the caller clears them on false.
			if (!response.IsSuccessStatusCode)
				return false;
			// A success response with a null body leaves _tokens null and reports false.
			_tokens = await response.Content.ReadFromJsonAsync<TokenResponse>(ApiJson.Options);
			await SaveAsync();
			return _tokens is not null;
		}
		catch (HttpRequestException) {
			return false;
		}
	}

	// the request carries the tenant: the signed-in user's database, else the
	// one last chosen
	private HttpRequestMessage WithDatabase(HttpRequestMessage request) {
		// The signed-in user's database key takes precedence over the last chosen one.
		if (!string.IsNullOrEmpty(User?.Database?.Key ?? Database))
			request.Headers.Add(DatabaseHeader, User?.Database?.Key ?? Database);
		return request;
	}

	private async Task RestoreAsync() {
		// Read even when no session is stored, so the login page can preselect it.
		Database = await js.InvokeAsync<string?>("localStorage.getItem", DatabaseKey);
		var stored = await js.InvokeAsync<string?>("localStorage.getItem", StorageKey);
		if (string.IsNullOrEmpty(stored))
			return;
		try {
			_tokens = JsonSerializer.Deserialize<TokenResponse>(stored, ApiJson.Options);
			// May refresh a stored token that is near expiry; this is the single refresh the
			// shared initialization guards.
			await LoadUserAsync();
		}
		catch (Exception ex) when (ex is JsonException or HttpRequestException) {
			await ClearAsync();
		}
	}

	private async Task LoadUserAsync() {
		var token = await GetAccessTokenAsync();
		if (token is null) {
			User = null;
			return;
		}
		using var request = new HttpRequestMessage(HttpMethod.Get, "api/auth/me");
		// The bearer token is added per request; this HttpClient does not carry it by default.
		request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
		using var response = await http.SendAsync(request);
		if (response.IsSuccessStatusCode) {
			User = await response.Content.ReadFromJsonAsync<UserInfo>(ApiJson.Options);
			return;
		}
		// A rejected token ends the session instead of keeping tokens without a user.
		await ClearAsync();
	}

	private async Task SaveAsync() =>
		await js.InvokeVoidAsync("localStorage.setItem", StorageKey,
			JsonSerializer.Serialize(_tokens, ApiJson.Options));

	private async Task ClearAsync() {
		_tokens = null;
		User = null;
		// DatabaseKey is kept, so the chosen database survives sign-out.
		await js.InvokeVoidAsync("localStorage.removeItem", StorageKey);
	}
}
