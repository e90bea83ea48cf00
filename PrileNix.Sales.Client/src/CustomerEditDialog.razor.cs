using System.Text.Json;
using Microsoft.AspNetCore.Components;
using Syncfusion.Blazor.Buttons;
using PrileNix.Contracts.Api;
using PrileNix.Contracts.Client;
using PrileNix.Contracts.Client.Forms;
using PrileNix.Sales.Contracts;

namespace PrileNix.Sales.Client;

/// <summary>
/// The customer editor as a DIALOG launched from inside the customers grid, so it returns to
/// the grid instead of leaving the host shell.
///
/// This is deliberately not a second full-page editor: the client analogue of the API's
/// <c>CustomerEditor</c>. The grid (<c>CustomersPage</c>) opens it with the row to edit and
/// reloads on <c>OnSaved</c>. It hosts the dialog plus the plugin slot.
///
/// The PORTAL GRANTS are deliberately NOT part of this form: they are account objects with
/// their own 2FA, activation and reset. They live in <c>CustomerPortal</c>, rendered by the
/// grid's detail section for the expanded row.
/// </summary>
public partial class CustomerEditDialog : PluginComponentBase
{
    /// <summary>
    /// The form and the registry plugins both edit this same object in place, so Open replaces it
    /// rather than clearing it.
    /// </summary>
    AppDialog _dialog = null!;

    SaveCustomerRequest _model = new();
    Guid? _editingId;

    // The snapshot has to be in place before the dialog opens, so it is taken inside the
    // open call.
    string _snapshot = "";
    bool _dialogOpen;

    /// <summary>
    /// Asks for a confirmation before a dirty close. Compares the serialized model against
    /// the snapshot taken when the dialog was opened.
    /// </summary>
    bool HasChanges() => _dialogOpen
        && JsonSerializer.Serialize(_model, ApiJson.Options) != _snapshot;

    /// <summary>Called by the grid with the row to edit, or nothing to create.</summary>
    public void Open(CustomerDto? customer = null)
    {
        // A null id means create mode. It picks the title, shows the plugin slot, and chooses POST
        // over PUT.
        _editingId = customer?.Id;
        _model = customer is null ? new SaveCustomerRequest() : SaveCustomerRequest.From(customer);
        // Snapshot the loaded values so the confirmation can tell 'untouched' from 'dirty'.
        _snapshot = JsonSerializer.Serialize(_model, ApiJson.Options);

        _dialogOpen = true;
        // Open is called by the grid, not from an event in this component, so this component would
        // not re-render on its own.
        StateHasChanged();
    }

    /// <summary>
    /// Fires after a successful save so the grid can reload and repaint the row. Declared here
    /// because the component that calls <c>OnSaved.InvokeAsync</c> is the one that declares
    /// the parameter.
    /// </summary>
    [Parameter] public EventCallback<(Guid Id, string Name, bool IsNew)> OnSaved { get; set; }

    async Task SaveAsync()
    {
        // Guid.Empty is only a placeholder for a new customer. The POST callback overwrites it
        // with the created id, and OnSaved only sees it after a successful save.
        var id = _editingId ?? Guid.Empty;
        var isNew = _editingId is null;

        bool ok;
        if (isNew)
        {
            ok = await TryAsync(async () =>
            {
                var created = await Api.PostAsync<CreatedResponse>("api/sales/customers", _model);
                id = created.Id;
            }, "Common.Saved");
        }
        else
        {
            ok = await TryAsync(() => Api.PutAsync($"api/sales/customers/{id}", _model), "Common.Saved");
        }

        if (ok)
        {
            // This comes first so HasChanges returns false. The saved model now differs from the
            // snapshot and would otherwise prompt before discarding.
            _dialogOpen = false;
            await OnSaved.InvokeAsync((id, _model.Name, isNew));
        }
    }
}
