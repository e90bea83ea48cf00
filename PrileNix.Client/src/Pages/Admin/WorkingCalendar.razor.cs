/*
 * Shows one year's working calendar from the admin API and lets the page step between years, add a
 * named day off or remove one. Loads pass a null message key to TryAsync, while saves and deletes
 * pass a message key and reload only when TryAsync returns true.
 */
using System.Net.Http.Json;
using Microsoft.AspNetCore.Components;
using Syncfusion.Blazor.Buttons;
using Syncfusion.Blazor.Calendars;
using Syncfusion.Blazor.Inputs;
using PrileNix.Contracts.Client;
using PrileNix.Contracts.Settings;

namespace PrileNix.Client.Pages.Admin;

public partial class WorkingCalendar : PluginComponentBase
{
    private int _year = DateTime.Today.Year;
    private WorkingCalendarDto? _calendar;
    private DateOnly? _newDate;
    private string? _newName;

    protected override Task OnInitializedAsync() => LoadAsync();

    private Task LoadAsync() => TryAsync(async () =>
    {
        _calendar = await Api.GetAsync<WorkingCalendarDto>($"api/admin/calendar/{_year}");
    }, null);

    private Task ChangeYearAsync(int delta)
    {
        // A delta of -1 turns 2025 into 2024, and the reload then fetches that year.
        _year += delta;
        return LoadAsync();
    }

    private async Task AddAsync()
    {
        // With no date picked, nothing is sent.
        if (_newDate is not { } date)
        {
            return;
        }

        if (await TryAsync(() => Api.PutAsync($"api/admin/calendar/days-off/{date:yyyy-MM-dd}",
            new DayOffDto(date, _newName!.Trim())), "Common.Saved"))
        {
            _newDate = null;
            _newName = null;
            // Switching to the saved date's year makes the reload show the new day even if another
            // year was on screen.
            _year = date.Year;
            await LoadAsync();
        }
    }

    private async Task RemoveAsync(DayOffDto day)
    {
        if (await TryAsync(() => Api.DeleteAsync($"api/admin/calendar/days-off/{day.Date:yyyy-MM-dd}"), "Common.Deleted"))
        {
            await LoadAsync();
        }
    }
}
