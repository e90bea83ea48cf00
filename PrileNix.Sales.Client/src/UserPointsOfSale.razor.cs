using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using PrileNix.Contracts.Client;
using PrileNix.Sales.Contracts;

namespace PrileNix.Sales.Client;

/// <summary>
/// The points of sale of a user, loaded from and saved to <c>api/sales/points-of-sale/of-user/{id}</c>.
/// A default one can be chosen only when more than one point of sale is chosen.
/// </summary>
public partial class UserPointsOfSale : PluginComponentBase
{
    private List<PointOfSaleDto> _points = [];
    private Guid[] _chosen = [];
    private Guid? _default;
    private Guid _loaded;
    private bool _busy;

    [Parameter]
    public Guid UserId { get; set; }

    protected override async Task OnParametersSetAsync()
    {
        // Loads only when the user changes, so a re-render with the same user keeps the unsaved
        // picks.
        if (_loaded == UserId)
        {
            return;
        }

        // Set before loading, so a failed load is not retried until another user is given.
        _loaded = UserId;

        await TryAsync(async () =>
        {
            List<PointOfSaleDto> points = await Api.GetAsync<List<PointOfSaleDto>>("api/sales/points-of-sale");
            UserPointsOfSaleDto own = await Api.GetAsync<UserPointsOfSaleDto>($"api/sales/points-of-sale/of-user/{UserId}");

            // The active ones, plus the ones this user already has, even if later deactivated.
            _points = points.Where(p => p.IsActive || own.PointIds.Contains(p.Id)).ToList();
            _chosen = own.PointIds.ToArray();
            _default = own.DefaultId;
        });
    }

    /// <summary>Keeps the default one only while it is still one of the chosen.</summary>
    private void ChangePoints(Guid[]? chosen)
    {
        // A cleared field can give null; an empty array keeps the Length checks valid.
        _chosen = chosen ?? [];

        if (_default is { } d && !Array.Exists(_chosen, c => c == d))
        {
            _default = null;
        }
    }

    private async Task SaveAsync()
    {
        // Disables the save button so a second click cannot send another PUT meanwhile.
        _busy = true;

        try
        {
            SaveUserPointsOfSaleRequest request = new()
            {
                PointIds = [.. _chosen],

                // A single one is the default by itself, whatever else was left in the field.
                DefaultId = _chosen.Length == 1 ? _chosen[0] : _default,
            };

            if (await TryAsync(() => Api.PutAsync($"api/sales/points-of-sale/of-user/{UserId}", request), "Common.Saved"))
            {
                Current.Reload();
            }
        }
        finally
        {
            // Runs even if the save throws, so the button does not stay disabled.
            _busy = false;
        }
    }

    [Inject]
    private CurrentPointOfSale Current { get; set; } = null!;
}
