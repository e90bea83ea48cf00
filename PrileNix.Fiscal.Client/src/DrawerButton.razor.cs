using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Syncfusion.Blazor.Buttons;
using Syncfusion.Blazor.SplitButtons;
using PrileNix.Contracts.Client;
using PrileNix.Contracts.Localization;
using PrileNix.Fiscal.Contracts;

namespace PrileNix.Fiscal.Client;

/// <summary>
/// The actions-bar drawer kick — one drawer is a plain button, several get a picker.
/// </summary>
public partial class DrawerButton : PluginComponentBase
{
    /// <summary>
    /// An empty list renders no button, and the list stays empty when loading fails.
    /// </summary>
    private List<FiscalDrawerDto> _drawers = [];
    private bool _busy;

    protected override async Task OnInitializedAsync()
    {
        try
        {
            _drawers = await Api.GetAsync<List<FiscalDrawerDto>>("api/fiscal/drawers");
        }
        catch (ApiException)
        {
            // The actions bar is shared with every other module and plugin — a fiscal failure
            // must not break the whole bar; the button is simply absent.
        }
    }

    private Task SelectedAsync(MenuEventArgs args)
    {
        // Menu item ids are the printer ids as text, as set in the markup; an id matching no
        // drawer does nothing.
        var drawer = _drawers.FirstOrDefault(d => d.PrinterId.ToString() == args.Item.Id);
        return drawer is null ? Task.CompletedTask : OpenAsync(drawer);
    }

    private async Task OpenAsync(FiscalDrawerDto drawer)
    {
        _busy = true;
        try
        {
            FiscalJobDto? job = null;
            if (await RunAsync(async () => job = await Api.PostAsync<FiscalJobDto>($"api/fiscal/printers/{drawer.PrinterId}/drawer"),
                    "Fiscal.Busy.Printing") && job is not null)
            {
                // Any other status reports the server's error, or the status name when none is
                // given.
                if (job.Status == FiscalJobStatus.Printed)
                    Notifier.Success(L["Fiscal.DrawerOpened"]);
                else
                    Notifier.Error(job.LastError ?? L.Enum(job.Status));
            }
        }
        finally
        {
            _busy = false;
        }
    }
}
