using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Localization;
using PrileNix.Contracts.Api;
using PrileNix.Contracts.Client;
using PrileNix.Contracts.Printing;
using PrileNix.Contracts.Licensing;
using PrileNix.Contracts.Updates;

namespace PrileNix.Client.Services;

/// <summary>
/// The operator console: one person, logged in with the credential they set up on first launch —
/// same login mechanism as users, but a separate session many databases outlive. A database token
/// presented here is refused, because its permissions inside the consoles are not the operator's
/// and must not impersonate them.
/// </summary>
public sealed class OperatorClient(HttpClient http, ICultureService culture, IStringLocalizer localizer)
{
	/// <summary>
	/// The token lives only in memory: it is set by setup, sign-in or recovery, and cleared by
	/// SignOut or by a 401 received while signed in.
	/// </summary>
	private OperatorTokenResponse? _token;

	/// <summary>Who is logged in now, for the page header — absent while setup or sign-in is still pending.</summary>
	public string? UserName => _token?.UserName;

	/// <summary>
	/// Expiry is checked against the local clock, so a held token past ExpiresAt already counts as
	/// signed out; the server can still refuse it sooner, and that 401 clears it.
	/// </summary>
	public bool SignedIn => _token is { ExpiresAt: var expires } && expires > DateTimeOffset.UtcNow;

	/// <summary>Whether credentials have been set up yet — the only thing decided before signing in.</summary>
	public async Task<bool> NeedsSetupAsync() =>
		(await SendAsync<OperatorSetupStatus>(HttpMethod.Get, "api/operator/setup", null)).NeedsSetup;

	/// <summary>First-run setup, which also signs the console in.</summary>
	public async Task SetUpAsync(OperatorSetupRequest request) =>
		_token = await SendAsync<OperatorTokenResponse>(HttpMethod.Post, "api/operator/setup", request);

	/// <summary>Signing in afterwards — the same complete credentials as every other consumer.</summary>
	public async Task SignInAsync(OperatorLoginRequest request) =>
		_token = await SendAsync<OperatorTokenResponse>(HttpMethod.Post, "api/operator/login", request);

	/// <summary>The token is only in memory, so this alone is enough to require signing in again.</summary>
	public void SignOut() => _token = null;

	/// <summary>Whether a security contact is configured — the operator page decides from this whether to offer the form at all.</summary>
	public async Task<bool> RecoveryEnabledAsync() =>
		(await SendAsync<OperatorRecoveryStatus>(HttpMethod.Get, "api/operator/recovery", null)).Enabled;

	/// <summary>
	/// Resets the credentials with the configured recovery code and logs straight in — being able to receive mail
	/// to the contact address is the proof, the same reasoning as for a forgotten user password.
	/// </summary>
	public async Task RecoverAsync(OperatorRecoveryRequest request) =>
		_token = await SendAsync<OperatorTokenResponse>(HttpMethod.Post, "api/operator/recovery", request);

	public Task<List<DatabaseUserDto>> GetDatabaseUsersAsync(string key) =>
		SendAsync<List<DatabaseUserDto>>(HttpMethod.Get, $"api/operator/databases/{Uri.EscapeDataString(key)}/users", null);

	public Task SetDatabaseUserPasswordAsync(string key, Guid userId, SetDatabaseUserPasswordRequest request) =>
		SendAsync<object?>(HttpMethod.Post, $"api/operator/databases/{Uri.EscapeDataString(key)}/users/{userId}/password", request);

	public Task<List<InstalledDatabaseDto>> GetDatabasesAsync() =>
		SendAsync<List<InstalledDatabaseDto>>(HttpMethod.Get, "api/operator/databases", null);

	public Task<InstalledDatabaseDto> UpdateDatabaseAsync(string key, UpdateInstalledDatabaseRequest request) =>
		SendAsync<InstalledDatabaseDto>(HttpMethod.Put, $"api/operator/databases/{Uri.EscapeDataString(key)}", request);

	public Task<List<OperatorPluginDto>> GetPluginsAsync() =>
		SendAsync<List<OperatorPluginDto>>(HttpMethod.Get, "api/operator/plugins", null);

	/// <summary>
	/// The plugins written into one database the last time they were applied — enough for the database page
	/// to recognise a plugin it was installed into, even if that plugin is no longer registered in the
	/// operator table at all (for example a canonical plugin that has been removed since).
	/// </summary>
	public Task<List<string>> GetDatabasePluginsAsync(string key) =>
		SendAsync<List<string>>(HttpMethod.Get, $"api/operator/databases/{Uri.EscapeDataString(key)}/plugins", null);

	public Task<InstalledDatabaseDto> CreateDatabaseAsync(CreateDatabaseRequest request) =>
		SendAsync<InstalledDatabaseDto>(HttpMethod.Post, "api/operator/databases", request);

	/// <summary>Whether pg_dump is installed here — the points a test copy is offered at once or left pending.</summary>
	public Task<TestCopyToolsDto> GetCopyToolsAsync() =>
		SendAsync<TestCopyToolsDto>(HttpMethod.Get, "api/operator/copy-tools", null);

	/// <summary>The message shown on the sign-in screens while maintenance is announced.</summary>
	public Task<SplashSettingsDto> GetSplashAsync() =>
		SendAsync<SplashSettingsDto>(HttpMethod.Get, "api/operator/splash", null);

	/// <summary>Replaces the message shown on the sign-in screens during maintenance.</summary>
	public Task<SplashSettingsDto> SetSplashAsync(SetSplashRequest request) =>
		SendAsync<SplashSettingsDto>(HttpMethod.Put, "api/operator/splash", request);

	/// <summary>Where pg_dump and pg_restore are, and whether they are there — paths are resolved from the configuration.</summary>
	public Task<PgToolsDto> GetPgToolsAsync() =>
		SendAsync<PgToolsDto>(HttpMethod.Get, "api/operator/pg-tools", null);

	public Task<PgToolsDto> SetPgToolsAsync(SetPgToolsRequest request) =>
		SendAsync<PgToolsDto>(HttpMethod.Put, "api/operator/pg-tools", request);

	public Task<InstalledDatabaseDto> CreateTestCopyAsync(string key, CreateTestCopyRequest request) =>
		SendAsync<InstalledDatabaseDto>(HttpMethod.Post, $"api/operator/databases/{Uri.EscapeDataString(key)}/test-copy", request);

	public Task<InstalledDatabaseDto> ArchiveDatabaseAsync(string key) =>
		SendAsync<InstalledDatabaseDto>(HttpMethod.Post, $"api/operator/databases/{Uri.EscapeDataString(key)}/archive", new { });

	public Task<InstalledDatabaseDto> RestoreDatabaseAsync(string key) =>
		SendAsync<InstalledDatabaseDto>(HttpMethod.Post, $"api/operator/databases/{Uri.EscapeDataString(key)}/restore", new { });

	public Task<List<DatabaseServerDto>> GetServersAsync() =>
		SendAsync<List<DatabaseServerDto>>(HttpMethod.Get, "api/operator/servers", null);

	public Task<InstalledDatabaseDto> MoveDatabaseAsync(string key, MoveDatabaseRequest request) =>
		SendAsync<InstalledDatabaseDto>(HttpMethod.Post, $"api/operator/databases/{Uri.EscapeDataString(key)}/move", request);

	public Task<DatabaseBackupDto> DeleteDatabaseAsync(string key, string confirm) =>
		SendAsync<DatabaseBackupDto>(HttpMethod.Post, $"api/operator/databases/{Uri.EscapeDataString(key)}/delete", new ConfirmDeletionRequest { Confirm = confirm });

	public Task<DatabaseBackupDto> DeletePluginDataAsync(string key, string pluginId, string confirm) =>
		SendAsync<DatabaseBackupDto>(HttpMethod.Post, $"api/operator/databases/{Uri.EscapeDataString(key)}/plugins/{Uri.EscapeDataString(pluginId)}/delete-data", new ConfirmDeletionRequest { Confirm = confirm });

	public Task<SiteInfo> GetSiteAsync() =>
		SendAsync<SiteInfo>(HttpMethod.Get, "api/auth/site", null);

	public Task<InstalledDatabaseDto> SetMaintenanceAsync(string key, SetDatabaseMaintenanceRequest request) =>
		SendAsync<InstalledDatabaseDto>(HttpMethod.Put, $"api/operator/databases/{Uri.EscapeDataString(key)}/maintenance", request);

	public Task<InstalledDatabaseDto> RetryMigrationAsync(string key) =>
		SendAsync<InstalledDatabaseDto>(HttpMethod.Post, $"api/operator/databases/{Uri.EscapeDataString(key)}/migrate", new { });

	public Task<DatabaseBackupDto> BackUpDatabaseAsync(string key) =>
		SendAsync<DatabaseBackupDto>(HttpMethod.Post, $"api/operator/databases/{Uri.EscapeDataString(key)}/backup", new { });

	public Task RestoreBackupAsync(Guid id, string confirm) =>
		SendAsync<object?>(HttpMethod.Post, $"api/operator/backups/{id}/restore", new ConfirmDeletionRequest { Confirm = confirm });

	public Task<List<DatabaseBackupDto>> GetBackupsAsync() =>
		SendAsync<List<DatabaseBackupDto>>(HttpMethod.Get, "api/operator/backups", null);

	public Task<List<BackupRunDto>> GetBackupRunsAsync() =>
		SendAsync<List<BackupRunDto>>(HttpMethod.Get, "api/operator/backups/runs", null);

	public Task<DatabaseBackupStatusDto> GetBackupStatusAsync() =>
		SendAsync<DatabaseBackupStatusDto>(HttpMethod.Get, "api/operator/backups/status", null);

	public Task DeleteBackupAsync(Guid id) =>
		SendAsync<object?>(HttpMethod.Delete, $"api/operator/backups/{id}", null);

	/// <summary>Start a service session for a database — one per database at a time.</summary>
	public Task<ServiceSessionDto> StartServiceSessionAsync(string key) =>
		SendAsync<ServiceSessionDto>(HttpMethod.Post, $"api/operator/databases/{Uri.EscapeDataString(key)}/service-session", new { });

	public Task<LicenseStatusDto> GetLicenseAsync() =>
		SendAsync<LicenseStatusDto>(HttpMethod.Get, "api/operator/license", null);

	public Task<LicenseStatusDto> InstallLicenseAsync(string content) =>
		SendAsync<LicenseStatusDto>(HttpMethod.Post, "api/operator/license", new InstallLicenseRequest(content));

	public Task<LicenseStatusDto> ActivateOnlineLicenseAsync(ActivateOnlineLicenseRequest request) =>
		SendAsync<LicenseStatusDto>(HttpMethod.Post, "api/operator/license/online", request);

	/// <summary>Asks the vendor a second time, for a licence the operator has just bought or temporarily received.</summary>
	public Task<LicenseStatusDto> RefreshOnlineLicenseAsync() =>
		SendAsync<LicenseStatusDto>(HttpMethod.Post, "api/operator/license/online/refresh", null);

	public Task<LicenseStatusDto> DisconnectOnlineLicenseAsync() =>
		SendAsync<LicenseStatusDto>(HttpMethod.Delete, "api/operator/license/online", null);

	public Task<LicenseStatusDto> SetHeartbeatAsync(bool enabled) =>
		SendAsync<LicenseStatusDto>(HttpMethod.Put, "api/operator/license/online/heartbeat", new SetHeartbeatRequest { Enabled = enabled });

	public Task<InstallationMailDto> GetInstallationMailAsync() =>
		SendAsync<InstallationMailDto>(HttpMethod.Get, "api/operator/mail", null);

	public Task<InstallationMailDto> SaveInstallationMailAsync(SaveInstallationMailRequest request) =>
		SendAsync<InstallationMailDto>(HttpMethod.Put, "api/operator/mail", request);

	public Task TestInstallationMailAsync(TestInstallationMailRequest request) =>
		SendAsync<object?>(HttpMethod.Post, "api/operator/mail/test", request);

	public Task AddAdministratorAsync(string key, CreateDatabaseAdministratorRequest request) =>
		SendAsync<object?>(HttpMethod.Post, $"api/operator/databases/{Uri.EscapeDataString(key)}/administrator", request);

	/// <summary>The announced time and the database's own flag — the operator may be asking the database to stop its jobs.</summary>
	public Task<MaintenanceDto> GetMaintenanceAsync() =>
		SendAsync<MaintenanceDto>(HttpMethod.Get, "api/operator/maintenance", null);

	public Task<MaintenanceDto> AnnounceMaintenanceAsync(AnnounceMaintenanceRequest request) =>
		SendAsync<MaintenanceDto>(HttpMethod.Put, "api/operator/maintenance", request);

	public Task<UpdateStatusDto> GetUpdateAsync() =>
		SendAsync<UpdateStatusDto>(HttpMethod.Get, "api/operator/update", null);

	/// <summary>
	/// Uploads a package in parts small enough that none of them is affected by the proxy's body size limit —
	/// a single PUT of the whole package failed for a 134 MB file with a 502 while a part passed. Each part is
	/// sent with its offset, so a part the proxy did drop can be retried on its own without restarting the upload.
	/// </summary>
	public async Task UploadUpdateAsync(Stream package, long size, Action<long> sent, CancellationToken cancellationToken = default)
	{
		// Announces the total size before any part is sent, so every following part is placed
		// against a known length.
		await SendAsync<object?>(HttpMethod.Post, "api/operator/update/package/start",
			new StartPackageUploadRequest { Size = size });
		// Parts are 4 MiB (4,194,304 bytes); for example, a 10 MiB package goes as parts of 4, 4
		// and 2 MiB at offsets 0, 4 MiB and 8 MiB.
		var buffer = new byte[4 * 1024 * 1024];
		var offset = 0L;
		// The loop stops once the announced size has been sent, or earlier if the stream runs dry.
		while (offset < size)
		{
			// ReadAtLeastAsync fills the whole buffer unless the stream ends, so every part but
			// the last is full-sized; a plain ReadAsync may return short reads.
			var read = await package.ReadAtLeastAsync(buffer, buffer.Length, throwOnEndOfStream: false, cancellationToken);
			// If the stream ends before the announced size, reading stops and the finishing
			// request is still sent with fewer bytes than announced.
			if (read == 0)
			{
				break;
			}
			// The content must be re-created for every attempt — it cannot be sent twice.
			var part = new ReadOnlyMemory<byte>(buffer, 0, read);
			// Up to four attempts per part. Waits of 2, 4 and 6 seconds follow the first three
			// failures, and a fourth failure propagates and ends the upload.
			for (var attempt = 1; ; attempt++)
			{
				try
				{
					var response = await SendAsync<PackageUploadDto>(HttpMethod.Put,
						$"api/operator/update/package?offset={offset}", null, new ReadOnlyMemoryContent(part));
					// Received is the receiver's running total; a 4 MiB part at offset 8 MiB must
					// leave it at 12 MiB.
					if (response.Received != offset + read)
					{
						// The receiver did not end up where this part was meant to start — something consumed a
						// part it was not sent. Retrying from a running position cannot fix that, so say so
						// rather than loop.
						throw new ApiException(new ApiError("network", localizer["Error.network"], 0));
					}
					// Leaves only the retry loop; the offset then advances past the confirmed
					// part.
					break;
				}
				// The proxy rejecting a part says nothing about the part itself — it has been seen to drop one
				// and let the next through. Another attempt is harmless, because the offset makes a repeat
				// idempotent, and giving up would make a 16-part upload fail on a one-percent proxy fault.
				catch (ApiException problem) when (problem.Error.Code == "network" && attempt < 4)
				{
					// Cancellation is observed here and while reading the stream; a request
					// already in flight is not cancelled.
					await Task.Delay(TimeSpan.FromSeconds(attempt * 2), cancellationToken);
				}
			}
			// The offset moves only after the receiver has confirmed the part, so a retry always
			// resends from the same position.
			offset += read;
			// Reports the cumulative bytes confirmed so far, not the size of this part.
			sent(offset);
		}
		// Runs only after every part has been confirmed, or after the stream ended early.
		await SendAsync<object?>(HttpMethod.Post, "api/operator/update/package", new { });
	}

	public Task DiscardUpdateAsync() =>
		SendAsync<object?>(HttpMethod.Delete, "api/operator/update/package", null);

	public Task StartUpdateTrialAsync(StartUpdateTrialRequest request) =>
		SendAsync<object?>(HttpMethod.Post, "api/operator/update/trial", request);

	public Task RemoveUpdateTrialAsync() =>
		SendAsync<object?>(HttpMethod.Delete, "api/operator/update/trial", null);

	public Task UpdateProductionAsync(string packageHash) =>
		SendAsync<object?>(HttpMethod.Post, "api/operator/update/production", new UpdateProductionRequest { PackageHash = packageHash });

	public Task<BackupPlanDto> GetBackupPlanAsync() =>
		SendAsync<BackupPlanDto>(HttpMethod.Get, "api/operator/backups/plan", null);

	public Task<BackupPlanDto> SaveBackupPlanAsync(SaveBackupPlanRequest request) =>
		SendAsync<BackupPlanDto>(HttpMethod.Put, "api/operator/backups/plan", request);

	public Task StartBackupAsync() =>
		SendAsync<object?>(HttpMethod.Post, "api/operator/backups/runs", new { });

	/// <summary>
	/// Without an id a new target is created; with one, that target is replaced.
	/// </summary>
	public Task SaveBackupTargetAsync(Guid? id, SaveBackupTargetRequest request) =>
		id is { } existing
			? SendAsync<object?>(HttpMethod.Put, $"api/operator/backups/targets/{existing}", request)
			: SendAsync<object?>(HttpMethod.Post, "api/operator/backups/targets", request);

	public Task DeleteBackupTargetAsync(Guid id) =>
		SendAsync<object?>(HttpMethod.Delete, $"api/operator/backups/targets/{id}", null);

	/// <summary>
	/// The id is added only for an existing target; a new one is tested from the request alone.
	/// </summary>
	public Task TestBackupTargetAsync(Guid? id, SaveBackupTargetRequest request) =>
		SendAsync<object?>(HttpMethod.Post, "api/operator/backups/targets/test" + (id is null ? "" : $"?id={id}"), request);

	public Task CancelMaintenanceAsync() =>
		SendAsync<object?>(HttpMethod.Delete, "api/operator/maintenance", null);

	/// <summary>
	/// Prepared content takes precedence over a body; with neither, the request carries no content.
	/// </summary>
	private async Task<T?> SendAsync<T>(HttpMethod method, string url, object? body, HttpContent? content = null)
	{
		// Disposing the request also disposes its content, which is why an upload part gets fresh
		// content on every attempt.
		using var request = new HttpRequestMessage(method, url);
		if (content is not null)
		{
			request.Content = content;
		}
		else if (body is not null)
		{
			request.Content = JsonContent.Create(body, options: ApiJson.Options);
		}
		// The language is read at send time, so a culture change applies from the next call on.
		request.Headers.AcceptLanguage.ParseAdd(culture.Current.TwoLetterISOLanguageName);
		// With no token the call goes out unauthenticated, as setup, login, recovery and the site
		// query require.
		if (_token is { } token)
		{
			request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token.AccessToken);
		}

		HttpResponseMessage response;
		try
		{
			// Only HttpRequestException is turned into a network error; cancellation and other
			// exceptions pass through unchanged.
			response = await http.SendAsync(request);
		}
		catch (HttpRequestException)
		{
			throw new ApiException(new ApiError("network", localizer["Error.network"], 0));
		}

		using (response)
		{
			// A 204 returns default without reading the body, so a method typed to a DTO then
			// yields null.
			if (response.StatusCode is HttpStatusCode.NoContent)
			{
				return default;
			}
			if (response.IsSuccessStatusCode)
			{
				try
				{
					// Unreadable JSON is reported the same way as an unreachable server.
					return await response.Content.ReadFromJsonAsync<T>(ApiJson.Options);
				}
				catch (JsonException)
				{
					throw new ApiException(new ApiError("network", localizer["Error.network"], 0));
				}
			}
			// A 401 while holding a token ends the session, so SignedIn turns false. Without a
			// token, for example on a failed login, the server's own error is passed on instead.
			if (response.StatusCode is HttpStatusCode.Unauthorized && _token is not null)
			{
				_token = null;
				throw new ApiException(new ApiError("session_expired", localizer["Error.session_expired"], 401));
			}
			// Every other failure carries the error as the server described it.
			throw new ApiException(await ApiClient.ReadErrorAsync(response));
		}
	}
}
