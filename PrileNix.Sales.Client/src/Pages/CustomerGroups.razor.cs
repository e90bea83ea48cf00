/*
 * Code-behind for a Blazor page that lists customer groups, edits a group in a dialog and assigns
 * active customers to a group. The constructor builds the ribbon and row actions, whose handlers
 * call Open, OpenAssign or DeleteAsync and then request a re-render. Saving, deleting and
 * assigning go through TryAsync and, when it reports success, close their dialog and reload the
 * groups through LoadAsync. Unsaved edits are detected by comparing the model's JSON with a
 * snapshot taken when the dialog opens.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.AspNetCore.Authorization;
using PrileNix.Contracts.Api;
using PrileNix.Contracts.Client;
using PrileNix.Contracts.Client.Forms;
using PrileNix.Contracts.Client.Lists;
using PrileNix.Contracts.Dictionaries;
using PrileNix.Contracts.Forms;
using PrileNix.Contracts.Lists;
using PrileNix.Sales.Contracts;
using Syncfusion.Blazor.Buttons;
using Syncfusion.Blazor.Data;
using Syncfusion.Blazor.DropDowns;
using Syncfusion.Blazor.Grids;
using Syncfusion.Blazor.Inputs;

namespace PrileNix.Sales.Client.Pages;

/// <summary>Группы покупателей: шаблоны условий оплаты и их назначение покупателям.</summary>
public partial class CustomerGroups
{
    private List<CustomerGroupDto> _groups = [];
    private List<MethodOption> _methods = [];
    private List<CustomerDto> _customers = [];

    private readonly IReadOnlyList<RibbonAction> _ribbon;

    private readonly IReadOnlyList<ListAction<CustomerGroupDto>> _actions;

    // --- Редактирование группы ---
    private Guid? _editingId;
    private SaveCustomerGroupRequest _model = new();
    /// <summary>
    /// JSON of _model captured when the edit dialog opens; HasChanges compares against it.
    /// </summary>
    private string _snapshot = "";
    private bool _open;
    private AppDialog _dialog = null!;

    // --- Назначение покупателям ---
    private bool _assignOpen;
    private CustomerGroupDto? _assignGroup;
    /// <summary>
    /// Customer ids picked in _picker, cleared on every OpenAssign.
    /// </summary>
    private Guid[] _assignIds = [];
    private SfMultiSelect<Guid[], CustomerDto> _picker = null!;
    /// <summary>
    /// Sent as InheritTerms and set back to true each time the assign dialog opens.
    /// </summary>
    private bool _assignInherit = true;

    public CustomerGroups()
    {
        _ribbon =
        [
            RibbonAction.Create("sales.customer-group.new", "Sales.CustomerGroup.New", () => Open(), "sales.customergroups.manage"),
        ];

        _actions =
        [
            SimpleListActions.Edit<CustomerGroupDto>("sales.customer-group.edit", g =>
            {
                // Row actions fire outside the component's own event handling, so each handler
                // calls StateHasChanged to show the new dialog or list.
                Open(g);
                StateHasChanged();
            }, "sales.customergroups.manage"),
            SimpleListActions.Action<CustomerGroupDto>("sales.customer-group.assign", "Sales.CustomerGroup.AddCustomers",
                "e-icons e-plus", async g =>
                {
                    await OpenAssign(g);
                    StateHasChanged();
                },
                placement: ListActionPlacement.Inline,
                when: g => g.IsActive, permission: "sales.customers.manage", order: 100),
            SimpleListActions.Action<CustomerGroupDto>("sales.customer-group.delete", "Common.Delete", "e-icons e-trash",
                async g =>
                {
                    await DeleteAsync(g);
                    StateHasChanged();
                },
                when: g => g.CustomerCount == 0, color: ActionColor.Danger, permission: "sales.customergroups.manage",
                order: 900),
        ];
    }

    protected override async Task OnInitializedAsync()
    {
        await TryAsync(async () =>
        {
            // Loaded once so MethodName can show option names instead of raw codes.
            var methods = await Api.GetAsync<List<FormOptionDto>>(DictionaryNames.OptionsEndpoint("payment-methods"));
            _methods = methods.Select(o => new MethodOption(o.Value, FormText.Option(L, o))).ToList();
        });
        await LoadAsync();
    }

    private Task LoadAsync() => TryAsync(async () =>
        _groups = await Api.GetAsync<List<CustomerGroupDto>>("api/sales/customer-groups"));

    private sealed record MethodOption(string Code, string Name);

    /// <summary>
    /// Falls back to the code itself, so an unknown code such as "X1" is shown as "X1".
    /// </summary>
    private string MethodName(string code) =>
        _methods.FirstOrDefault(m => m.Code == code)?.Name ?? code;

    /// <summary>
    /// Serializing makes the comparison by value: renaming a group and typing the old name back
    /// gives equal JSON and counts as no change.
    /// </summary>
    private bool HasChanges() => JsonSerializer.Serialize(_model) != _snapshot;

    private void Open(CustomerGroupDto? group = null)
    {
        _editingId = group?.Id;
        // Editing copies the row's fields into a fresh request, so typing in the form does not
        // change the grid row until a reload.
        _model = group is null ? new() : new()
        {
            Code = group.Code, Name = group.Name, IsActive = group.IsActive,
            PaymentMethod = group.PaymentMethod, PaymentTermDays = group.PaymentTermDays,
            DiscountPercent = group.DiscountPercent,
        };
        // Taken after the model is filled, so an unchanged dialog reports no changes.
        _snapshot = JsonSerializer.Serialize(_model);
        _open = true;
    }

    private async Task SaveAsync()
    {
        // A remembered id means an existing group and a PUT to its URL; otherwise a POST creates
        // one.
        var ok = _editingId is { } id
            ? await TryAsync(() => Api.PutAsync($"api/sales/customer-groups/{id}", _model), "Common.Saved")
            : await TryAsync(() => Api.PostAsync<CreatedResponse>("api/sales/customer-groups", _model), "Common.Saved");
        // On failure the dialog stays open with the user's input kept.
        if (ok)
        {
            _open = false;
            await LoadAsync();
        }
    }

    private async Task DeleteAsync(CustomerGroupDto group)
    {
        if (await TryAsync(() => Api.DeleteAsync($"api/sales/customer-groups/{group.Id}"), "Common.Deleted"))
            await LoadAsync();
    }

    private async Task OpenAssign(CustomerGroupDto group)
    {
        await TryAsync(async () =>
        {
            var all = await Api.GetAsync<List<CustomerDto>>("api/sales/customers");
            // Only active customers not already in this group are offered.
            _customers = all.Where(c => c.IsActive && c.GroupId != group.Id).ToList();
        });
        _assignGroup = group;
        _assignIds = [];
        _assignInherit = true;
        _assignOpen = true;
    }

    private async Task AssignAsync()
    {
        // _assignIds is copied into a new collection for CustomerIds; _assignGroup is non-null
        // here because OpenAssign sets it before opening the dialog.
        if (await TryAsync(() => Api.PostAsync("api/sales/customer-groups/assign",
                new AssignCustomerGroupRequest
                {
                    GroupId = _assignGroup!.Id, CustomerIds = [.. _assignIds], InheritTerms = _assignInherit,
                }), "Common.Saved"))
        {
            _assignOpen = false;
            await LoadAsync();
        }
    }

    /// <summary>Поиск среди загруженных покупателей по имени, городу и ИНН (от трёх цифр).</summary>
    private async Task FilterCustomersAsync(FilteringEventArgs args)
    {
        // Turns off the picker's built-in filtering; results are pushed through FilterAsync
        // instead.
        args.PreventDefaultAction = true;
        var text = (args.Text ?? "").Trim();
        // Only digits are kept for the tax id match: input "77-01" becomes "7701", four digits, so
        // it is compared against TaxId.
        var digits = new string(text.Where(char.IsDigit).ToArray());
        // Empty input restores the full list; name and city match case-insensitively in the
        // current culture.
        var data = text.Length == 0
            ? _customers
            : _customers.Where(c => c.Name.Contains(text, StringComparison.CurrentCultureIgnoreCase)
                || (c.City?.Contains(text, StringComparison.CurrentCultureIgnoreCase) ?? false)
                || (digits.Length >= 3 && c.TaxId?.Contains(digits) is true)).ToList();
        await _picker.FilterAsync(data, null);
    }
}
