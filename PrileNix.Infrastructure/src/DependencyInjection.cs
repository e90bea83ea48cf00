/*
 * Registers the infrastructure's services in the container through three extension methods.
 * AddCorePersistence covers the database catalog, tenancy, caching, licensing, lists, settings,
 * notifications and scheduled jobs, AddCoreFiles covers the attachment store, and AddCoreSecurity
 * covers token options, Identity, authentication schemes and permission checks. Many concrete
 * scoped services are exposed under several interfaces through factories that resolve the concrete
 * type, so one instance per scope answers every interface. Registrations made with TryAdd are
 * fallbacks, which the host can replace by registering its own beforehand.
 */
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Tokens;
using Microsoft.Extensions.Caching.Memory;
using PrileNix.Contracts.Api;
using PrileNix.Contracts.Forms;
using PrileNix.Contracts.Lists;
using PrileNix.Contracts.Security;
using PrileNix.Contracts.Settings;
using PrileNix.Infrastructure.Automation;
using PrileNix.Contracts.Server;
using PrileNix.Infrastructure.Company;
using PrileNix.Infrastructure.Dashboard;
using PrileNix.Infrastructure.Dictionaries;
using PrileNix.Infrastructure.Events;
using PrileNix.Infrastructure.Files;
using PrileNix.Infrastructure.Forms;
using PrileNix.Infrastructure.Help;
using PrileNix.Infrastructure.Installation;
using PrileNix.Infrastructure.Jobs;
using PrileNix.Infrastructure.Licensing;
using PrileNix.Infrastructure.Lists;
using PrileNix.Infrastructure.Lists.Export;
using PrileNix.Infrastructure.Logs;
using PrileNix.Infrastructure.Menu;
using PrileNix.Infrastructure.Changelog;
using PrileNix.Infrastructure.Notifications;
using PrileNix.Infrastructure.Operations;
using PrileNix.Infrastructure.Persistence;
using PrileNix.Infrastructure.Plugins;
using PrileNix.Infrastructure.Printing;
using PrileNix.Infrastructure.Search;
using PrileNix.Infrastructure.Security;
using PrileNix.Infrastructure.Settings;
using PrileNix.Infrastructure.Users;
using PrileNix.Licensing;

namespace PrileNix.Infrastructure;

/// <summary>Service registration belongs to the infrastructure, not to the host: the host knows nothing about the persistence stack.</summary>
public static class DependencyInjection
{
	/// <summary>
	/// Wraps a single connection string in a one-database catalog and delegates to the overload
	/// below.
	/// </summary>
	public static IServiceCollection AddCorePersistence(this IServiceCollection services, string connectionString) =>
		services.AddCorePersistence(DatabaseCatalog.Single(connectionString));

	public static IServiceCollection AddCorePersistence(this IServiceCollection services, DatabaseCatalog databases)
	{
		// This same catalog instance is handed to DatabaseMemoryCache further down, so the cache
		// and any consumer of DatabaseCatalog see one object.
		services.AddSingleton(databases);
		// The tenancy options have to be there before the seeder resolves: the built-in host calls AddCorePersistence
		// first in Program.cs, ahead of AddCoreSecurity, so a registration over there would be one step too late.
		services.TryAddSingleton(new Tenancy(new TenancyOptions()));
		services.AddSystemLog();
		services.AddScoped<CurrentDatabase>();
		// The factory returns the scoped CurrentDatabase itself, so state set through the concrete
		// type is visible through ICurrentDatabase in the same scope; AddScoped<ICurrentDatabase,
		// CurrentDatabase> would create a second, separate instance.
		services.AddScoped<ICurrentDatabase>(sp => sp.GetRequiredService<CurrentDatabase>());
		// Registered before AddMemoryCache below; that library call only adds IMemoryCache when
		// none exists, so this catalog-aware wrapper is the cache everyone receives.
		services.AddSingleton<IMemoryCache>(_ => new DatabaseMemoryCache(new MemoryCache(new MemoryCacheOptions()), databases));
		// TryAdd lets a host or test register its own clock first and keep it.
		services.TryAddSingleton(TimeProvider.System);
		services.AddScoped<DbSession>();
		// AspNetRoles is double-quoted because the identifier is mixed case, and an unquoted name
		// would be case-folded by the database.
		services.AddSettingsTables("core.currencies", "core.units", "core.vat_rates", "core.payment_methods",
			                        "core.countries", "core.eu_countries", "core.days_off",
			                        "core.document_types", "core.document_type_options", "core.disabled_document_types",
			                        "core.custom_fields", "core.print_templates", "core.print_settings",
			                        "core.notification_templates", "core.plugin_settings", "core.plugin_states",
			                        "core.job_schedules", "core.\"AspNetRoles\"", "core.role_permissions");
		// The second argument is an SQL predicate restricting this table to rows that have neither
		// a UserId nor a GroupId.
		services.AddSettingsTable("core.view_layouts", "\"UserId\" IS NULL AND \"GroupId\" IS NULL");
		// TryAdd, so a LicenseTrust registered earlier by the host takes precedence over the one
		// built from PublisherKey.Bytes.
		services.TryAddSingleton(new LicenseTrust(PublisherKey.Bytes));
		services.AddSingleton<LicenseService>();
		services.AddSingleton<WriteGuard>();
		services.AddSingleton<LicenseLimits>();
		services.AddSingleton<OnlineLicense>();
		services.AddSingleton<InstallationHealth>();
		// Named client; consumers obtain it by the name "publisher" from IHttpClientFactory, and
		// each request is cancelled after 30 seconds.
		services.AddHttpClient("publisher", c => c.Timeout = TimeSpan.FromSeconds(30));
		services.AddSingleton<MaintenanceService>();
		services.AddSingleton<UpdateService>();
		// Both license templates declare the same four placeholders, so message texts can use
		// until, days, readOnlyFrom and customer interchangeably.
		services.AddNotificationTemplate("core.license_expiring",
			"License.ExpiringTemplate", ["until", "days", "readOnlyFrom", "customer"]);
		services.AddNotificationTemplate("core.license_grace",
			"License.GraceTemplate", ["until", "days", "readOnlyFrom", "customer"]);
		services.AddSingleton<PluginStates>();
		services.AddScoped<PluginAvailability>();
		services.AddScoped<IPluginAvailability>(sp => sp.GetRequiredService<PluginAvailability>());
		services.AddScoped<IDbSession>(sp => sp.GetRequiredService<DbSession>());
		services.AddScoped<IUnitOfWork, UnitOfWork>();
		services.AddScoped<DomainEventDispatcher>();
		services.AddScoped<CoreDbContext>();
		services.AddScoped<DocumentTypeService>();
		services.AddScoped<MenuOrderService>();
		services.AddScoped<IDocumentTypeOptions>(sp => sp.GetRequiredService<DocumentTypeService>());
		services.AddScoped<IDocumentTypeAvailability>(sp => sp.GetRequiredService<DocumentTypeService>());
		services.AddScoped<DictionaryService>();
		services.AddScoped<IReferenceData>(sp => sp.GetRequiredService<DictionaryService>());
		services.AddScoped<IReferenceDataSetup>(sp => sp.GetRequiredService<DictionaryService>());

		// Named client for the exchange-rate source, with a shorter 20-second timeout than the
		// publisher client.
		services.AddHttpClient("nbp", c => c.Timeout = TimeSpan.FromSeconds(20));
		services.AddSingleton<NbpClient>();
		services.AddScoped<ExchangeRateService>();
		services.AddScoped<IExchangeRates>(sp => sp.GetRequiredService<ExchangeRateService>());

		// Declares the queryable exchange-rate entity, its display fields and the permission
		// needed to read it. Format "0.0000##" shows four to six decimals, so 4.25 shows as 4.2500
		// and 4.1234567 rounds to 4.123457.
		services.AddQueryEntity<CoreDbContext, ExchangeRateEntry>("core.exchange_rate", "ExchangeRates.Rate", "core.exchange_rates.view")
		   .Field(nameof(ExchangeRateEntry.Date), "Common.Date", format: "d")
		   .Field(nameof(ExchangeRateEntry.Currency), "ExchangeRates.Currency")
		   .Field(nameof(ExchangeRateEntry.Rate), "ExchangeRates.Rate", format: "0.0000##")
		   .Field(nameof(ExchangeRateEntry.TableNumber), "ExchangeRates.TableNumber")
		   .Field(nameof(ExchangeRateEntry.Source), "ExchangeRates.Source")
		   .Field(nameof(ExchangeRateEntry.Note), "ExchangeRates.Note")
		   .Field("UserName", "ExchangeRates.User")
		   .Field(nameof(ExchangeRateEntry.SavedAt), "ExchangeRates.SavedAt");
		// The second argument must match the entity name declared above ("core.exchange_rate"), so
		// renaming one means renaming the other. Only six of the entity's fields become columns,
		// and rows come newest date first, 50 per page.
		services.AddList("core.exchange-rates", "core.exchange_rate", "ExchangeRates.Title", "core.exchange_rates.view")
		   .Column(nameof(ExchangeRateEntry.Date), width: 120)
		   .Column(nameof(ExchangeRateEntry.Currency), width: 110)
		   .Column(nameof(ExchangeRateEntry.Rate), width: 130)
		   .Column(nameof(ExchangeRateEntry.TableNumber), width: 170)
		   .Column(nameof(ExchangeRateEntry.Source), width: 110)
		   .Column(nameof(ExchangeRateEntry.Note), width: 220)
		   .SortBy(nameof(ExchangeRateEntry.Date), desc: true)
		   .Require(nameof(ExchangeRateEntry.Source))
		   .PageSize(50);
		services.AddScoped<INumberSequence, NumberSequence>();
		services.AddScoped<IDocumentHistory, DocumentHistory>();
		services.AddSingleton<DatabaseMigrator>();
		services.AddSingleton<ListModelProvider>();
		services.AddScoped<ListService>();
		services.AddScoped<ListFilterSetService>();
		// Registers the options type without binding, so FileStoreOptions still resolves (with
		// default values) when AddCoreFiles is not called; AddCoreFiles adds the binding on top.
		services.AddOptions<FileStoreOptions>();
		services.AddSingleton<ListExportStore>();
		services.AddScoped<ListDataReader>();
		services.AddScoped<ListDescriber>();
		services.AddScoped<ListExportService>();
		services.AddScoped<IListReports, ListReportService>();
		services.AddScoped<SearchService>();
		services.AddSingleton<HelpCatalog>();
		services.AddSingleton<ChangelogCatalog>();
		services.AddSearchProvider<HelpSearchProvider>("core.help", "Help.Title", priority: 10_000);
		// Help resources are read from the assembly that contains HelpCatalog.
		services.AddHelpResources(typeof(HelpCatalog).Assembly);
		services.AddScoped<PluginSettingsService>();
		// One PluginSettingsService per scope serves reading settings, reading secrets and writing
		// secrets.
		services.AddScoped<IPluginSettings>(sp => sp.GetRequiredService<PluginSettingsService>());
		services.AddScoped<IPluginSecrets>(sp => sp.GetRequiredService<PluginSettingsService>());
		services.AddScoped<IPluginSecretsWriter>(sp => sp.GetRequiredService<PluginSettingsService>());
		// Options are built from the RibbonPosition member names, so a member Top becomes the
		// option ("Top", "Enum.RibbonPosition.Top"); adding an enum member adds an option and
		// needs a matching resource key.
		services.AddPluginSettings("core.lists", "ListAppearance.Title", "core.views.manage")
		        .Field("ribbon", "ListAppearance.Ribbon", ParameterType.Select, "Top",
			       Enum.GetNames<RibbonPosition>().Select(n => new FormOptionDto(n, $"Enum.RibbonPosition.{n}")).ToList());
		// The defaults passed to Flag in the rule (true, true, false) mirror the field defaults,
		// so an unset value is judged as its default. Example: App false, Email false and SMS
		// never saved gives SMS false, so the rule returns TwoFactor.Settings.NoMethod; with any
		// one flag true it returns null. RememberDays defaults to 30 within 0 to 365.
		services.AddPluginSettings("security", "TwoFactor.Settings", "core.users.manage")
		        .Field("twoFactor", "TwoFactor.Settings.Mode", ParameterType.Select, "Off",
			       Enum.GetNames<TwoFactorMode>().Select(n => new FormOptionDto(n, $"Enum.TwoFactorMode.{n}")).ToList())
		        .Field("twoFactorRoles", "TwoFactor.Settings.Roles", ParameterType.Roles, null)
		        .Field("twoFactorApp", "TwoFactor.Settings.AllowApp", ParameterType.Boolean, "true")
		        .Field("twoFactorEmail", "TwoFactor.Settings.AllowEmail", ParameterType.Boolean, "true")
		        .Field("twoFactorSms", "TwoFactor.Settings.AllowSms", ParameterType.Boolean, "false")
		        .Number("twoFactorRememberDays", "TwoFactor.Settings.RememberDays", 30, 0, 365)
		        // At least one sign-in method has to stay allowed.
		        .Rule(values => !values.Flag("twoFactorApp", true) && !values.Flag("twoFactorEmail", true) && !values.Flag("twoFactorSms", false)
			        ? "TwoFactor.Settings.NoMethod"
			        : null);
		services.AddNotificationTemplate("core.two_factor_code",
			"TwoFactor.CodeTemplate", ["code", "minutes", "name"]);
		services.AddNotificationTemplate("core.company_address",
			"Tenancy.AddressTemplate", ["company", "address", "name"]);
		services.AddSingleton<CompanyAddressReminder>();
		services.AddSingleton<InstallationMail>();
		services.AddDataProtection();
		services.AddScoped<IUserDirectory, UserDirectory>();
		// Has no effect on IMemoryCache, which is already registered above; it adds only the
		// remaining cache infrastructure if missing.
		services.AddMemoryCache();
		services.AddSingleton<PermissionCatalog>();
		services.AddScoped<PermissionService>();
		// Makes the core permission set known alongside permissions that other registrations add.
		services.AddPermissions(CorePermissions.All);
		services.AddScoped<IUserAccessReader, UserAccessReader>();
		services.AddScoped<CustomFieldService>();
		services.AddScoped<ICustomFieldService>(sp => sp.GetRequiredService<CustomFieldService>());
		services.AddScoped<ICustomFieldSetup>(sp => sp.GetRequiredService<CustomFieldService>());
		services.AddScoped<CustomFieldProvisioner>();
		services.AddScoped<ViewService>();
		services.AddScoped<UiStateService>();
		// JobOptions is filled from the "Jobs" configuration section.
		services.AddOptions<JobOptions>().BindConfiguration("Jobs");
		services.AddSingleton<JobCatalog>();
		services.AddSingleton<JobScheduler>();
		services.AddScoped<JobAdminService>();
		services.AddScoped<CompanyService>();
		services.AddScoped<ICompanyProfile>(sp => sp.GetRequiredService<CompanyService>());
		services.AddScoped<ICompanySetup>(sp => sp.GetRequiredService<CompanyService>());
		services.AddScoped<PrintService>();
		services.AddScoped<IPrintRenderer, PrintRenderer>();
		services.AddSingleton<IPublicUrls, PublicUrls>();
		services.AddSingleton<IBusinessCalendar, BusinessCalendar>();
		services.AddScoped<DashboardService>();
		services.AddSingleton<NotificationTemplates>();
		services.AddScoped<INotificationService, NotificationService>();
		services.AddScoped<NotificationSender>();
		services.AddScoped<INotificationHistory, NotificationHistory>();
		services.AddScoped<INotificationChannels, NotificationChannelState>();
		services.AddScoped<ITestCopyCleaner, CoreTestCopyCleaner>();
		services.AddSingleton<OperationRegistry>();
		// Both null implementations are fallbacks. A host registration made earlier blocks them,
		// and a later plain Add still wins when a single service is resolved.
		services.TryAddSingleton<IOperationBroadcaster, NullOperationBroadcaster>();
		services.TryAddScoped<IUserNotices, NullUserNotices>();
		services.AddScoped<IBackgroundOperations, BackgroundOperations>();
		services.AddScoped<IAutomationEvents, AutomationEvents>();
		services.AddScoped<NotificationAdminService>();
		// Every minute, so queued mail does not wait long before it is sent.
		services.AddScheduledJob<SendNotificationsJob>("core.send-notifications",
			"Job.core.send-notifications", "* * * * *")
		   .Parameter("batch", "Job.Param.Batch", ParameterType.Number, "100");
		// Cron "0 8 * * *" runs once a day at 08:00.
		services.AddScheduledJob<LicenseExpiryJob>("core.license-expiry", "Job.core.license-expiry", "0 8 * * *");
		// Weekdays at 12:30 and 14:30, off the full hour so the NBP endpoint is not hit exactly on the hour;
		// the second run picks up a table that was published late.
		services.AddScheduledJob<ExchangeRatesJob>("core.exchange-rates", "Job.core.exchange-rates", "30 12,14 * * 1-5")
		   .Parameter("days", "Job.core.exchange-rates.Days", ParameterType.Number, "60")
		// A failed run is retried after ten minutes instead of waiting for the next scheduled run.
		   .Retry(retries: 2, delay: TimeSpan.FromMinutes(10)); // three attempts at most
		// Runs daily at 03:30; the days parameter defaults to 30.
		services.AddScheduledJob<CleanupJobRunsJob>("core.cleanup-job-runs", "Job.core.cleanup-job-runs", "30 3 * * *")
		   .Parameter("days", "Job.Param.KeepDays", ParameterType.Number, "30");
		// Runs at minute 15 of every hour.
		services.AddScheduledJob<CleanupListExportsJob>("core.cleanup-list-exports", "Job.core.cleanup-list-exports", "15 * * * *");
		return services;
	}

	/// <summary>Attachment store. <c>Files:Root</c> is taken relative to the content root, never to the working directory,
	/// so the path does not depend on where the process is started.</summary>
	public static IServiceCollection AddCoreFiles(this IServiceCollection services, IConfiguration configuration, string contentRoot)
	{
		// PostConfigure runs after every Bind or Configure, so it sees the final Root. A relative
		// "data/files" with content root "/srv/app" becomes "/srv/app/data/files", while an
		// absolute Root is kept, only normalized.
		services.AddOptions<FileStoreOptions>()
		        .Bind(configuration.GetSection("Files"))
		        .PostConfigure(o => o.Root = Path.GetFullPath(o.Root, contentRoot));
		services.AddSingleton<IFileStore, DiskFileStore>();
		services.AddSingleton<IImageStore, ImageStore>();
		return services;
	}

	/// <summary>Token options, Identity, the authentication schemes and the permission-based authorization.</summary>
	public static IServiceCollection AddCoreSecurity(this IServiceCollection services, IConfiguration configuration)
	{
		// The options pipeline validates after post-configure steps, so the 32-character check
		// sees SigningKey as TokenSigningKeyOptions leaves it. ValidateOnStart surfaces a bad key
		// when the host starts, not on the first token request.
		services.AddOptions<JwtOptions>()
		        .Bind(configuration.GetSection("Jwt"))
		        .Validate(o => o.SigningKey.Length >= 32, "Jwt:SigningKey must be configured and have at least 32 characters.")
		        .ValidateOnStart();
		services.AddSingleton<TokenSigningKey>();
		services.AddSingleton<IPostConfigureOptions<JwtOptions>, TokenSigningKeyOptions>();

		// AddIdentityCore adds user and role management without Identity's cookie schemes, which
		// fits the token-only authentication below. Passwords need at least 10 characters, and 5
		// failed sign-ins lock an account for 10 minutes.
		services.AddIdentityCore<AppUser>(options =>
		        {
			        options.Password.RequiredLength = 10;
			        options.Lockout.MaxFailedAccessAttempts = 5;
			        options.Lockout.DefaultLockoutTimeSpan = TimeSpan.FromMinutes(10);
		        })
		   .AddRoles<AppRole>()
		   .AddEntityFrameworkStores<CoreDbContext>()
		   .AddDefaultTokenProviders();
		services.AddScoped<TwoFactorService>();

		services.AddScoped<UserProfiles>();

		// Two ways to be known without a cookie: the short-lived signed token of a browser session, and a long-lived opaque token
		// kept only as its hash. Each one names its own scheme, so accepting a bearer does not widen what the token itself can do.
		services.AddAuthentication("BearerOrPersonalToken")
		        .AddJwtBearer()
		        .AddScheme<AuthenticationSchemeOptions, PersonalTokenAuthenticationHandler>("PersonalToken", null)
		        // The Authorization header decides which scheme reads the credential: a personal token goes to its own
		        // handler, everything else to the JWT bearer.
		        .AddPolicyScheme("BearerOrPersonalToken", "BearerOrPersonalToken", options =>
			        options.ForwardDefaultSelector = context =>
				        PersonalTokenAuthenticationHandler.TokenOf(context.Request.Headers.Authorization.ToString()) is null
					        ? JwtBearerDefaults.AuthenticationScheme
					        : "PersonalToken");
		// Scoped service for the opaque tokens that the PersonalToken scheme accepts.
		services.AddScoped<PersonalTokenService>();

		// Configured from IOptions<JwtOptions>, so bearer validation uses the same bound,
		// post-configured and validated issuer, audience and key that token creation uses.
		services.AddOptions<JwtBearerOptions>(JwtBearerDefaults.AuthenticationScheme).Configure<IOptions<JwtOptions>>((bearer, jwt) =>
		{
			// Claims keep their names from the token instead of being mapped to long URIs, which
			// is why NameClaimType and RoleClaimType can be the short "name" and "role".
			bearer.MapInboundClaims = false;
			bearer.TokenValidationParameters = new TokenValidationParameters
			{
				ValidIssuer = jwt.Value.Issuer,
				ValidAudience = jwt.Value.Audience,
				IssuerSigningKey = jwt.Value.CreateKey(),
				NameClaimType = "name",
				RoleClaimType = "role",
				ClockSkew = TimeSpan.FromSeconds(30)
			};
			// SignalR cannot set headers from a browser, so the connection token comes in the query string. Only hub
			// paths under /api take the token from there.
			bearer.Events = new JwtBearerEvents
			{
				OnMessageReceived = context =>
				{
					// Example: "/api/operations/hub" splits into "", "api", "operations", "hub"
					// and matches. "/api/hubs" and "/hub/api" do not, because the exact segment
					// "hub" must appear under a path starting with the /api segment.
					var path = context.HttpContext.Request.Path;
					if (path.StartsWithSegments("/api")
					    && path.Value!.Split('/').Contains("hub")
					    && context.Request.Query["access_token"] is { Count: > 0 } token)
					{
						// Set only when the query actually carries access_token; otherwise the
						// handler reads the Authorization header as usual.
						context.Token = token;
					}

					return Task.CompletedTask;
				}
			};
		});
		// AddAuthorization adds its default policy provider only if none exists, so the
		// PermissionPolicyProvider registered next is the one resolved.
		services.AddAuthorization();
		services.AddHttpContextAccessor();
		services.AddSingleton<IAuthorizationPolicyProvider, PermissionPolicyProvider>();
		services.AddScoped<IAuthorizationHandler, PermissionAuthorizationHandler>();
		// Runs after authentication on each request, adding permission claims that
		// PermissionAuthorizationHandler can then check.
		services.AddScoped<IClaimsTransformation, PermissionClaimsTransformation>();

		services.AddScoped<TokenService>();
		services.AddScoped<IUserSignIn, UserSignIn>();
		services.AddScoped<ICurrentUser, CurrentUser>();
		services.AddScoped<IUserSecurityInfo, UserSecurityInfo>();
		services.AddScoped<IdentitySeeder>();
		return services;
	}
}
