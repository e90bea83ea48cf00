using System.Text.Json;
using Microsoft.JSInterop;
using PrileNix.Contracts.Api;
using PrileNix.Contracts.Portal;

namespace PrileNix.Portal;

/// <summary>
/// The customer's session, kept in the browser's local storage per portal app so that a reload
/// (a language change, a forced navigation) keeps it. An expired session counts as signed out.
/// </summary>
public sealed class PortalSessionStore(IJSRuntime js, PortalAppInfo app) : IPortalSession
{
    private string StorageKey => $"tfcPortal.{app.Id}.session";

    public PortalSession? Current { get; private set; }

    public bool IsSignedIn => Current is { } session && session.ExpiresAt > DateTimeOffset.UtcNow;

    public event Action? Changed;

    public async Task InitializeAsync()
    {
        string? stored = await js.InvokeAsync<string?>("localStorage.getItem", StorageKey);
        try
        {
            Current = stored is null ? null : JsonSerializer.Deserialize<PortalSession>(stored, ApiJson.Options);
        }
        catch (JsonException)
        {
            Current = null;
        }
    }

    public async Task SetAsync(PortalSession? session)
    {
        Current = session;
        if (session is null)
            await js.InvokeVoidAsync("localStorage.removeItem", StorageKey);
        else
            await js.InvokeVoidAsync("localStorage.setItem", StorageKey, JsonSerializer.Serialize(session, ApiJson.Options));
        Changed?.Invoke();
    }
}
