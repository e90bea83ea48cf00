/*
 * Lets a caller await a product choice made elsewhere: PickAsync raises Requested and returns a
 * task that a later Complete call finishes with the pick or null.
 */
using System.Runtime.CompilerServices;
using System.Security.Claims;
using Microsoft.AspNetCore.Components.Authorization;
using PrileNix.Catalog.Contracts;

namespace PrileNix.Catalog.Client.Picker;

public sealed class ProductPicker(AuthenticationStateProvider authentication) : IProductPicker {
    internal event Action<ProductPickerOptions>? Requested;
    private TaskCompletionSource<ProductPick?>? _pending;

    public async Task<bool> IsAllowedAsync() => (await authentication.GetAuthenticationStateAsync()).User.HasClaim("permission", "catalog.products.view");

    public Task<ProductPick?> PickAsync(ProductPickerOptions options) {
        ArgumentNullException.ThrowIfNull(options);
        // A new request ends any earlier pending pick with null.
        Complete(null);
        Action<ProductPickerOptions>? requested = Requested;
        // Without a subscriber, the pick is null at once.
        if (requested is null) return Task.FromResult<ProductPick?>(null);
        // Continuations run asynchronously, not inline inside Complete.
        TaskCompletionSource<ProductPick?> pending = new(TaskCreationOptions.RunContinuationsAsynchronously);
        _pending = pending;
        requested(options);
        return pending.Task;
    }

    internal void Complete(ProductPick? pick) {
        TaskCompletionSource<ProductPick?>? pending = _pending;
        // Cleared first, so repeat Complete calls do nothing.
        _pending = null;
        pending?.TrySetResult(pick);
    }
}
