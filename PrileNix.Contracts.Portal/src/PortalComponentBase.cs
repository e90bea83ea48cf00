using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;

namespace PrileNix.Contracts.Portal;

/// <summary>
/// Base for portal pages: keeps the busy/error state and the error rendering
/// in one place so each page stays about its own lookup.
/// </summary>
public abstract class PortalComponentBase : ComponentBase
{
    [Inject] protected IStringLocalizer L { get; set; } = default!;
    [Inject] protected IPortalApi Api { get; set; } = default!;
    [Inject] protected IPortalSession Session { get; set; } = default!;
    [Inject] protected NavigationManager Navigation { get; set; } = default!;

    protected string? Error { get; set; }
    protected bool Busy { get; set; }

    /// <summary>
    /// Returns false with Error set only for PortalApiException. Other exceptions propagate, but
    /// Busy is still cleared.
    /// </summary>
    protected async Task<bool> TryAsync(Func<Task> operation)
    {
        Error = null;
        Busy = true;

        try
        {
            await operation();
            return true;
        }
        catch (PortalApiException e)
        {
            // Field messages are merged and deduplicated. Two fields both saying "Required." add
            // it once.
            var detail = e.Error.Errors is { Count: > 0 } errors
                ? " " + string.Join(" ", errors.Values.SelectMany(v => v).Distinct())
                : "";
            Error = e.Error.Message + detail;
            return false;
        }
        finally
        {
            Busy = false;
        }
    }

    /// <summary>
    /// Uses the current culture: 1234.5 becomes "1,234.50" under en-US.
    /// </summary>
    protected string Money(decimal value) => value.ToString("N2");
}
