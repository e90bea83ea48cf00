/*
 * Shows the finance registers with an edit action and edits one register at a time in a dialog.
 * The register list and the form's choices are loaded on init and again after each successful
 * save. Open copies a register, or defaults for a new one, into the shared _model and remembers
 * its id in _editingId. SaveAsync then sends _model back, choosing create or update by that id.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components.Forms;
using Syncfusion.Blazor.Buttons;
using Syncfusion.Blazor.Calendars;
using Syncfusion.Blazor.DropDowns;
using Syncfusion.Blazor.Inputs;
using Syncfusion.Blazor.Popups;
using PrileNix.Contracts.Client;
using PrileNix.Contracts.Client.Lists;
using PrileNix.Contracts.Localization;
using PrileNix.Finance.Contracts;

namespace PrileNix.Finance.Client.Pages;

[Authorize(Policy = "Permission:finance.registers.manage")]
public partial class Registers : PluginComponentBase
{
  private List<RegisterDto> _registers = [];
  private RegisterChoicesDto _choices =
      new([], []);
  private SaveRegisterRequest _model = new();
  private string? _pointOfSale;
  private Guid? _editingId;
  private bool _open;

  private readonly IReadOnlyList<ListAction<RegisterDto>> _actions;

  public Registers()
  {
    _actions = [ SimpleListActions.Edit<RegisterDto>("finance.register.edit", r => Open(r)) ];
  }

  protected override Task OnInitializedAsync() => LoadAsync();

  private Task LoadAsync()
  {
    return TryAsync(async () =>
    {
      _registers = await Api.GetAsync<List<RegisterDto>>("api/finance/registers");
      _choices = await Api.GetAsync<RegisterChoicesDto>("api/finance/registers/choices");
    });
  }

  private void Open(RegisterDto? register)
  {
    _editingId = register?.Id;
    // For a new register, Order is the highest existing Order plus 10: orders 10 and 20 give 30,
    // and an empty list gives 0 + 10 = 10.
    _model = register == null
        ? new SaveRegisterRequest { Order = (_registers.Select(r => r.Order).DefaultIfEmpty(0).Max()) + 10 }
        : new SaveRegisterRequest
        {
          Code = register.Code, Name = register.Name, Type = register.Type,
          BankAccountNumber = register.BankAccountNumber, IsActive = register.IsActive, Order = register.Order
        };
    // The point of sale id is held as a string between Open and SaveAsync.
    _pointOfSale = register?.PointOfSaleId?.ToString();
    _open = true;
    StateHasChanged();
  }

  private async Task SaveAsync()
  {
    // Null or text that is not a Guid clears PointOfSaleId.
    _model.PointOfSaleId = Guid.TryParse(_pointOfSale, out var pointOfSale) ? pointOfSale : null;
    // A null _editingId means create through POST; otherwise the register is updated through PUT
    // on its id.
    var result = await TryAsync(() => _editingId == null
        ? Api.PostAsync("api/finance/registers", _model)
        : Api.PutAsync($"api/finance/registers/{_editingId}", _model), "Common.Saved");
    // Only a successful save closes the dialog and reloads. On failure the dialog stays open with
    // _model unchanged.
    if (result)
    {
      _open = false;
      await LoadAsync();
    }
  }
}
