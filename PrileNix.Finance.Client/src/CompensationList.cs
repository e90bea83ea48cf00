/*
 * Shows compensations in a ConfigurableGrid keyed "finance.compensations", limited by a fixed
 * filter built from CustomerId, and opens each row's CompensationView inline as the grid's detail
 * template. OnParametersSet builds the filter before rendering. BuildRenderTree passes that filter
 * and the detail template to the grid and captures the grid reference. The detail's OnDeleted
 * callback then uses that reference to refresh the grid.
 */
using System;
using System.Net.Http.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.Rendering;
using Syncfusion.Blazor.Grids;
using Microsoft.Extensions.Localization;
using Syncfusion.Blazor.Buttons;
using Syncfusion.Blazor.Inputs;
using Syncfusion.Blazor.Popups;
using Syncfusion.Blazor.DropDowns;
using Syncfusion.Blazor.Calendars;
using Syncfusion.Blazor.Charts;
using PrileNix.Contracts;
using PrileNix.Contracts.Client;
using PrileNix.Contracts.Client.Lists;
using PrileNix.Contracts.Lists;
using PrileNix.Contracts.Localization;
using PrileNix.Contracts.Security;
using PrileNix.Finance.Contracts;
using FluentValidation;

namespace PrileNix.Finance.Client;

/// <summary>Seznam zápočtů nad konfigurovatelnou mřížkou —
/// klik na řádek otevře CompensationView lokálně (bez navigace z pluginu).</summary>
public class CompensationList : PluginComponentBase
{
    private ListFilter? _filter;   // nastaví se v OnParametersSet
    private ConfigurableGrid? _grid;

    /// <summary>Zákaznický detail Zápočty jej předává — shodu s již
    /// nastaveným fixním filtrem ignorujeme (filtr se znovu nenastaví).</summary>
    [Parameter]
    public Guid? CustomerId { get; set; }
    /// <summary>
    /// Customer the current _filter was built for, compared with CustomerId to decide whether the
    /// filter must be rebuilt.
    /// </summary>
    private Guid? _customer;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<ConfigurableGrid>(0);
        builder.AddComponentParameter(1, "ListKey", "finance.compensations");
        builder.AddComponentParameter(2, "FixedFilter", _filter);
        builder.AddComponentParameter(3, "DetailTemplate", Detail);
        // RefreshAsync needs this reference, and it stays null until the grid has rendered.
        builder.AddComponentReferenceCapture(4, grid => _grid = (ConfigurableGrid)grid);
        builder.CloseComponent();
    }

    protected override void OnParametersSet()
    {
        // The first call always builds the filter because _filter is still null, even when
        // CustomerId is null. After that a new instance is made only when CustomerId changes, for
        // example from null to a Guid, so otherwise the grid keeps getting the same filter object.
        if (_filter is not null && _customer == CustomerId) return;
        _customer = CustomerId;
        _filter = ListFilters.OfCustomer(CustomerId);
    }

    private RenderFragment<ListRow> Detail => row => builder =>
    {
        builder.OpenComponent<CompensationView>(0);
        builder.AddComponentParameter(1, "CompensationId", row.Id);
        // Deleting the compensation in the detail refreshes the grid through RefreshAsync.
        builder.AddComponentParameter(2, "OnDeleted", EventCallback.Factory.Create(this, RefreshAsync));
        builder.CloseComponent();
    };

    /// <summary>
    /// Returns a completed task when no grid has been captured yet, so the callback never awaits
    /// null.
    /// </summary>
    private Task RefreshAsync() => _grid?.RefreshAsync() ?? Task.CompletedTask;
}
