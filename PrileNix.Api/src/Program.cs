using System.Globalization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Diagnostics.HealthChecks;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.AspNetCore.Localization;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Hosting;
using Serilog;
using Serilog.Extensions.Logging;
using Scalar.AspNetCore;
using PrileNix.Api.Endpoints;
using PrileNix.Api.Infrastructure;
using PrileNix.Contracts.Api;
using PrileNix.Contracts.Branding;
using PrileNix.Contracts.Logs;
using PrileNix.Contracts.Server;
using PrileNix.Contracts.Localization;
using PrileNix.Contracts.Plugins;
using PrileNix.Infrastructure;
using PrileNix.Infrastructure.Branding;
using PrileNix.Infrastructure.Installation;
using PrileNix.Infrastructure.Logs;
using PrileNix.Infrastructure.Licensing;
using PrileNix.Infrastructure.Security;
using PrileNix.Infrastructure.Jobs;
using PrileNix.Infrastructure.Notifications;
using PrileNix.Infrastructure.Plugins;
using PrileNix.Infrastructure.Persistence;

Log.Logger = new LoggerConfiguration()
    .WriteTo.Console(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}")
    .CreateBootstrapLogger();

try
{
    var migrateOnly = args.Contains("--migrate", StringComparer.OrdinalIgnoreCase);
    var migrationCheck = args.Contains("--check", StringComparer.OrdinalIgnoreCase);
    var cleanCopies = args.Contains("--clean-copies", StringComparer.OrdinalIgnoreCase);
    var setupCompany = SetupCompanyCommand.FileOf(args);

    // Restore runs before any host is built and leaves with its own exit code.
    if (args.Contains("--restore", StringComparer.OrdinalIgnoreCase))
    {
        Environment.ExitCode = await RestoreCommand.RunAsync(args);
        return;
    }

    // The command flags and the --setup-company file argument are removed, so the host's
    // command-line configuration never reads them as keys or values.
    var builder = WebApplication.CreateBuilder(args.Where(a =>
        !string.Equals(a, "--migrate", StringComparison.OrdinalIgnoreCase)
        && !string.Equals(a, "--check", StringComparison.OrdinalIgnoreCase)
        && !string.Equals(a, "--clean-copies", StringComparison.OrdinalIgnoreCase)
        && !string.Equals(a, "--setup-company", StringComparison.OrdinalIgnoreCase)
        && a != setupCompany).ToArray());

    if (setupCompany != null && !migrateOnly) throw new InvalidOperationException("--setup-company goes with --migrate.");

    // --clean-copies is accepted only together with --migrate and with trial mode on in
    // configuration.
    if (cleanCopies && !(migrateOnly && TrialMode.IsOn(builder.Configuration)))
        throw new InvalidOperationException("--clean-copies goes with --migrate of a trial (Trial:Version) only.");

    // The check leaves before any service is built, with exit code 0 on success and 1 otherwise.
    if (migrationCheck)
    {
        var check = await InstallationCheck.RunAsync(builder.Configuration);
        foreach (var line in check.Lines) Console.WriteLine(line);
        Environment.ExitCode = check.Ok ? 0 : 1;
        return;
    }

    builder.Host.UseWindowsService(options => { options.ServiceName = "PrileNix"; });

    // a running copy can be heard a notch finer by operator request; config still
    // decides what is written at all
    var levelSwitch = new Serilog.Core.LoggingLevelSwitch(Serilog.Events.LogEventLevel.Information);

    // The switch caps the minimum level for all sinks; the configuration still filters each sink
    // on its own.
    builder.Services.AddSerilog((services, configuration) => configuration
        .ReadFrom.Configuration(builder.Configuration)
        .MinimumLevel.ControlledBy(levelSwitch)
        .ReadFrom.Services(services)
        .Enrich.FromLogContext()
        // the same entries, selected and stored by the database – in the console only what the config says
        .WriteTo.Sink(new SystemLogSink(services.GetRequiredService<SystemLogStore>())));

    // plugin directories are read before any company database is opened;
    // Development takes the files as they are, otherwise the signature
    // against the publisher key decides
    using var bootstrapLoggers = new SerilogLoggerFactory(Log.Logger);
    // Host logging is not built yet, so catalog loading and plugin loading log through the
    // bootstrap logger.
    var system = SystemDatabase.FromConfiguration(builder.Configuration);
    var databases = await system
        .LoadCatalogAsync(bootstrapLoggers.CreateLogger("Databases"), TimeProvider.System);
    // A relative plugin path is resolved against the content root, not the working directory.
    var pluginsPath = Path.GetFullPath(builder.Configuration["Plugins:Path"] ?? "plugins", builder.Environment.ContentRootPath);

    // on request the host creates the databases that are still missing
    if (builder.Configuration.GetValue("Database:CreateMissing", false))
        await databases.CreateMissingAsync(bootstrapLoggers.CreateLogger("Databases"));
    // A null check means that in Development plugin files load without any signature check.
    var checkSignatures = builder.Environment.IsDevelopment()
        ? null
        : new Func<string, PluginManifest, string?>((directory, manifest) => PrileNix.Licensing.PluginSignature.Verify(directory, manifest.Id, PrileNix.Licensing.PublisherKey.Bytes));
    var plugins = new PluginLoader(bootstrapLoggers.CreateLogger<PluginLoader>()).Load(pluginsPath, verify: checkSignatures);
    builder.Services.AddSingleton(plugins);

    // a plugin may be turned off in the catalog (PUT /api/plugins/{id}/enabled) –
    // its own endpoints then stop answering, whether the host was built with
    // it or a customer brought it in himself
    var ownership = new PluginOwnership();
    builder.Services.AddSingleton(ownership);

    var tenancy = Tenancy.FromConfiguration(builder.Configuration);
    builder.Services.AddSingleton(tenancy);

    builder.Services.AddCorePersistence(databases);
    builder.Services.AddInstallation(system);
    // the brand decides the name, colours and splash the host hands out
    var brand = BrandInfo.Find(builder.Configuration["Branding:Brand"]);
    builder.Services.AddSingleton(brand);
    builder.Services.AddSingleton<SplashService>();

    builder.Services.AddCoreSecurity(builder.Configuration);
    builder.Services.AddPublicAccess(builder.Configuration);
    builder.Services.AddCoreFiles(builder.Configuration, builder.Environment.ContentRootPath);
    builder.Services.AddCatalogLocalization();
    builder.Services.AddSignalR();
    builder.Services.AddMcpEndpoint();
    builder.Services.AddSingleton<PrileNix.Infrastructure.Operations.IOperationBroadcaster, HubOperationBroadcaster>();
    builder.Services.AddScoped<IUserNotices, HubUserNotices>();

    var protection = builder.Services.AddDataProtection();
    // The application name is set only when a keys path is configured.
    if (!string.IsNullOrEmpty(builder.Configuration["DataProtection:KeysPath"]))
        protection.SetApplicationName("PrileNix");

    // keys live in the system database, not in a file – the application tier is
    // stateless and every service copy reads the same signing key (the session and
    // captcha tickets). The folder still names where a legacy key is looked for.
    var keyRepository = new SystemKeyRepository(
        system,
        SystemKeyRepository.FolderOf(builder.Configuration["DataProtection:KeysPath"]),
        bootstrapLoggers.CreateLogger("DataProtection"));
    builder.Services.Configure<Microsoft.AspNetCore.DataProtection.KeyManagement.KeyManagementOptions>(o => o.XmlRepository = keyRepository);

    if (builder.Configuration.GetValue("Notifications:LogChannel", false))
        builder.Services.AddNotificationChannel<LogNotificationChannel>();

    builder.Services.AddLocalizationResources(typeof(PluginManifest).Assembly);
    builder.Services.AddExceptionHandler<ApiExceptionHandler>();
    builder.Services.AddProblemDetails();
    builder.Services.AddHealthChecks();
    builder.Services.AddOpenApi();

    builder.Services.ConfigureHttpJsonOptions(options => ApiJson.Configure(options.SerializerOptions));

    builder.Services.Configure<RequestLocalizationOptions>(options =>
    {
        var supported = SupportedCultures.All.Select(c => new CultureInfo(c)).ToList();
        options.DefaultRequestCulture = new RequestCulture("pl");
        options.SupportedCultures = supported;
        options.SupportedUICultures = supported;
        // Only Accept-Language picks the culture; anything outside SupportedCultures falls back to
        // "pl".
        options.RequestCultureProviders = [new AcceptLanguageHeaderRequestCultureProvider()];
    });

    builder.Services.AddHostedService<JobSchedulerService>();
    builder.Services.AddHostedService<SystemLogWriterService>();
    builder.Services.AddHostedService<OnlineLicenseRefresher>();
    builder.Services.AddHostedService<PrileNix.Infrastructure.Installation.Copies.BackupScheduler>();

    // only plugins whose code could be loaded register their services
    foreach (var plugin in plugins.Loaded.Where(p => p.Instance != null))
    {
        var before = builder.Services.Count;
        plugin.Instance!.ConfigureServices(new PluginServiceContext(builder.Services, builder.Configuration, plugin.Manifest)
        {
            ServerDirectory = Path.Combine(plugin.Directory, "server"),
        });
        // Only descriptors appended after the count taken before ConfigureServices are recorded.
        // With 120 registrations before and 125 after, the five new ones become the plugin's. A
        // plugin that replaces or removes earlier entries is not reflected here.
        ownership.Record(plugin.Manifest.Id, builder.Services.Skip(before).ToList());
        // its assembly is recorded too, so its types are known as the plugin's
        ownership.RecordAssembly(plugin.Manifest.Id, plugin.Instance.GetType().Assembly);
    }

    // Every plugin registration has to happen before Build; the service collection is read-only
    // afterwards.
    var app = builder.Build();

    // The licences and the signing key are loaded before any database is prepared or any request
    // is served.
    await app.Services.GetRequiredService<LicenseService>().LoadAsync();
    await app.Services.GetRequiredService<OnlineLicense>().LoadAsync();
    await app.Services.GetRequiredService<TokenSigningKey>().LoadAsync();

    var logStore = app.Services.GetRequiredService<SystemLogStore>();
    foreach (var plugin in plugins.Loaded.Where(p => p.Instance != null))
        logStore.RegisterPlugin(plugin.Manifest.Id, plugin.Instance!.GetType().Assembly);
    // The handler is attached before the settings are loaded, so a floor raised while loading also
    // reaches the switch. Debug lowers the switch; every other floor sets it to Information.
    logStore.FloorChanged += floor => levelSwitch.MinimumLevel = floor == SystemLogLevel.Debug ? Serilog.Events.LogEventLevel.Debug : Serilog.Events.LogEventLevel.Information;

    await logStore.LoadSettingsAsync(force: true, CancellationToken.None);

    // migrations run by themselves only with --migrate or when the configuration asks for it
    var autoMigrate = migrateOnly || app.Configuration.GetValue("Database:AutoMigrate", false);

    // cloud servers run a pending migration in the background instead of
    // holding up the startup
    var inBackground = !migrateOnly && app.Configuration.GetValue("Database:BackgroundMigrations", tenancy.IsCloud);

    // every company's database is checked and prepared on its own
    var startup = app.Services.GetRequiredService<DatabaseStartup>();
    foreach (var database in databases.All)
    {
        // Services resolved inside this block work against this company's database; the scope ends
        // with each iteration.
        using var company = DatabaseScope.Enter(database.Key);

        // a database migrated by a newer version is not served by this one
        var unknown = await app.Services.GetRequiredService<DatabaseMigrator>().UnknownMigrationsAsync();
        // A database with unknown migrations is blocked, listing at most five migration names, and
        // is never prepared. Under --migrate it sets exit code 3.
        if (unknown is { Count: > 0 })
        {
            Log.Error("Database {Database} has migrations this version {Version} does not know – not served until the application is updated: {Migrations}",
                database.Key, HostVersion.Current, unknown);
            databases.Block(database.Key, string.Join(", ", unknown.Take(5)));
            if (migrateOnly) Environment.ExitCode = 3;
            continue;
        }
        try
        {
            // A queued database skips PrepareAsync here; the background migrations take it over.
            if (autoMigrate && inBackground && await app.Services.GetRequiredService<DatabaseMigrator>().HasPendingAsync())
            {
                app.Services.GetRequiredService<BackgroundMigrations>().Enqueue(database.Key);
                continue;
            }
            await startup.PrepareAsync(database.Key, migrate: autoMigrate, CancellationToken.None);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Database {Database} could not be prepared (migrations) – it is not served until the operator repeats it", database.Key);
            // The stored reason is capped at 500 characters.
            databases.SetUnavailable(database.Key, DatabaseUnavailability.Migrating, ex.Message.Length > 500 ? ex.Message.Substring(0, 500) : ex.Message);
            // A later failing database overwrites an earlier exit code, so the code reports the
            // kind of the last failure.
            if (migrateOnly) Environment.ExitCode = 4;
        }
    }

    if (cleanCopies)
        foreach (var db in databases.All)
            using (WriteGuard.Allow())
            {
                await using var scope = app.Services.CreateAsyncScope();
                await scope.ServiceProvider.GetRequiredService<DatabaseProvisioner>().CleanCopyAsync(db.Key, CancellationToken.None);
            }

    // Setup runs only if no database failed or was blocked above, that is, while the exit code is
    // still 0.
    if (setupCompany != null && Environment.ExitCode == 0)
        Environment.ExitCode = await SetupCompanyCommand.RunAsync(app.Services, SetupCompanyCommand.Read(setupCompany), CancellationToken.None);

    // With --migrate the process ends here without serving; the exit code set above stays as it
    // is.
    if (migrateOnly)
    {
        Log.Information("Migrations of {Count} database(s) done (version {Version})", databases.All.Count, HostVersion.Current);
        return;
    }

    await app.Services.GetRequiredService<OperatorService>().AnnounceSetupAsync(CancellationToken.None);

    app.Services.GetRequiredService<OperatorService>().AnnounceRecovery();

    // behind a reverse proxy, once the operator turns it on – the forwarded
    // headers of any proxy are accepted then
    if (app.Configuration.GetValue("ForwardedHeaders:Enabled", false))
    {
        // Only the client address and scheme are taken from the proxy. The Host header is left as
        // it came in, and tenancy resolves the company from it.
        var forwarded = new ForwardedHeadersOptions { ForwardedHeaders = ForwardedHeaders.XForwardedFor | ForwardedHeaders.XForwardedProto };
        forwarded.KnownIPNetworks.Clear();
        forwarded.KnownProxies.Clear();
        app.UseForwardedHeaders(forwarded);
    }
    app.UseRequestLocalization();
    app.UseSerilogRequestLogging();
    app.UseExceptionHandler();

    // the portal apps the plugins declare share the portal's build under their own path
    var portalApps = app.Services.GetRequiredService<PluginCatalog>().Loaded
        .SelectMany(p => p.Manifest.Portal?.Apps ?? Array.Empty<string>())
        .Where(a => a != "portal" && PortalApps.IsValidId(a))
        .Distinct(StringComparer.Ordinal)
        .ToList();

    // a new index has to reach every browser – one not yet loaded carries on with
    // the bundle it started on (a fragmented tab otherwise holds its page hours later)
    app.Use(async (context, next) =>
    {
        // The content type is known only once the response starts, so the header is set in
        // OnStarting. Only HTML and CSS are revalidated; other files keep their normal caching.
        context.Response.OnStarting(() =>
        {
            var contentType = context.Response.ContentType;
            if (contentType != null && (contentType.StartsWith("text/html", StringComparison.OrdinalIgnoreCase) || contentType.StartsWith("text/css", StringComparison.OrdinalIgnoreCase)))
                context.Response.Headers.CacheControl = "no-cache";
            return Task.CompletedTask;
        });

        // The trailing slash is needed so that relative addresses resolve against the "/portal/"
        // base.
        if (context.Request.Path.Value == "/portal")
        {
            context.Response.Redirect("/portal/");
            return;
        }

        // StartsWithSegments matches "/shop" and "/shop/x" but not "/shopping".
        var otherApp = portalApps.FirstOrDefault(a => context.Request.Path.StartsWithSegments("/" + a));
        if (otherApp != null)
        {
            if (context.Request.Path.Value == "/" + otherApp)
            {
                context.Response.Redirect("/" + otherApp + "/");
                return;
            }
            context.Request.Path.StartsWithSegments("/" + otherApp, out var remaining);
            // A path without an extension is a client route and gets the portal page. A file path
            // is rewritten onto the portal build: "/shop/orders" returns the index with base
            // "/shop/", while "/shop/_framework/a.js" is served as "/portal/_framework/a.js".
            if (!Path.HasExtension(remaining.Value))
            {
                // the portal's page with its base address moved to the app's path
                var index = app.Environment.WebRootFileProvider.GetFileInfo("portal/index.html");
                // Without a portal build, a portal app's page answers 404.
                if (!index.Exists)
                {
                    context.Response.StatusCode = 404;
                    return;
                }
                ApplySecurityHeaders(context);
                using var reader = new StreamReader(index.CreateReadStream());
                var html = (await reader.ReadToEndAsync(context.RequestAborted))
                    .Replace("<base href=\"/portal/\" />", "<base href=\"/" + otherApp + "/\" />", StringComparison.Ordinal);
                context.Response.ContentType = "text/html; charset=utf-8";
                await context.Response.WriteAsync(html, context.RequestAborted);
                return;
            }
            // This rewrite has to happen before UseBlazorFrameworkFiles and UseStaticFiles below,
            // which only see the rewritten path.
            context.Request.Path = "/portal" + remaining;
        }

        if (context.Request.Path.StartsWithSegments("/portal"))
            ApplySecurityHeaders(context);

        await next();
    });
    // the portal client under /portal, the main client at the root
    app.UseBlazorFrameworkFiles("/portal");
    app.UseBlazorFrameworkFiles();
    app.UseStaticFiles();
    // Authentication must run before the company check so context.User carries the "db" claim that
    // is read below.
    app.UseAuthentication();

    // the company stamped in the ticket must match the company the request is for
    app.Use(async (context, next) =>
    {
        var databases = context.RequestServices.GetRequiredService<DatabaseCatalog>();
        var localizer = context.RequestServices.GetRequiredService<Microsoft.Extensions.Localization.IStringLocalizer>();
        var path = context.Request.Path;
        // The company claim counts only for an authenticated user; an anonymous request has no
        // company from a ticket.
        var tokenDb = context.User.Identity?.IsAuthenticated == true ? context.User.FindFirst("db")?.Value : null;

        string database;
        if (tenancy.IsCloud)
        {
            // the company is in the address the browser came in on, not in the login –
            // an address of no company still routes to the default database
            var site = tenancy.Resolve(context.Request.Host);
            var company = databases.FindByAddress(site.Address);
            if (company == null)
            {
                // On an address that belongs to no company, unscoped paths and non-API pages fall
                // through to the default database. /api, /public and the hub get a 404 whose code
                // says whether the host carried an address at all.
                if (!IsUnscopedPath(path))
                {
                    if (path.StartsWithSegments("/api") || path.StartsWithSegments("/public")
                        || path.StartsWithSegments("/api/operations/hub"))
                    {
                        var code = site.Address == null ? "company_address_required" : "company_address_unknown";
                        await Results.Problem(statusCode: 404, detail: localizer["Error." + code],
                            extensions: new Dictionary<string, object?> { ["code"] = code })
                            .ExecuteAsync(context);
                        return;
                    }
                }
                database = databases.Default.Key;
            }
            else
            {
                database = company.Key;
                // the operator panel is reached on the main domain only
                if (path.StartsWithSegments("/api/operator"))
                {
                    await Results.Problem(statusCode: 404, detail: localizer["Error.operator_main_domain", tenancy.Domain],
                        extensions: new Dictionary<string, object?> { ["code"] = "operator_main_domain" })
                        .ExecuteAsync(context);
                    return;
                }

                // a ticket issued for another company is not accepted here
                if (tokenDb != null && tokenDb != database)
                {
                    await Results.Problem(statusCode: 401, detail: localizer["Error.database_mismatch"],
                        extensions: new Dictionary<string, object?> { ["code"] = "database_mismatch" })
                        .ExecuteAsync(context);
                    return;
                }
            }
        }
        else
        {
            // the default company signs in as before and is stamped with its own key –
            // only another company asks for one by name
            database = tokenDb ?? (path.StartsWithSegments("/api")
                && context.Request.Headers.TryGetValue("X-PrileNix-Database", out var asked) && asked.ToString() is { Length: > 0 } name
                ? name
                : databases.Default.Key);
        }

        // the unscoped paths skip the company's access and maintenance checks
        var useDatabase = path.StartsWithSegments("/api") && !IsUnscopedPath(path);

        if (useDatabase && databases.Find(database) is { } definition)
        {
            // a service session lasts only while the company grants service access;
            // a person's session is never a service one
            var forService = tokenDb != null && ServiceSessions.IsServiceUserName(context.User.FindFirst("name")?.Value);
            // A missing ServiceAccessUntil ends a service session just like a past one; the
            // comparison is made in UTC.
            if (forService && !(definition.ServiceAccessUntil is { } until && until > DateTimeOffset.UtcNow))
            {
                await Results.Problem(statusCode: 401, detail: localizer["Error.service_access_ended"],
                    extensions: new Dictionary<string, object?> { ["code"] = "service_access_ended" }).ExecuteAsync(context);
                return;
            }
            var unavailableState = databases.Unavailable(database);
            // && binds tighter than ||: a service session passes a company's own maintenance flag,
            // but never a database marked unavailable, for example one whose migration failed at
            // startup.
            if (unavailableState != null || definition.Maintenance && !forService)
            {
                // The reason is the unavailability kind's name, or "Maintenance". It selects the
                // localization key, for example "Error.company_maintenance.Migrating".
                var reason = unavailableState?.Item1.ToString() ?? "Maintenance";
                // the company's own maintenance message replaces the standard text
                var detail = unavailableState == null
                        && definition.MaintenanceMessage is { Length: > 0 } message
                    ? message : localizer["Error.company_maintenance." + reason, definition.Name];
                await Results.Problem(statusCode: 503, detail: detail,
                    extensions: new Dictionary<string, object?> { ["code"] = "company_maintenance", ["reason"] = reason })
                    .ExecuteAsync(context);
                return;
            }
        }

        // A database blocked as newer than this version answers 503 on scoped API paths, after the
        // maintenance check above.
        if (useDatabase && databases.Find(database) != null && databases.BlockedReason(database) != null)
        {
            await Results.Problem(statusCode: 503,
                detail: localizer["Error.database_newer_than_application", databases.Find(database)!.Name, HostVersion.Current],
                extensions: new Dictionary<string, object?> { ["code"] = "database_newer_than_application" })
                .ExecuteAsync(context);
            return;
        }

        // This check covers every path, static files included, so a company name unknown to the
        // catalog (from a ticket or the header) is refused with 401.
        if (databases.Find(database) == null)
        {
            await Results.Problem(statusCode: 401, detail: localizer["Error.database_unknown"],
                extensions: new Dictionary<string, object?> { ["code"] = "database_unknown" })
                .ExecuteAsync(context);
            return;
        }

        // The scope is declared with using var inside the lambda, so it is disposed only after
        // next() returns and stays set for authorization, the endpoint and its filters further
        // down.
        using var scope = DatabaseScope.Enter(database);

        // signing in, the operator panel and the UI state may write even where
        // the licence otherwise locks writing
        if (path.StartsWithSegments("/api/auth") || path.StartsWithSegments("/api/operator") || path.StartsWithSegments("/api/ui-state"))
        {
            // The write permission lasts only for these prefixes and ends when the rest of the
            // pipeline returns.
            using var guard = WriteGuard.Allow();
            await next();
            return;
        }

        await next();
    });
    // These run after the company middleware, so they see the chosen company's scope.
    app.UseSystemLogEnrichment();
    app.UseAuthorization();
    app.UseRateLimiter();
    app.MapHealthChecks("/health", new HealthCheckOptions
    {
        ResponseWriter = (context, report) => context.Response.WriteAsJsonAsync(new
        {
            status = report.Status.ToString(),
            version = HostVersion.Current,
            plugins = plugins.Loaded.Count(),

            // a plugin whose own code could not be loaded – everything else running
            loadFailures = plugins.All.Where(p => p.Status == PluginStatus.Failed).Select(p => p.Manifest.Id).ToList(),

            blockedDatabases = databases.All.Where(d => databases.BlockedReason(d.Key) != null).Select(d => d.Key).ToList(),
            unavailableDatabases = databases.All.Where(d => databases.Unavailable(d.Key) is { Item1: not DatabaseUnavailability.Migrating }).Select(d => d.Key).ToList(),
            migratingDatabases = databases.All.Where(d => databases.Unavailable(d.Key) is { Item1: DatabaseUnavailability.Migrating }).Select(d => d.Key).ToList(),
        }, cancellationToken: context.RequestAborted),
    });
    if (builder.Environment.IsDevelopment())
    {
        app.MapOpenApi("/openapi/{documentName}.json");
        app.MapScalarApiReference();
    }

    // Operator endpoints are mapped on app, not on this group, so the unit-of-work and audit
    // filters do not wrap them.
    var api = app.MapGroup("/api").AddEndpointFilter<UnitOfWorkFilter>().AddEndpointFilter<PrileNix.Infrastructure.Logs.AuditFilter>();
    api.MapAuthEndpoints();
    app.MapOperatorEndpoints();
    api.MapPluginEndpoints();
    api.MapRoleEndpoints();
    api.MapListEndpoints();
    api.MapUserEndpoints();
    api.MapViewEndpoints();
    api.MapJobEndpoints();
    api.MapPrintEndpoints();
    api.MapDashboardEndpoints();
    api.MapMenuBadgeEndpoints();
    api.MapDocumentEndpoints();
    api.MapDictionaryEndpoints();
    api.MapNotificationEndpoints();
    api.MapPluginSettingsEndpoints();
    api.MapSearchEndpoints();
    api.MapHelpEndpoints();
    api.MapCalendarEndpoints();
    api.MapExchangeRateEndpoints();
    api.MapFileEndpoints();
    api.MapOperationEndpoints();
    api.MapLogEndpoints();
    api.MapLicenseEndpoints();
    api.MapServiceAccessEndpoints();
    api.MapMcpEndpoints();
    app.MapHub<OperationsHub>("/api/operations/hub");
    foreach (var plugin in plugins.Loaded.Where(p => p.Instance != null))
    {
        // Each plugin's endpoints sit under /api/{id}, need a signed-in user, and stop answering
        // when the plugin is disabled.
        var group = api.MapGroup("/" + plugin.Manifest.Id)
            .RequireAuthorization()
            .AddEndpointFilter(new PluginEnabledFilter(plugin.Manifest.Id))
            .WithTags(plugin.Manifest.Name);
        plugin.Instance!.MapEndpoints(group);
    }

    // public routes – no session, protected by a rate limit
    var publicApi = app.MapGroup("/public").AddEndpointFilter<UnitOfWorkFilter>();
    foreach (var plugin in plugins.Loaded.Where(p => p.Instance != null))
    {
        var group = publicApi.MapGroup("/" + plugin.Manifest.Id)
            .RequireRateLimiting("public")
            .AddEndpointFilter(new PluginEnabledFilter(plugin.Manifest.Id))
            .WithTags(plugin.Manifest.Name + " (public)");
        plugin.Instance!.MapPublicEndpoints(group);
    }

    // an unknown /public path is JSON, not the HTML page
    publicApi.MapFallback(() => Results.Problem(statusCode: 404));

    // the vendor licences shipped with the application
    var shippedLicenses = PrileNix.Licensing.VendorLicenses.Read(app.Environment.ContentRootPath);

    // before the login – there is no session when the connection is opened
    api.MapGet("/client/config", (IConfiguration configuration) =>
    {
        var config = new ClientConfig(
            PrileNix.Licensing.VendorLicenses.Pick(configuration["Syncfusion:LicenseKey"], shippedLicenses.Syncfusion),
            "pl",
            HostVersion.Current)
        { Trial = TrialMode.Read(configuration), Brand = brand.Key };
        return config;
    }).AllowAnonymous();

    // the loading screen of the page and of the wizards – server-rendered, so the
    // splash stays visible while the client assembly is downloaded
    api.MapGet("/client/splash", async (HttpContext http, string? animation, SplashService splash, CancellationToken ct) =>
    {
        var content = animation != null ? SplashAnimations.Normalize(animation) : await splash.GetAsync(ct);
        // For example, content "dots", brand "blue" and version "2.1.0" give the ETag
        // "\"dots-blue-2.1.0\"".
        var etag = $"\"{content}-{brand.Key}-{HostVersion.Current}\"";

        // every browser keeps one splash until the animation, the brand or the
        // version changes; the headers go out with 304 too
        http.Response.Headers.ETag = etag;
        http.Response.Headers["X-PrileNix-Splash"] = content;
        http.Response.Headers["X-PrileNix-Brand"] = brand.Key;
        // With no-cache the browser revalidates on every load and receives 304 while the ETag
        // still matches.
        http.Response.Headers.CacheControl = "no-cache";
        // The If-None-Match header is compared as one whole string, so a header that lists several
        // tags does not match.
        return http.Request.Headers.IfNoneMatch == etag
            ? Results.StatusCode(StatusCodes.Status304NotModified)
            : Results.Text(SplashAnimations.Svg(content, brand), "image/svg+xml; charset=utf-8");
    }).AllowAnonymous();

    // the brand's colours for every browser, shown before the login
    api.MapGet("/client/brand.css", () => Results.Text(BrandStyles.Css(brand), "text/css; charset=utf-8")).AllowAnonymous();

    // before the login the connection has no session token of its own
    api.MapGet("/client/captcha", async (IServiceProvider services, CancellationToken ct) =>
    {
        var captcha = await services.GetCaptchaWidgetAsync(ct);
        return captcha is not null ? Results.Ok(captcha) : Results.NoContent();
    }).AllowAnonymous();

    // unknown paths get a JSON body, not the SPA HTML
    api.MapFallback(() => Results.Problem(statusCode: 404));

    app.MapPluginClientFiles();
    // The nonfile constraint lets a missing portal file answer 404 instead of the page.
    app.MapFallbackToFile("portal/{*path:nonfile}", "portal/index.html");

    // The default brand serves index.html unchanged. Any other brand reads the file and applies
    // the brand on every request.
    if (brand.IsDefault)
    {
        app.MapFallbackToFile("index.html");
    }
    else
    {
        // the brand's name and logo are put into the page the host hands out
        app.MapFallback(async (HttpContext http, IWebHostEnvironment environment) =>
        {
            var file = environment.WebRootFileProvider.GetFileInfo("index.html");
            using var reader = new StreamReader(file.CreateReadStream());
            return Results.Content(brand.Apply(await reader.ReadToEndAsync(http.RequestAborted)), "text/html; charset=utf-8");
        });
    }

    // The maintenance page is written once the server has started.
    app.Lifetime.ApplicationStarted.Register(() => app.Services.GetRequiredService<SplashService>().WriteMaintenancePageAsync());

    await app.RunAsync();
}
catch (Exception ex) when (ex is not Microsoft.Extensions.Hosting.HostAbortedException)
{
    Log.Fatal(ex, "Application terminated unexpectedly");
    Environment.ExitCode = 1;
}
finally
{
    // This flushes buffered log entries on every way out, including the early returns of the
    // command modes.
    await Log.CloseAndFlushAsync();
}

public partial class Program
{
    /// <summary>
    /// These prefixes skip a company's service-access, maintenance and blocked checks. In cloud
    /// tenancy they are also served on an address that belongs to no company.
    /// </summary>
    internal static bool IsUnscopedPath(PathString path) =>
        path.StartsWithSegments("/api/operator") || path.StartsWithSegments("/api/plugins") || path.StartsWithSegments("/api/client")
        // the login's own lookups, answered before a company is chosen
        || path.StartsWithSegments("/api/auth/site") || path.StartsWithSegments("/api/auth/databases") || path.StartsWithSegments("/api/auth/remind-address") || path.StartsWithSegments("/health");

    /// <summary>
    /// 'wasm-unsafe-eval' is what lets the WebAssembly client run. The captcha host may load
    /// scripts and frames. frame-ancestors 'none' stops any site from embedding the page. These
    /// headers go only on portal responses.
    /// </summary>
    internal static void ApplySecurityHeaders(HttpContext context)
    {
        context.Response.Headers.ContentSecurityPolicy =
            "default-src 'self'; script-src 'self' 'wasm-unsafe-eval' https://challenges.cloudflare.com; frame-src https://challenges.cloudflare.com; style-src 'self' 'unsafe-inline'; img-src 'self' data:; connect-src 'self'; object-src 'none'; base-uri 'self'; frame-ancestors 'none'";
        context.Response.Headers.XContentTypeOptions = "nosniff";
        context.Response.Headers["Referrer-Policy"] = "no-referrer";
    }
}
