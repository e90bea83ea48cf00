/*
 * Dialog whose OpenAsync sets the open flag and forces an immediate re-render.
 */
using PrileNix.Contracts.Client;

namespace PrileNix.Finance.Client;

public partial class CostCategoriesDialog : PluginComponentBase
{
    private bool _open;

    public Task OpenAsync()
    {
        _open = true;
        StateHasChanged();
        return Task.CompletedTask;
    }
}
