/*
 * Admin page that shows the company's current service access and grants it for a chosen number of
 * hours. After each grant it fetches the access state again, so the page shows what the server now
 * holds.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Syncfusion.Blazor.Buttons;
using Syncfusion.Blazor.Inputs;
using PrileNix.Contracts.Api;
using PrileNix.Contracts.Client;

namespace PrileNix.Client.Pages.Admin;

using System.Net.Http.Json;

/// <summary>Company break-glass: grant an engineer service access that expires by itself.</summary>
public partial class ServiceAccess : PluginComponentBase
{
    private ServiceAccessDto? _access;
    /// <summary>
    /// This is the default duration offered before the user changes it.
    /// </summary>
    private int _hours = 4;
    private bool _busy;

    protected override Task OnInitializedAsync() =>
        TryAsync(async () => _access = await Api.GetAsync<ServiceAccessDto>("api/admin/company/service-access"));

    private async Task SetAsync(int hours)
    {
        _busy = true;
        try
        {
            await TryAsync(async () =>
            {
                await Api.PutAsync("api/admin/company/service-access", new GrantServiceAccessRequest { Hours = hours });
                _access = await Api.GetAsync<ServiceAccessDto>("api/admin/company/service-access");
            }, "Common.Saved");
        }
        finally { _busy = false; }
    }
}
