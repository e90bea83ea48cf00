using Microsoft.AspNetCore.Components;
using PrileNix.Contracts.Client;

namespace PrileNix.Sales.Client;

/// <summary>Shows the current point of sale, or a selector when the user has several.</summary>
public partial class PointOfSaleSelector : PluginComponentBase
{
    /// <summary>Point of sale selection logic.</summary>
    [Inject] private CurrentPointOfSale Points { get; set; } = null!;

    /// <inheritdoc />
    protected override async Task OnInitializedAsync()
    {
        // Subscribe before loading, so a change raised while the load runs still re-renders this
        // component.
        Points.Changed += OnChanged;
        await Points.EnsureLoadedAsync();
    }

    /// <summary>Re-renders whenever the point of sale root reports a change.</summary>
    private void OnChanged() => _ = InvokeAsync(async () =>
    {
        await Points.EnsureLoadedAsync();
        StateHasChanged();
    });

    /// <inheritdoc />
    protected override void Dispose(bool disposing)
    {
        // Unsubscribe, or the injected service keeps calling back into a disposed component.
        Points.Changed -= OnChanged;
    }
}
