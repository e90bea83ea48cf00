using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.WebAssembly.Hosting;
using Microsoft.Extensions.DependencyInjection;
using PrileNix.Contracts.Localization;
using PrileNix.Contracts.Plugins;
using PrileNix.Contracts.Portal;
using PrileNix.Portal;

var builder = WebAssemblyHostBuilder.CreateDefault(args);
builder.RootComponents.Add<App>("#app");
builder.RootComponents.Add<HeadOutlet>("head::after");

// The page's base is the app's path ("/portal/", or another portal app's), while the code calls
// api/… and public/… relative to the site root.
var baseAddress = new Uri(builder.HostEnvironment.BaseAddress);
var http = new HttpClient { BaseAddress = new Uri(baseAddress, "/") };
builder.Services.AddSingleton(http);

// Registered as an instance before the plugins, which read it through services.PortalApp().
var app = new PortalAppInfo(baseAddress.AbsolutePath.Trim('/'), baseAddress.AbsolutePath);
builder.Services.AddSingleton(app);
builder.Services.AddSingleton(PortalBranding.Portal);

// The core strings, then the portal's own; each plugin adds its own in Configure.
builder.Services.AddCatalogLocalization();
builder.Services.AddLocalizationResources(typeof(PluginManifest).Assembly);
builder.Services.AddLocalizationResources(typeof(App).Assembly);

builder.Services.AddSingleton<PortalCulture>();
builder.Services.AddSingleton<IPortalCulture>(sp => sp.GetRequiredService<PortalCulture>());
builder.Services.AddSingleton<PortalSessionStore>();
builder.Services.AddSingleton<IPortalSession>(sp => sp.GetRequiredService<PortalSessionStore>());
builder.Services.AddSingleton<IPortalApi, PortalApi>();

builder.Services.AddSingleton(await PortalPluginLoader.LoadAsync(http, app.Id, builder.Services));

var host = builder.Build();
// Both are read before the first render: the pages format with the culture and RequireSignIn asks
// for the session at once.
await host.Services.GetRequiredService<PortalCulture>().InitializeAsync(SupportedCultures.Default);
await host.Services.GetRequiredService<PortalSessionStore>().InitializeAsync();
await host.RunAsync();
