/*
 * Loads the current maintenance announcement when the page opens, then lets the operator announce
 * a window from a start time, a length in minutes and a note, or cancel the current one. Every
 * server call goes through RunAsync, which sets the busy flag, clears the previous error and keeps
 * an ApiException message for display.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using Syncfusion.Blazor.Buttons;
using Syncfusion.Blazor.Calendars;
using Syncfusion.Blazor.Inputs;
using PrileNix.Client.Services;
using PrileNix.Contracts.Client;
using PrileNix.Contracts.Licensing;

namespace PrileNix.Client.Pages;

/// <summary>
/// Operator console for the maintenance announcement: who announced a maintenance window,
/// and the form to announce or cancel one.
/// </summary>
public partial class OperatorMaintenance : ComponentBase
{
    [Inject] private OperatorClient Operators { get; set; } = null!;
    [Inject] private IStringLocalizer L { get; set; } = null!;

    private MaintenanceDto? _current;
    /// <summary>
    /// Defaults to tomorrow at 20:00 local time: Date truncates to midnight, then one day and
    /// twenty hours are added.
    /// </summary>
    private DateTime _from = DateTime.Now.Date.AddDays(1).AddHours(20);
    private int _minutes = 30;
    private string? _note;
    private bool _busy;
    private string? _error;

    /// <inheritdoc />
    protected override Task OnInitializedAsync() => RunAsync(async () => _current = await Operators.GetMaintenanceAsync());

    private Task AnnounceAsync() => RunAsync(async () =>
        _current = await Operators.AnnounceMaintenanceAsync(new AnnounceMaintenanceRequest
        {
            From = new DateTimeOffset(_from),
            Minutes = _minutes,
            Note = _note,
        }));

    private Task CancelAsync() => RunAsync(async () =>
    {
        await Operators.CancelMaintenanceAsync();
        // Cleared only after the cancel call returns; if it throws, RunAsync catches the error and
        // the old announcement stays shown.
        _current = null;
    });

    private async Task RunAsync(Func<Task> action)
    {
        _busy = true;
        _error = null;
        try
        {
            await action();
        }
        catch (ApiException ex)
        {
            // Only ApiException is caught; any other exception propagates, though finally still
            // resets the busy flag.
            _error = ex.Message;
        }
        finally
        {
            _busy = false;
        }
    }
}
