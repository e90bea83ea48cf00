using System.Collections.Generic;

namespace PrileNix.Contracts.Api;

/// <summary>
/// Client-side plugin descriptor – what client reads from
/// GET /api/plugins/client-manifest.
///
/// Client plugin = compiled .NET assembly (Blazor WebAssembly component + module),
/// loaded by the shell into the client process.
/// </summary>
/// <param name="Id">Plugin id (Code from PluginRegistration / folder name under /backend/Plugins)</param>
/// <param name="Version">Plugin version</param>
/// <param name="AssemblyUrls">
/// Relative URLs (ASP.NET Core static files) for every
/// compiled assembly that client needs to load (dependencies + the plugin's own assembly).
/// Client registers <c>PluginAssemblySettings</c> for all of them so that
/// script isolation finds their assets (dll / pdb / wasm).
/// </param>
/// <param name="EntryAssembly">Name of entry assembly – the one defining <c>IClientPlugin</c></param>
public sealed record ClientPluginDescriptor(
    string Id,
    string Version,
    IReadOnlyList<string> AssemblyUrls,
    string EntryAssembly
);
