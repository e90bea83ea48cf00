using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.JSInterop;
using PrileNix.Contracts.Client;
using PrileNix.Sales.Contracts;

namespace PrileNix.Sales.Client;

/// <summary>The point of sale every operation relates to — chosen from the banner and flowing to the
/// server through the point-of-sale request header. The remembered choice is restored while it is still
/// available; otherwise the first available point is selected. A change of authentication clears it.</summary>
public sealed class CurrentPointOfSale
{
    private const string StorageKey = "prilenix.pointOfSale";

    private readonly IApiClient api;
    private readonly IJSRuntime js;
    private readonly PointOfSaleRequestHeader header;
    private readonly IWorkContext work;

    /// <summary>
    /// The cached load is shared by concurrent EnsureLoadedAsync callers. Only Reset clears it, so
    /// a failed read is not retried until Reset or Reload.
    /// </summary>
    private Task? _loading;

    public CurrentPointOfSale(IApiClient api, IJSRuntime js, AuthenticationStateProvider authentication,
        PointOfSaleRequestHeader header, IWorkContext work)
    {
        this.api = api;
        this.js = js;
        this.header = header;
        this.work = work;
        // A sign-in or sign-out drops the list and the choice, so the next EnsureLoadedAsync reads
        // them again for the new user.
        authentication.AuthenticationStateChanged += _ =>
        {
            Reset();
            Changed?.Invoke();
        };
    }

    public IReadOnlyList<MyPointOfSaleDto> Available { get; private set; } = [];

    public MyPointOfSaleDto? Current
    {
        get => field;
        private set
        {
            // Compared by Id, so a re-read DTO for the same point does not notify the work
            // context. The header is still set every time.
            var changed = field?.Id != value?.Id;
            field = value;
            header.Id = value?.Id;
            if (changed) work.NotifyChanged();
        }
    }

    /// <summary>Whether the holder's list has been read.</summary>
    public bool Loaded { get; private set; }

    public event Action? Changed;

    public Task EnsureLoadedAsync() => _loading ??= LoadAsync();

    public async Task SelectAsync(Guid id)
    {
        // An id missing from Available keeps the current choice, and that choice is written back
        // to storage.
        Current = Available.FirstOrDefault(p => p.Id == id) ?? Current;
        // Storage failures are ignored, so the choice still applies for this session.
        try { await js.InvokeVoidAsync("localStorage.setItem", StorageKey, Current?.Id.ToString() ?? ""); }
        catch (JSException) { }
        Changed?.Invoke();
    }

    /// <summary>Re-reads the holder's list before the next choice.</summary>
    public void Reload()
    {
        Reset();
        Changed?.Invoke();
    }

    public void Reset()
    {
        _loading = null;
        Loaded = false;
        Available = [];
        Current = null;
    }

    private async Task LoadAsync()
    {
        try
        {
            Available = await api.GetAsync<List<MyPointOfSaleDto>>("api/sales/points-of-sale/mine");
            // Stays false when the read fails. Available is then empty and Current becomes null,
            // which removes the header.
            Loaded = true;
        }
        catch (ApiException) { Available = []; }

        string? remembered = null;
        try { remembered = await js.InvokeAsync<string?>("localStorage.getItem", StorageKey); }
        catch (JSException) { }
        // The remembered choice wins when it is still assigned; otherwise the first point becomes the default.
        Current = Available.FirstOrDefault(p => p.Id.ToString() == remembered) ?? Available.FirstOrDefault();
        Changed?.Invoke();
    }
}

/// <summary>Stamps the chosen point on every client request. Set by the shell-shared <see cref="CurrentPointOfSale"/>.</summary>
public sealed class PointOfSaleRequestHeader : IApiRequestHeaders
{
    public Guid? Id { get; set; }

    public IEnumerable<KeyValuePair<string, string>> Get()
        => Id is { } id ? [new KeyValuePair<string, string>("X-Point-Of-Sale", id.ToString())] : [];
}
