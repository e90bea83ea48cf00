/*
 * Admin page for exchange rates. On initialization it builds the ribbon and row actions and loads
 * the latest rates; after that, dialogs open on demand to edit a single rate or to fetch rates for
 * a date range. Saving sends a PUT or a POST depending on the id captured when the edit dialog
 * opened. Fetching posts a date range and reports the number of tables and saved rates. Every
 * successful change ends in RefreshAsync, and each dialog flag is cleared only after its call
 * succeeds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Syncfusion.Blazor.Popups;
using PrileNix.Contracts.Client;
using PrileNix.Contracts.Client.Lists;
using PrileNix.Contracts.Dictionaries;
using PrileNix.Contracts.Lists;
using PrileNix.Contracts.Localization;

namespace PrileNix.Client.Pages.Admin;

/// <summary>
/// Kursy walut: najnowsze kursy, pobieranie tabel kursów za okres i ręczny wpis kursu.
/// </summary>
public partial class ExchangeRates : PluginComponentBase
{
    private IReadOnlyList<RibbonAction> _ribbon = [];
    private IReadOnlyList<ListAction<ListRow>> _actions = [];

    /// <summary>
    /// Stays null until the markup assigns it; RefreshAsync skips the grid while it is null.
    /// </summary>
    private ConfigurableGrid? _grid;

    private List<LatestExchangeRateDto> _latest = [];
    private List<CurrencyDto> _currencies = [];

    private bool _editOpen;
    private bool _rangeOpen;
    /// <summary>
    /// Set by OpenAsync and read by SaveAsync: a value means PUT to that rate, null means POST of a
    /// new rate.
    /// </summary>
    private Guid? _editId;
    private SaveExchangeRateRequest _edit = new();
    private FetchExchangeRatesRequest _range = new();

    protected override async Task OnInitializedAsync()
    {
        _ribbon =
        [
            RibbonAction.Create(
                "core.exchange-rates.new",
                "ExchangeRates.New",
                () => OpenAsync(null),
                "core.exchange_rates.manage"),
            new RibbonAction
            {
                Key        = "core.exchange-rates.fetch",
                LabelKey   = "ExchangeRates.FetchNew",
                Icon       = "e-icons e-download",
                Order      = 10,
                Permission = "core.exchange_rates.manage",
                Run        = FetchNewAsync,
            },
            new RibbonAction
            {
                Key        = "core.exchange-rates.fetch-range",
                LabelKey   = "ExchangeRates.FetchRange",
                Icon       = "e-icons e-download",
                Order      = 20,
                Permission = "core.exchange_rates.manage",
                Run        = OpenRange,
            },
        ];

        _actions =
        [
            new ListAction<ListRow>
            {
                // Both row actions are offered only when IsManual holds for the row.
                Key        = "core.exchange-rate.edit",
                LabelKey   = "Common.Edit",
                Icon       = "e-icons e-edit",
                Placement  = ListActionPlacement.Menu,
                Permission = "core.exchange_rates.manage",
                Order      = 10,
                When       = IsManual,
                Run        = row => OpenAsync(row.Id),
                Receiver   = this,
            },
            new ListAction<ListRow>
            {
                Key        = "core.exchange-rate.delete",
                LabelKey   = "Common.Delete",
                Icon       = "e-icons e-trash",
                Color      = ActionColor.Danger,
                Permission = "core.exchange_rates.manage",
                Order      = 90,
                ConfirmKey = "Common.DeleteConfirm",
                When       = IsManual,   // kursów z NBP nie usuwa się ręcznie
                Run        = DeleteAsync,
                Receiver   = this,
            },
        ];

        await LoadLatestAsync();
    }

    /// <summary>
    /// Always at least four decimals and at most six, e.g. 4.25 gives "4.2500" and 4.12345 gives
    /// "4.12345".
    /// </summary>
    private static string Format(decimal rate) => rate.ToString("0.0000##");

    private static bool IsManual(ListRow row) => row.Enum<ExchangeRateSource>("Source") == ExchangeRateSource.Manual;

    private Task LoadLatestAsync() => TryAsync(async () =>
        _latest = await Api.GetAsync<List<LatestExchangeRateDto>>("api/exchange-rates/latest"));

    private async Task OpenAsync(Guid? id)
    {
        await TryAsync(async () =>
        {
            var all        = await Api.GetAsync<List<CurrencyDto>>("api/dictionaries/currencies");
            // Only active currencies that are not the base currency are offered in the dialog.
            _currencies    = all.Where(c => c is { IsActive: true, IsBase: false }).ToList();

            // With an id the stored rate is loaded; otherwise a blank rate uses the first offered
            // currency, or an empty code if none is offered, dated today.
            _edit = id is { } rateId
                ? await Api.GetAsync<SaveExchangeRateRequest>($"api/exchange-rates/{rateId}")
                : new SaveExchangeRateRequest
                {
                    // Pierwsza dostępna waluta.
                    Currency = _currencies.FirstOrDefault()?.Code ?? "",
                    Date     = DateOnly.FromDateTime(DateTime.Today),
                };

            // These are set last, so a failed load leaves the dialog closed and the previous id
            // unchanged.
            _editId   = id;
            _editOpen = true;
        });
    }

    private Task OpenRange()
    {
        var today = DateOnly.FromDateTime(DateTime.Today);
        // The default range runs from 1 January of the current year through today.
        _range = new FetchExchangeRatesRequest
        {
            From = new DateOnly(today.Year, 1, 1),
            To   = today,
        };
        _rangeOpen = true;
        return Task.CompletedTask;
    }

    private async Task SaveAsync()
    {
        // TryAsync returns false on failure; the dialog then stays open with the entered values
        // and nothing is refreshed.
        if (!await TryAsync(() => _editId is { } id
                ? Api.PutAsync($"api/exchange-rates/{id}", _edit)
                : Api.PostAsync("api/exchange-rates", _edit), "Common.Saved"))
            return;

        _editOpen = false;
        await RefreshAsync();
    }

    private async Task DeleteAsync(ListRow row)
    {
        if (!await TryAsync(() => Api.DeleteAsync($"api/exchange-rates/{row.Id}"), "Common.Deleted")) return;
        await RefreshAsync();
    }

    private Task FetchNewAsync()
    {
        var today = DateOnly.FromDateTime(DateTime.Today);
        // Covers the 14 days before today plus today itself.
        return FetchAsync(new FetchExchangeRatesRequest { From = today.AddDays(-14), To = today });
    }

    private async Task FetchRangeAsync()
    {
        // The range dialog closes only after a successful fetch, so a failed request keeps the
        // chosen dates.
        if (await FetchAsync(_range))
            _rangeOpen = false;
    }

    private async Task<bool> FetchAsync(FetchExchangeRatesRequest request)
    {
        FetchExchangeRatesResult? result = null;
        // result is assigned inside the lambda and is read only after RunAsync reports success.
        var ok = await RunAsync(async () =>
            result = await Api.PostAsync<FetchExchangeRatesResult>("api/exchange-rates/fetch", request),
            "ExchangeRates.Fetching");
        if (!ok) return false;

        // The message receives the fetched table count and the saved rate count as its two
        // arguments.
        Notifier.Success(L["ExchangeRates.Fetched", result!.Tables, result.Saved]);
        await RefreshAsync();
        return true;
    }

    private async Task RefreshAsync()
    {
        // The latest-rates list is reloaded first, then the grid if it has been assigned.
        await LoadLatestAsync();
        if (_grid is not null)
            await _grid.RefreshAsync();
    }
}
