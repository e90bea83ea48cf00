using System.Security.Claims;
using Microsoft.Extensions.Localization;
using PrileNix.Contracts.Api;
using PrileNix.Domain;
using PrileNix.Infrastructure.Branding;
using PrileNix.Infrastructure.Installation;
using PrileNix.Infrastructure.Persistence;
using PrileNix.Infrastructure.Plugins;
using PrileNix.Infrastructure.Installation.Copies;
using PrileNix.Infrastructure.Logs;
namespace PrileNix.Api.Endpoints;

/// <summary>
/// The Operator's API — everything needed to install, maintain and operate the system, reachable by a
/// database Operator (the <c>Operator</c> authorization policy) — no authenticated user in a database needed.
/// Available before any database is installed — that is its purpose.
/// </summary>
public static class OperatorEndpoints
{
    public static void MapOperatorEndpoints(this IEndpointRouteBuilder app)
    {
        // The audit filter sits on the whole group, anonymous routes included. Login and recovery
        // also write their own audit entry, which names the attempted user and the outcome.
        var group = app.MapGroup("/api/operator").WithTags("Operator").AddEndpointFilter<AuditFilter>();

        // Whether an Operator already exists (i.e. setup already ran)
        group.MapGet("/setup", async (OperatorService operators, CancellationToken ct) =>
        {
            // Open to anonymous callers because it must be answerable before any Operator exists.
            var needs = await operators.NeedsSetupAsync(ct);
            return new OperatorSetupStatus(needs);
        }).AllowAnonymous();

        // First-run setup: creates the first Operator and returns a JWT (rejected if one exists or token is wrong)
        group.MapPost("/setup", async (OperatorSetupRequest request, OperatorService operators, CancellationToken ct) =>
        {
            // Rate-limited with the other anonymous posts, since it is reachable without
            // credentials.
            return await operators.SetUpAsync(request, ct);
        }).AllowAnonymous().RequireRateLimiting("public");

        // Operator login — for the admin Login page (Server-integrated): returns a JWT carrying the operator role
        group.MapPost("/login", async (HttpContext http, OperatorLoginRequest request, OperatorService operators, IStringLocalizer localizer, CancellationToken ct) =>
        {
            var result = await operators.SignInAsync(request, ct);
            // Failed attempts are audited too, under the user name as sent, whether or not that
            // user exists.
            Audit.Write(http, result is null ? "operator.login_failed" : "operator.login", result is not null, request.UserName, request.UserName);
            // The machine-readable "code" stays fixed while the title is localized. Clients should
            // branch on the code.
            return result is null
                ? Results.Problem(statusCode: 401, title: localizer["Error.invalid_credentials"], extensions: new Dictionary<string, object?> { ["code"] = "invalid_credentials" })
                : Results.Ok(result);
        }).AllowAnonymous().RequireRateLimiting("public");

        // Emergency-access status: whether the Operator can reset a lost password from here. The reset itself
        // is not offered by this interface — it requires running the recovery command on the server.
        group.MapGet("/recovery", (OperatorRecovery recovery) => new OperatorRecoveryStatus(recovery.Enabled)).AllowAnonymous();

        // Reset the Operator's password with the emergency-access token from the server's terminal.
        group.MapPost("/recovery", async (HttpContext http, OperatorRecoveryRequest request, OperatorService operators, IStringLocalizer localizer, CancellationToken ct) =>
        {
            var result = await operators.RecoverAsync(request, ct);
            Audit.Write(http, result is null ? "operator.recovery_failed" : "operator.recovery", result is not null, request.UserName, request.UserName);
            return result is null
                ? Results.Problem(statusCode: 401, title: localizer["Error.operator_recovery_invalid"], extensions: new Dictionary<string, object?> { ["code"] = "operator_recovery_invalid" })
                : Results.Ok(result);
        }).AllowAnonymous().RequireRateLimiting("public");

        // Everything else requires the Operator policy (a database account is rejected)
        var auth = group.MapGroup("").RequireAuthorization("Operator");

        // TRIAL MODE: the trial's container only offers its own database. The databases themselves, their
        // backups and licence are what create users and demo data — those stay closed.
        auth.AddEndpointFilter(async (context, next) =>
        {
            var http = context.HttpContext;
            // A null path becomes an empty string, which matches no rule, so the request passes
            // through.
            var path = http.Request.Path.Value ?? "";
            // Only non-GET requests are judged, and by substring rather than by route. Anything
            // under "/operator/databases" or "/operator/backups" is caught, including nested
            // routes such as move, test-copy, plans, runs and targets. Splash, pg-tools,
            // copy-tools and plugins are not listed, so writes to them stay open under trial.
            var trySensitive = !HttpMethods.IsGet(http.Request.Method)
                && (path.Contains("/operator/databases", StringComparison.OrdinalIgnoreCase)
                    || path.Contains("/operator/backups", StringComparison.OrdinalIgnoreCase)
                    || path.Contains("/operator/license", StringComparison.OrdinalIgnoreCase)
                    || path.Contains("/operator/update", StringComparison.OrdinalIgnoreCase));
            // Exempts user work even inside a sensitive path: any path containing "/users/" or
            // ending in "/administrator" passes, so the trial can still set a database user's
            // password and add an administrator. Renaming either route to break this match would
            // close them under trial.
            var userWork = path.Contains("/users/", StringComparison.OrdinalIgnoreCase) || path.EndsWith("/administrator", StringComparison.OrdinalIgnoreCase);
            // Trial mode is read from configuration on every request, so a configuration change
            // applies without remapping.
            if (trySensitive && !userWork && TrialMode.IsOn(http.RequestServices.GetRequiredService<IConfiguration>()))
                throw new DomainException("trial_not_available");
            return await next(context);
        });

        // ----- Operator user management (the SysAdmin Operator member) -----

        auth.MapGet("/databases/{key}/users", (string key, DatabaseProvisioner provisioner, CancellationToken ct) => provisioner.ListUsersAsync(key, ct));

        // The id must be a Guid, or the route does not match at all.
        auth.MapPost("/databases/{key}/users/{id:guid}/password", async (string key, Guid id, SetDatabaseUserPasswordRequest request, DatabaseProvisioner provisioner, ClaimsPrincipal principal, CancellationToken ct) =>
        {
            // When the principal carries no name, "operator" is recorded as the actor. The same
            // fallback is used by every write below.
            await provisioner.SetUserPasswordAsync(key, id, request, principal.Identity?.Name ?? "operator", ct);
            return Results.NoContent();
        });

        // ----- Databases -----

        // Installed databases are the single source of truth — built-in and empty included.
        auth.MapGet("/databases", async (InstalledDatabaseService databases, DatabaseProvisioner provisioner, CancellationToken ct) =>
        {
            var installed = await databases.ListAsync(ct);
            // Capacity is preset to the installed count, since every database yields exactly one
            // entry.
            var list = new List<InstalledDatabaseDto>(installed.Count);
            foreach (var d in installed)
            {
                // "Whether it has users" is the real question for delete/archive. When the database
                // cannot be reached (a REMOTE database that is down, or one being recreated) the honest
                // answer is "unknown" — NEVER a false premise that can be acted on: the likeliest cause
                // of an unreachable database is that it is still being built, and presenting that as
                // "has no users" is exactly what invited deleting a database that was mid-creation.
                list.Add(d with { HasUsers = await provisioner.HasUsersAsync(d.Key, ct) });
            }
            return list;
        });

        auth.MapPost("/databases/{key}/administrator", async (string key, CreateDatabaseAdministratorRequest request, DatabaseProvisioner provisioner, CancellationToken ct) =>
        {
            await provisioner.AddAdministratorAsync(key, request, ct);
            return Results.NoContent();
        });

        // Mapped on the authorized group, so license and update routes inherit the Operator
        // policy, the audit filter and the trial filter. The "/operator/license" and
        // "/operator/update" checks above depend on that.
        LicenseEndpoints.MapOperatorLicenseEndpoints(auth);
        OperatorUpdateEndpoints.MapOperatorUpdateEndpoints(auth);

        // The Plugin manager needs the same loaded DLLs the Server sees, stated in the Operator's own terms:
        // who provides each, what it offers, and whether any database activates it. Built-in ones are shown
        // too — a DLL is a DLL, and leaving them out would mean the list does not match `/Plugins`.
        auth.MapGet("/plugins", (DatabaseProvisioner provisioner) => provisioner.Plugins());

        // The Plugins that ONE database has ENABLED — so the Operator (deleting data) sees what is active there.
        auth.MapGet("/databases/{key}/plugins", (string key, DatabaseCatalog catalog, PluginStates states) =>
            catalog.Find(key) is null
                ? Results.NotFound()
                : Results.Ok(states.EnabledIn(key).Order().ToList()));

        // Installs a database and its administrator and saves its connection string. Managed by Operation:
        // the database name encodes a Site (a database's name only exists to record the Site it belongs
        // to), so the installation cannot simply be asked to image the system — that would install the
        // Server's own Site instead of this one. It must run on the master and block it, exactly like the
        // Operator's interface does.
        auth.MapPost("/databases", async (CreateDatabaseRequest request, DatabaseProvisioner provisioner, InstalledDatabaseService databases, ClaimsPrincipal principal, CancellationToken ct) =>
        {
            // The created database's key, not the request, identifies which entry to return.
            var created = await provisioner.CreateAsync(request, principal.Identity?.Name ?? "operator", ct);
            var dtos = await databases.ListAsync(ct);
            // The database is reread from the installed list so the response has the same shape as
            // GET /databases. HasUsers is not filled in here, unlike the listing route. Single
            // throws if the new key is missing from the list or appears twice.
            return dtos.Single(d => d.Key == created.Key);
        });

        auth.MapPut("/databases/{key}", (string key, UpdateInstalledDatabaseRequest request, InstalledDatabaseService databases, CancellationToken ct) =>
            databases.UpdateAsync(key, request, ct));

        // Archives an empty database (refuses if it still has users / roles / jobs — verified live).
        // The archived database stays on the server (recoverable); its connection string is kept.
        // Managed by "Operation", for the same reason as `/databases`: the purge drops the database and its
        // owners, which a remote Supervisor cannot do — and it guards the BUILT-IN database behind its own
        // production confirmation, which has to block the real Server's own console.
        auth.MapPost("/databases/{key}/archive", async (string key, DatabaseProvisioner provisioner, InstalledDatabaseService databases, ClaimsPrincipal principal, CancellationToken ct) =>
        {
            await provisioner.ArchiveAsync(key, principal.Identity?.Name ?? "operator", ct);
            var dtos = await databases.ListAsync(ct);
            // An archived database stays in the installed list, so Single still finds it after
            // archiving.
            return dtos.Single(d => d.Key == key);
        });

        // Brings an ARCHIVED database back into service — the only way back, so archiving is reversible.
        auth.MapPost("/databases/{key}/restore", async (string key, DatabaseProvisioner provisioner, InstalledDatabaseService databases, ClaimsPrincipal principal, CancellationToken ct) =>
        {
            await provisioner.RestoreArchivedAsync(key, principal.Identity?.Name ?? "operator", ct);
            var dtos = await databases.ListAsync(ct);
            // The restored database is returned from the same listing, so the client can replace
            // its row directly.
            return dtos.Single(d => d.Key == key);
        });

        // Deletes an ARCHIVED database after confirming its whole name. An active database cannot be
        // deleted at all: it must be archived first.
        auth.MapPost("/databases/{key}/delete", (string key, ConfirmDeletionRequest request, DatabaseProvisioner provisioner, ClaimsPrincipal principal, CancellationToken ct) =>
            provisioner.DeleteAsync(key, request, principal.Identity?.Name ?? "operator", ct));

        // Deletes ONE plugin's data in a database, keeping the database and the plugins themselves — the way to
        // uninstall a plugin cleanly. Confirmed again with the plugin's own name, so nothing is removed by a slip.
        auth.MapPost("/databases/{key}/plugins/{pluginId}/delete-data", (string key, string pluginId, ConfirmDeletionRequest request, DatabaseProvisioner provisioner, ClaimsPrincipal principal, CancellationToken ct) =>
            provisioner.DeletePluginDataAsync(key, pluginId, request, principal.Identity?.Name ?? "operator", ct));

        // Puts a database under MAINTENANCE (or takes it out): the Operator, the system checks and the licence keep
        // working, and the status is PINNED through migrations. Informational — it blocks no queries.
        auth.MapPut("/databases/{key}/maintenance", (string key, SetDatabaseMaintenanceRequest request, InstalledDatabaseService databases, ClaimsPrincipal principal, CancellationToken ct) =>
            databases.SetMaintenanceAsync(key, request, principal.Identity?.Name ?? "operator", ct));

        // Tries again a database whose migrations failed, after the cause was fixed.
        auth.MapPost("/databases/{key}/migrate", async (string key, BackgroundMigrations migrations, InstalledDatabaseService databases, CancellationToken ct) =>
        {
            // Retry is not awaited. The DTO returned reports the database's state right after the
            // call, not the outcome of the migrations.
            migrations.Retry(key);
            var dtos = await databases.ListAsync(ct);
            return dtos.Single(d => d.Key == key);
        });

        // Backs a database up right now — managed by this process, which holds the tools and the drive.
        auth.MapPost("/databases/{key}/backup", (string key, DatabaseProvisioner provisioner, ClaimsPrincipal principal, CancellationToken ct) =>
            provisioner.BackUpNowAsync(key, principal.Identity?.Name ?? "operator", ct));

        // Brings a database back to a backup — managed by this process, same reason. Confirmed again with
        // its own name, so nothing is overwritten by a slip of the hand.
        auth.MapPost("/backups/{id:guid}/restore", async (Guid id, ConfirmDeletionRequest request, DatabaseProvisioner provisioner, ClaimsPrincipal principal, CancellationToken ct) =>
        {
            // The whole restore completes before the 204 is sent.
            await provisioner.RestoreBackupAsync(id, request, principal.Identity?.Name ?? "operator", ct);
            return Results.NoContent();
        });

        // The database servers, for the one being created.
        auth.MapGet("/servers", (DatabaseProvisioner provisioner, CancellationToken ct) => provisioner.ServersAsync(ct));

        // Moves a database to another server — managed by Operation, for the same reason as `create` and
        // `/plugins`: it runs where all the tools are, under the account that can do it. The data itself is
        // carried by the backup and the restore, exactly as when restoring from nothing — so there is nothing
        // to diverge, and a database can always be put back from a backup taken with the tools it has here.
        auth.MapPost("/databases/{key}/move", async (string key, MoveDatabaseRequest request, DatabaseProvisioner provisioner, InstalledDatabaseService databases, ClaimsPrincipal principal, CancellationToken ct) =>
        {
            // NEVER interruptible once started: the data is carried by a backup and a restore into a NEW
            // database, and the old one is removed only after the new one is verified. Refreshing this page —
            // a non-technical operator's instinct with a request that "hangs" — must NOT undo that. A move
            // abandoned halfway would leave a database the running Server may already be talking to.
            await provisioner.MoveAsync(key, request, principal.Identity?.Name ?? "operator", CancellationToken.None);
            // The move itself ignores the request's token, but this listing does not. A client
            // that disconnects after the move can cancel here, with the move already done.
            var dtos = await databases.ListAsync(ct);
            return dtos.Single(d => d.Key == key);
        });

        // Asks to enter one database's own interface — the Server validates the request and tells THIS site
        // to reserve its OWN loopback port for a bounded session. Refused for another database's key (the
        // URL comes from the Server, not the reserved host-service port).
        auth.MapPost("/databases/{key}/service-session", (string key, HttpContext http, ServiceSessions sessions, ClaimsPrincipal principal) =>
            sessions.Start(key, principal.Identity?.Name ?? "operator", http.Request));

        // Every backup still present. The drive is probed first (SERVER_BACKUPS_DIR): a dead drive is an
        // error naming the folder, never a misleading "no backups".
        auth.MapGet("/backups", async (DatabaseProvisioner provisioner, CancellationToken ct) =>
            await provisioner.BackupsAsync(ct));

        // The trial-backup counters of EVERY database, for its list row — one file read, not one per database.
        auth.MapGet("/backups/status", (DatabaseProvisioner provisioner, CancellationToken ct) =>
            provisioner.BackupStatusAsync(ct));

        // Removes one backup the operator has decided to discard — never the last of a database (each database
        // keeps, at least, its most recent one). Its own route parameter, like the restore above.
        auth.MapDelete("/backups/{id:guid}", async (Guid id, DatabaseProvisioner provisioner, ClaimsPrincipal principal, CancellationToken ct) =>
        {
            // The 204 is sent only after the deletion has finished.
            await provisioner.DeleteBackupAsync(id, principal.Identity?.Name ?? "operator", ct);
            return Results.NoContent();
        });

        // ----- Copies: where backups are taken to, when, and that the server running its own chosen pg_dump -----

        // The plan and a preview of what it would store — WITHOUT storing anything.
        auth.MapGet("/backups/plan", (BackupService backups, CancellationToken ct) => backups.GetAsync(ct));
        auth.MapPut("/backups/plan", (SaveBackupPlanRequest request, BackupService backups, ClaimsPrincipal principal, CancellationToken ct) =>
            backups.SaveAsync(request, principal.Identity?.Name ?? "operator", ct));

        auth.MapGet("/backups/runs", (BackupService backups, CancellationToken ct) => backups.RunsAsync(ct));

        // Starts one copy run NOW.
        auth.MapPost("/backups/runs", async (BackupService backups, ClaimsPrincipal principal, CancellationToken ct) =>
            new CreatedResponse(await backups.StartAsync(principal.Identity?.Name ?? "operator", ct)));

        // A null id makes SaveTargetAsync create a target. The PUT route below passes an id to
        // update an existing one.
        auth.MapPost("/backups/targets", async (SaveBackupTargetRequest request, BackupService backups, ClaimsPrincipal principal, CancellationToken ct) =>
            new CreatedResponse(await backups.SaveTargetAsync(null, request, principal.Identity?.Name ?? "operator", ct)));

        auth.MapPut("/backups/targets/{id:guid}", async (Guid id, SaveBackupTargetRequest request, BackupService backups, ClaimsPrincipal principal, CancellationToken ct) =>
        {
            // The target is updated in place, and no body is returned.
            await backups.SaveTargetAsync(id, request, principal.Identity?.Name ?? "operator", ct);
            return Results.NoContent();
        });

        auth.MapDelete("/backups/targets/{id:guid}", async (Guid id, BackupService backups, ClaimsPrincipal principal, CancellationToken ct) =>
        {
            await backups.DeleteTargetAsync(id, principal.Identity?.Name ?? "operator", ct);
            return Results.NoContent();
        });

        // Connection + authentication, and writes and reads a test file — an empty one would prove the
        // Operator's intention, not that the target works; a real directory may also reveal that it is full.
        // Fed the form's own values: the button must test what was typed, saved or not.
        auth.MapPost("/backups/targets/test", async (Guid? id, SaveBackupTargetRequest request, BackupService backups, CancellationToken ct) =>
        {
            // The id is not part of the route, so it binds from the query string. It is absent for
            // a target that was never saved.
            await backups.TestTargetAsync(id, request, ct);
            return Results.NoContent();
        });

        // The Splash — what every person of the whole site waits for. Operator-only, like the rest of this API:
        // the splash belongs to the site, so only its Operator (Operation, once managed) decides it.
        auth.MapGet("/splash", async (SplashService splash, CancellationToken ct) =>
        {
            var animation = await splash.GetAsync(ct);
            // The available animation ids are returned alongside the chosen one, so the client can
            // offer the choice without another request.
            return new SplashSettingsDto(animation, SplashAnimations.Ids);
        });

        auth.MapPut("/splash", async (SetSplashRequest request, SplashService splash, CancellationToken ct) =>
        {
            // A missing Animation is passed on as an empty string. The response echoes what
            // SetAsync returned, which may differ from what was sent.
            var saved = await splash.SetAsync(request.Animation ?? "", ct);
            return new SplashSettingsDto(saved, SplashAnimations.Ids);
        });

        // ----- pg_dump/psql tools: the server test-runs every candidate and keeps the newest working one -----

        // What the runner offers, compared against the database this startup restored from — the difference
        // is why its own newer binaries (which CAN connect: plain TCP) fail with "Access is denied.".
        auth.MapGet("/copy-tools", (DatabaseProvisioner provisioner, CancellationToken ct) => provisioner.CopyToolsAsync(ct));

        // Where the tools come from, what that folder is made of, and when the server last SAW that it changed.
        auth.MapGet("/pg-tools", (PostgresTools tools, SystemDatabase system, CancellationToken ct) =>
            tools.StatusAsync(system.ConnectionString, ct));

        // A folder validates BY CONNECTING — a path alone proves nothing (0.3.38) — so this is the ONLY way to
        // save one. Returns the same flow, so the new folder's version appears with no further request.
        auth.MapPut("/pg-tools", async (SetPgToolsRequest request, PostgresTools tools, SystemDatabase system, CancellationToken ct) =>
        {
            // A blank or whitespace folder is passed on as null rather than as a path.
            await tools.SetChoiceAsync(string.IsNullOrWhiteSpace(request.Folder) ? null : request.Folder, ct);
            // The status is reread after saving, so the new folder's version shows in the same
            // response.
            return await tools.StatusAsync(system.ConnectionString, ct);
        });

        // ----- Test copies (explicit exception: version 4, test environment only; dev/prod refused) -----

        auth.MapPost("/databases/{key}/test-copy", async (string key, CreateTestCopyRequest request, DatabaseProvisioner provisioner, InstalledDatabaseService databases, ClaimsPrincipal principal, CancellationToken ct) =>
        {
            var copy = await provisioner.CopyAsTestAsync(key, request, principal.Identity?.Name ?? "operator", ct);
            var dtos = await databases.ListAsync(ct);
            // The response describes the new copy, found by its own key, not the source database.
            return dtos.Single(d => d.Key == copy.Key);
        });
    }
}
