/*
 * The page loads a stocktaking sheet by its Id and posts one count per scanned code, taken either
 * from a text field that a keyboard-wedge scanner types into or from a JS camera scanner that
 * calls back into OnBarcode. Both paths end in CountAsync, which the _busy flag keeps to one
 * request at a time. After a successful count it resets the inputs to their defaults and reloads
 * the sheet. The camera's .NET reference is created once and kept across toggles, and DisposeAsync
 * stops a running scanner and releases that reference.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Syncfusion.Blazor.DropDowns;
using Syncfusion.Blazor.Inputs;
using Syncfusion.Blazor.Buttons;
using PrileNix.Contracts.Client;
using PrileNix.Inventory.Contracts;

namespace PrileNix.Inventory.Client.Pages;

/// <summary>The stocktake counting screen: keyboard-wedge scanner or camera, quantity, mode.</summary>
[Authorize(Policy = "Permission:inventory.stocktaking.manage")]
[Route("/inventory/stocktakings/{Id:guid}/count")]
public partial class StocktakingCount : PluginComponentBase, IAsyncDisposable
{
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;

    [Parameter] public Guid Id { get; set; }

    private StocktakingDto? _sheet;
    private StocktakingLineDto? _last;

    /// <summary>The keep-focus target — the field is focused on first render and after each count.</summary>
    private SfTextBox? _codeBox;
    private string? _code;
    /// <summary>
    /// Defaults to 1 and is set back to 1 after each successful count, so a plain scan counts a
    /// single unit.
    /// </summary>
    private decimal _quantity = 1;
    private CountMode _mode = CountMode.Add;
    private List<SelectOption<CountMode>> _modes = [];

    private bool _busy;

    // ---- camera fallback ----
    private bool _camera;
    private string? _cameraError;

    /// <summary>Created when the camera is first started — the scanner invokes it from JS against this instance.</summary>
    private DotNetObjectReference<StocktakingCount>? _self;

    private string? _error;

    protected override async Task OnInitializedAsync()
    {
        _modes = Enum.GetValues<CountMode>()
            .Select(m => new SelectOption<CountMode>(m, L["Enum.CountMode." + m]))
            .ToList();

        await LoadAsync();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Focus happens only on the first render; after that, CountAsync refocuses the field
        // itself.
        if (firstRender && _codeBox is not null) await _codeBox.FocusAsync();
    }

    private Task LoadAsync() => TryAsync(async () =>
        _sheet = await Api.GetAsync<StocktakingDto>($"api/inventory/stocktakings/{Id}"), null);

    private async Task OnKeyAsync(KeyboardEventArgs args)
    {
        // A wedge scanner types the code and then Enter.
        if (args.Key == "Enter")
        {
            // Waits 50 ms before counting, leaving a short gap between the Enter key and reading
            // _code.
            await Task.Delay(50);
            await CountAsync();
        }
    }

    private async Task CountAsync()
    {
        // A blank code or a request still in flight returns early, without refocusing the field.
        if (string.IsNullOrWhiteSpace(_code) || _busy) return;

        _busy = true;
        _error = null;
        try
        {
            _last = await Api.PostAsync<StocktakingLineDto>($"api/inventory/stocktakings/{Id}/count",
                new CountRequest { Code = _code!.Trim(), Quantity = _quantity, Mode = _mode });

            // Inputs are reset only after a successful post; on an ApiException the code, quantity
            // and mode stay so the user can retry.
            _code = null;
            _quantity = 1;
            _mode = CountMode.Add;
            await LoadAsync();
        }
        catch (ApiException ex)
        {
            _error = ex.Message;
        }
        finally
        {
            _busy = false;
        }

        // Refocuses after both success and an ApiException, so the next wedge scan lands in the
        // field.
        if (_codeBox is not null) await _codeBox.FocusAsync();
    }

    private async Task ToggleCameraAsync()
    {
        _cameraError = null;

        if (_camera)
        {
            await JS.InvokeVoidAsync("prilenix.stopBarcodeScan");
            _camera = false;
            return;
        }

        // Reuses the reference on later starts, so each toggle does not create a new one.
        _self ??= DotNetObjectReference.Create(this);

        try
        {
            // A false result marks the camera as unsupported rather than failed.
            _camera = await JS.InvokeAsync<bool>("prilenix.startBarcodeScanById", "stocktaking-camera", _self);

            if (!_camera) _cameraError = L["Inventory.Stocktaking.CameraUnsupported"];
        }
        catch (JSException ex)
        {
            _cameraError = L["Inventory.Stocktaking.CameraFailed", ex.Message];
        }
    }

    /// <summary>Called back from the camera scanner with a decoded code.</summary>
    [JSInvokable]
    public async Task OnBarcode(string code)
    {
        _code = code;
        await CountAsync();
        // Needed because this call comes from JS, not from a Blazor UI event, so no re-render
        // would follow on its own.
        StateHasChanged();
    }

    public async ValueTask DisposeAsync()
    {
        if (_camera)
        {
            // The circuit may already be disconnected during disposal, so that case is ignored.
            try { await JS.InvokeVoidAsync("prilenix.stopBarcodeScan"); }
            catch (JSDisconnectedException) { /* circuit is gone */ }
        }

        _self?.Dispose();
    }
}
