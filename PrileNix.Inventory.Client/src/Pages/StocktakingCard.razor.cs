/*
 * Blazor page for one stocktaking sheet, whose id comes from the route. When parameters are set it
 * checks the manage and approve permissions, then loads the sheet. Each action posts to an
 * endpoint under the sheet's API path and reloads the whole sheet once the post succeeds. The
 * actions are setting one line's count, importing a CSV, marking the sheet counted, approving and
 * cancelling. Visible filters the loaded lines for display, and _editing with _editQuantity hold
 * the single line being edited inline.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.JSInterop;
using PrileNix.Contracts.Client;
using PrileNix.Inventory.Contracts;
using Syncfusion.Blazor.Buttons;
using Syncfusion.Blazor.Inputs;

namespace PrileNix.Inventory.Client.Pages;

/// <summary>
/// Karta spisu z natury: import CSV, recznie wiersz po wierszu;
/// zatwierdzenie zaklada PW lub RW.
/// </summary>
[Authorize(Policy = "Permission:inventory.stock.view")]
[Route("/inventory/stocktakings/{Id:guid}")]
public partial class StocktakingCard : PluginComponentBase
{
    /// <summary>
    /// Null until the first load succeeds, so Active is false and Visible is empty.
    /// </summary>
    private StocktakingDto? _sheet;
    private ImportCountsResultDto? _import;
    private bool _canManage;
    private bool _canApprove;
    private bool _onlyDifferences;
    private bool _onlyUncounted;
    private string? _filter;
    /// <summary>
    /// Product id of the line in edit mode; null means no line is being edited.
    /// </summary>
    private Guid? _editing;
    private decimal _editQuantity;
    private bool _approving;
    private bool _uncountedAsZero;
    private bool _saving;

    /// <summary>Identyfikator arkusza z trasy.</summary>
    [Parameter]
    public Guid Id { get; set; }

    [Inject]
    private IJSRuntime JS { get; set; } = default!;

    [Inject]
    private IPrintService Print { get; set; } = default!;

    [Inject]
    private NavigationManager Navigation { get; set; } = default!;

    /// <summary>Arkusz otwarty lub policzony — mozna go jeszcze zmieniac.</summary>
    private bool Active => _sheet?.Status is StocktakingStatus.Open or StocktakingStatus.Counted;

    /// <summary>
    /// The three filters are combined with AND. With only-differences on, a null Difference counts
    /// as 0, so the line is hidden. The text filter matches code or name, ignoring case in the
    /// current culture.
    /// </summary>
    private IEnumerable<StocktakingLineDto> Visible => (_sheet?.Lines ?? [])
        .Where(l => !_onlyDifferences || l.Difference.GetValueOrDefault() != 0)
        .Where(l => !_onlyUncounted || l.CountedQuantity is null)
        .Where(l => string.IsNullOrWhiteSpace(_filter)
            || l.ProductCode.Contains(_filter, StringComparison.CurrentCultureIgnoreCase)
            || l.ProductName.Contains(_filter, StringComparison.CurrentCultureIgnoreCase));

    /// <inheritdoc />
    protected override async Task OnParametersSetAsync()
    {
        // Permissions are rechecked each time parameters are set, before the sheet is reloaded.
        _canManage = await HasPermissionAsync("inventory.stocktaking.manage");
        _canApprove = await HasPermissionAsync("inventory.stocktaking.approve");
        await LoadAsync();
    }

    /// <summary>
    /// _sheet is replaced only if GetAsync returns, so a failed load keeps the previous sheet.
    /// </summary>
    private Task LoadAsync() => TryAsync(async () =>
        _sheet = await Api.GetAsync<StocktakingDto>($"api/inventory/stocktakings/{Id}"));

    private void Edit(StocktakingLineDto line)
    {
        _editing = line.ProductId;
        // An uncounted line opens the editor at 0.
        _editQuantity = line.CountedQuantity ?? 0;
    }

    private async Task SetAsync(StocktakingLineDto line)
    {
        // CountMode.Set sends the edited quantity for the line. Edit mode closes only when the
        // post succeeds, so the typed value survives a failure.
        if (await TryAsync(() => Api.PostAsync<StocktakingLineDto>(
                $"api/inventory/stocktakings/{Id}/count",
                new CountRequest { ProductId = line.ProductId, Quantity = _editQuantity, Mode = CountMode.Set })))
        {
            _editing = null;
            await LoadAsync();
        }
    }

    private async Task ImportAsync(InputFileChangeEventArgs args)
    {
        // Files larger than 5 MiB make the stream throw; that is reported and nothing is imported.
        string content;
        try
        {
            using var reader = new StreamReader(args.File.OpenReadStream(5_242_880));
            content = await reader.ReadToEndAsync();
        }
        catch (IOException ex)
        {
            Notifier.Error(ex.Message);
            return;
        }
        // The import result stays in _import, and the sheet is reloaded only after a successful
        // post.
        if (await TryAsync(async () => _import = await Api.PostAsync<ImportCountsResultDto>(
            $"api/inventory/stocktakings/{Id}/import", new ImportCountsRequest(content))))
        {
            await LoadAsync();
        }
    }

    private async Task MarkCountedAsync(bool counted)
    {
        // The flag goes in the query string as lowercase true or false.
        if (await TryAsync(() => Api.PostAsync(
            $"api/inventory/stocktakings/{Id}/counted?value={(counted ? "true" : "false")}")))
        {
            await LoadAsync();
        }
    }

    private async Task ApproveAsync()
    {
        // The finally block clears _saving even if the call throws. _approving is cleared only on
        // success.
        _saving = true;
        try
        {
            if (await TryAsync(() => Api.PostAsync(
                $"api/inventory/stocktakings/{Id}/approve",
                new ApproveStocktakingRequest { UncountedAsZero = _uncountedAsZero }), "Inventory.Stocktaking.Approved"))
            {
                _approving = false;
                await LoadAsync();
            }
        }
        finally
        {
            _saving = false;
        }
    }

    private async Task CancelAsync()
    {
        // Short-circuit order: with no sheet there is no prompt, and declining the browser confirm
        // skips the cancel request.
        if (_sheet is not null && await JS.InvokeAsync<bool>(
                "confirm", L["Inventory.Stocktaking.CancelConfirm", _sheet.Number].Value)
            && await TryAsync(() => Api.PostAsync($"api/inventory/stocktakings/{Id}/cancel")))
        {
            await LoadAsync();
        }
    }
}
