/*
 * Boots the Blazor WebAssembly client. It fetches the server's client config over one shared
 * HttpClient and registers the component library, authorization, the shell's singleton services
 * and its menu. The enabled plugins then add to the same container before it is built. Culture and
 * theme are initialized on the built host before it runs. The config must arrive before anything
 * that reads it, and the plugins must load before the shell's own texts and the build.
 */
using System.Net.Http.Json;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.WebAssembly.Hosting;
using Syncfusion.Blazor;
using PrileNix.Client;
using PrileNix.Client.Services;
using PrileNix.Contracts.Api;
using PrileNix.Contracts.Branding;
using PrileNix.Contracts.Client;
using PrileNix.Contracts.Client.Navigation;
using PrileNix.Contracts.Localization;

// CreateDefault supplies the host environment whose BaseAddress the HttpClient uses. App renders
// into the #app element, and HeadOutlet after the head's existing content.
var builder = WebAssemblyHostBuilder.CreateDefault(args);
builder.RootComponents.Add<App>("#app");
builder.RootComponents.Add<HeadOutlet>("head::after");

// One HttpClient at the site base: every service calls "api/..." relative to it.
var http = new HttpClient { BaseAddress = new Uri(builder.HostEnvironment.BaseAddress) };
// Fetched before any registration, because the version, trial flag, brand, component licence and
// language all come from it. GetFromJsonAsync throws on a non-success status, and a JSON null body
// throws here.
var config = await http.GetFromJsonAsync<ClientConfig>("api/client/config", ApiJson.Options)
             ?? throw new InvalidOperationException("api/client/config answered nothing.");
var services = builder.Services;
// Registered as the one HttpClient instance, so the config request and every later API call share
// its BaseAddress.
services.AddSingleton(http);
services.AddSingleton(new AppVersion(config.Version) { Trial = config.Trial });
// A missing brand is passed to Find as an empty string rather than null.
services.AddSingleton(BrandInfo.Find(config.Brand ?? ""));

// Uses the key from the server's config and runs before the Syncfusion services are added and
// before any component renders.
Syncfusion.Licensing.SyncfusionLicenseProvider.RegisterLicense(config.SyncfusionLicense);
services.AddSyncfusionBlazor();
services.AddSingleton<ISyncfusionStringLocalizer, SyncfusionLocalizer>();

// Localization resources stack in this order: these two, then the plugins' texts, and the shell's
// last. By the later-wins order noted below, a plugin's text can override these shared ones.
services.AddCatalogLocalization();
services.AddLocalizationResources(typeof(PluginComponentBase).Assembly);

// OperatorOnly is met only through OperatorSignedInHandler, which succeeds while OperatorClient
// reports SignedIn.
services.AddAuthorizationCore(options =>
    options.AddPolicy(Policies.OperatorOnly, policy => policy.AddRequirements(new OperatorSignedInRequirement())));
// Registered after AddAuthorizationCore, so this is the IAuthorizationPolicyProvider that a single
// resolve returns.
services.AddSingleton<IAuthorizationPolicyProvider, ClientPermissionPolicyProvider>();
services.AddSingleton<IAuthorizationHandler, OperatorSignedInHandler>();
services.AddSingleton<AppAuthenticationStateProvider>();
// Forwarded, so components reading AuthenticationStateProvider and code holding
// AppAuthenticationStateProvider share one instance and its change notifications.
services.AddSingleton<AuthenticationStateProvider>(sp => sp.GetRequiredService<AppAuthenticationStateProvider>());
services.AddCascadingAuthenticationState();

// The shell's services; each interface resolves to the one instance its class registers.
services.AddSingleton<AuthService>();
services.AddSingleton<IAuthSession, AuthSession>();
services.AddSingleton<ApiClient>();
services.AddSingleton<IApiClient>(sp => sp.GetRequiredService<ApiClient>());
services.AddSingleton<IRequestActivity>(sp => sp.GetRequiredService<ApiClient>());
services.AddSingleton<CultureService>();
services.AddSingleton<ICultureService>(sp => sp.GetRequiredService<CultureService>());
services.AddSingleton<ThemeService>();
services.AddSingleton<IThemeService>(sp => sp.GetRequiredService<ThemeService>());
services.AddSingleton<Notifier>();
services.AddSingleton<INotifier>(sp => sp.GetRequiredService<Notifier>());
services.AddSingleton<BusyIndicator>();
services.AddSingleton<IBusyIndicator>(sp => sp.GetRequiredService<BusyIndicator>());
services.AddSingleton<OperationsService>();
services.AddSingleton<IOperations>(sp => sp.GetRequiredService<OperationsService>());
services.AddSingleton<MenuBadgeService>();
services.AddSingleton<IMenuBadges>(sp => sp.GetRequiredService<MenuBadgeService>());
services.AddSingleton<CreateWindowService>();
services.AddSingleton<ICreateWindows>(sp => sp.GetRequiredService<CreateWindowService>());
services.AddSingleton<HelpService>();
services.AddSingleton<IHelp>(sp => sp.GetRequiredService<HelpService>());
services.AddSingleton<PrintService>();
services.AddSingleton<IPrintService>(sp => sp.GetRequiredService<PrintService>());
services.AddSingleton<UiStateService>();
services.AddSingleton<IUiState>(sp => sp.GetRequiredService<UiStateService>());
services.AddSingleton<ListAppearanceService>();
services.AddSingleton<IListAppearance>(sp => sp.GetRequiredService<ListAppearanceService>());
services.AddSingleton<DocumentTypesService>();
services.AddSingleton<IDocumentTypes>(sp => sp.GetRequiredService<DocumentTypesService>());
services.AddSingleton<IRealtimeConnections, RealtimeConnections>();
services.AddSingleton<IShellParts, ShellParts>();
services.AddSingleton<ChangelogNotice>();
services.AddSingleton<CompanyBranding>();
services.AddSingleton<OperatorClient>();
services.AddSingleton<INavigationTrail, NavigationTrail>();
services.AddSingleton<IWorkContext, WorkContext>();
services.AddSingleton<DictionaryCache>();

// The shell's own menu: the groups the plugins fill, and the core administration pages.
services.AddMenuGroup(new MenuGroupDefinition(Extensibility.CatalogMenuGroup, "Menu.Catalog", 10));
services.AddMenuGroup(new MenuGroupDefinition(Extensibility.SalesMenuGroup, "Menu.Sales", 20));
services.AddMenuGroup(new MenuGroupDefinition(Extensibility.InventoryMenuGroup, "Menu.Inventory", 30));
services.AddMenuGroup(new MenuGroupDefinition(Extensibility.AdministrationMenuGroup, "Menu.Administration", 100));
// Each tuple becomes one Administration item. PluginSettings passes a null permission, unlike the
// others.
foreach (var (title, href, order, permission) in new (string, string, int, string?)[]
{
    ("Company.Title", "admin/company", 10, "core.company.manage"),
    ("MenuOrder.Title", "admin/menu-order", 12, "core.company.manage"),
    ("Users.Title", "admin/users", 20, "core.users.manage"),
    ("Groups.Title", "admin/groups", 22, "core.users.manage"),
    ("Roles.Title", "admin/roles", 24, "core.roles.manage"),
    ("DashboardAdmin.Title", "admin/dashboard", 30, "core.dashboard.manage"),
    ("Dictionaries.Title", "admin/dictionaries", 40, "core.dictionaries.manage"),
    ("Documents.Title", "admin/documents", 42, "core.documents.manage"),
    ("ExchangeRates.Title", "admin/exchange-rates", 44, "core.exchange_rates.view"),
    ("Views.Title", "admin/views", 50, "core.views.manage"),
    ("Views.MyTitle", "views/mine", 52, "core.views.customize"),
    ("Printing.Title", "admin/printing", 54, "core.print.manage"),
    ("Notifications.Title", "admin/notifications", 60, "core.notifications.manage"),
    ("Jobs.Title", "admin/jobs", 80, "core.jobs.manage"),
    ("Logs.Title", "admin/logs", 82, "core.logs.view"),
    ("Plugins.Title", "admin/plugins", 90, "core.plugins.manage"),
    ("PluginSettings.Title", "admin/plugin-settings", 92, null),
    ("License.Title", "admin/license", 95, "core.license.view"),
})
    services.AddMenuItem(new MenuItemDefinition(Extensibility.AdministrationMenuGroup, title, href, order, permission));

// The enabled plugins configure the same container before it is built; the shell's own texts
// come after theirs, so the shell's wording wins where both define a key.
services.AddSingleton(await ClientPluginLoader.LoadAsync(http, services));
services.AddLocalizationResources(typeof(App).Assembly);

// Built only after the plugins have registered. Culture, seeded with config.Language, and then
// theme are awaited on the built container before RunAsync, so the first render already uses them.
var host = builder.Build();
await host.Services.GetRequiredService<CultureService>().InitializeAsync(config.Language);
await host.Services.GetRequiredService<ThemeService>().InitializeAsync();
await host.RunAsync();
