/*
 * Displays one cash operation and lets the user act on it. It shows the operation's amount and its
 * allocated and unallocated totals, a table of its allocations to settlements, and a toolbar. Each
 * time parameters are set, the component checks two permissions and then loads the operation. When
 * the operation can still be allocated, it also loads the customer's open settlements. Settling,
 * undoing, saving an edit and deleting each call the API through TryAsync. After a successful
 * call, the first three reload the operation and raise OnChanged. Delete raises OnChanged without
 * reloading.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using PrileNix.Contracts.Client;
using PrileNix.Contracts.Localization;
using PrileNix.Finance.Contracts;
using Syncfusion.Blazor.Buttons;
using Syncfusion.Blazor.DropDowns;

namespace PrileNix.Finance.Client;

/// <summary>
/// The render tree is written by hand, so every element and component has a fixed sequence number.
/// Numbers inside the allocation loop repeat on every row.
/// </summary>
public class OperationView : PluginComponentBase
{
	[Inject] private IJSRuntime JS { get; set; } = default!;

	[Parameter, EditorRequired] public Guid OperationId { get; set; }

	[Parameter] public EventCallback OnChanged { get; set; }

	/// <summary>
	/// Stays null until the first load finishes. While it is null, the render shows only a loading
	/// message.
	/// </summary>
	private OperationDto? _operation;
	/// <summary>
	/// Settlements offered in the settle drop-down. LoadAsync sets this to an empty list whenever
	/// allocation is not possible.
	/// </summary>
	private List<SettlementDto> _open = new();
	/// <summary>
	/// The settlement chosen in the drop-down. LoadAsync resets it to null on every load.
	/// </summary>
	private Guid? _settlementId;
	private bool _canOperate;
	private bool _canEdit;
	/// <summary>
	/// Assigned by the reference capture at the end of the render tree. The Edit button
	/// dereferences it.
	/// </summary>
	private OperationEditDialog? _edit;

	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		if (_operation is null)
		{
			builder.OpenElement(0, "p");
			builder.AddAttribute(1, "class", "app-message");
			builder.AddContent(2, L["Common.Loading"].Value);
			builder.CloseElement();
			return;
		}

		builder.OpenElement(3, "div");
		builder.AddAttribute(4, "class", "app-summary");

		builder.OpenElement(5, "div");
		builder.OpenElement(6, "span");
		builder.AddAttribute(7, "class", "app-label");
		builder.AddContent(8, L["Finance.Settlement.Amount"].Value);
		builder.CloseElement();
		builder.AddContent(9, _operation.Amount.ToString("N2"));
		builder.CloseElement();

		builder.OpenElement(11, "div");
		builder.OpenElement(12, "span");
		builder.AddAttribute(13, "class", "app-label");
		builder.AddContent(14, L["Finance.Operation.Allocated"].Value);
		builder.CloseElement();
		builder.AddContent(15, _operation.AllocatedAmount.ToString("N2"));
		builder.CloseElement();

		builder.OpenElement(17, "div");
		builder.OpenElement(18, "span");
		builder.AddAttribute(19, "class", "app-label");
		builder.AddContent(20, L["Finance.Operation.Unallocated"].Value);
		builder.CloseElement();
		builder.OpenElement(21, "strong");
		builder.AddContent(22, _operation.Unallocated.ToString("N2"));
		builder.CloseElement();
		builder.CloseElement();

		// A read-only operation gets an extra summary cell that shows the closed report status.
		if (!_operation.Editable)
		{
			builder.OpenElement(23, "div");
			builder.OpenElement(24, "span");
			builder.AddAttribute(25, "class", "app-label");
			builder.AddContent(26, L["Finance.Report"].Value);
			builder.CloseElement();
			builder.AddContent(27, L.Enum(CashReportStatus.Closed));
			builder.CloseElement();
		}

		builder.CloseElement();

		if (_operation.Allocations.Count == 0)
		{
			builder.OpenElement(28, "p");
			builder.AddAttribute(29, "class", "app-message");
			builder.AddContent(30, L["Finance.Operation.NoAllocations"].Value);
			builder.CloseElement();
		}
		else
		{
			builder.OpenElement(31, "table");
			builder.AddAttribute(32, "class", "app-lines");
			builder.OpenElement(33, "thead");
			builder.OpenElement(34, "tr");
			builder.OpenElement(35, "th");
			builder.AddContent(36, L["Finance.Settlement"].Value);
			builder.CloseElement();
			builder.OpenElement(37, "th");
			builder.AddContent(38, L["Common.Date"].Value);
			builder.CloseElement();
			builder.OpenElement(39, "th");
			builder.AddAttribute(40, "class", "app-number");
			builder.AddContent(41, L["Finance.Settlement.Amount"].Value);
			builder.CloseElement();
			builder.AddMarkupContent(42, "<th></th>");
			builder.CloseElement();
			builder.CloseElement();

			builder.OpenElement(44, "tbody");
			foreach (var allocation in _operation.Allocations)
			{
				builder.OpenElement(45, "tr");
				builder.OpenElement(46, "td");
				builder.AddContent(47, allocation.SettlementNumber);
				builder.CloseElement();
				builder.OpenElement(49, "td");
				builder.AddContent(50, allocation.Date.ToString("d"));
				builder.CloseElement();
				builder.OpenElement(52, "td");
				builder.AddAttribute(53, "class", "app-number");
				builder.AddContent(54, allocation.Amount.ToString("N2"));
				// The foreign-currency amount and its currency code appear under the base amount
				// only when the allocation has one.
				if (allocation.CurrencyAmount is { } currencyAmount)
				{
					builder.OpenElement(55, "div");
					builder.AddAttribute(56, "class", "app-message");
					builder.AddContent(57, currencyAmount.ToString("N2"));
					builder.AddContent(58, " ");
					builder.AddContent(59, allocation.Currency);
					builder.CloseElement();
				}
				builder.CloseElement();
				builder.OpenElement(61, "td");
				// Undo is offered only when the user has the operate permission and the operation
				// is still editable.
				if (_canOperate && _operation.Editable)
				{
					builder.OpenComponent<SfButton>(62);
					builder.AddComponentParameter(63, "CssClass", "e-small e-flat");
					// The lambda captures the foreach variable. Since C# 5 this variable is new on
					// each iteration, so each button undoes its own row's allocation.
					builder.AddComponentParameter(64, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => UndoAsync(allocation.Id)));
					builder.AddComponentParameter(65, "ChildContent", (RenderFragment)(child => child.AddContent(66, L["Finance.Allocation.Undo"].Value)));
					builder.CloseComponent();
				}
				builder.CloseElement();
				builder.CloseElement();
			}
			builder.CloseElement();
			builder.CloseElement();
		}

		builder.OpenElement(67, "div");
		builder.AddAttribute(68, "class", "app-toolbar");

		builder.OpenComponent<PrintButton>(69);
		builder.AddComponentParameter(70, "Definition", "finance.operation");
		builder.AddComponentParameter(71, "Id", _operation.Id);
		builder.AddComponentParameter(72, "Title", _operation.Number);
		builder.CloseComponent();

		// These conditions match LoadAsync's own test, plus a check that at least one open
		// settlement remains. With none, no drop-down or settle button is shown.
		if (_canOperate && _operation.Editable && _operation.Unallocated > 0 && _open.Count > 0)
		{
			builder.OpenComponent<SfDropDownList<Guid?, SettlementDto>>(73);
			builder.AddComponentParameter(74, "DataSource", (IEnumerable<SettlementDto>)_open);
			builder.AddComponentParameter(75, "Width", "320px");
			builder.AddComponentParameter(76, "Placeholder", L["Finance.Operation.SettleWith"].Value);
			builder.AddComponentParameter(77, "Value", _settlementId);
			// Stores the selection in _settlementId. The settle button's Disabled flag is computed
			// from this field.
			builder.AddComponentParameter(78, "ValueChanged", EventCallback.Factory.Create<Guid?>(this, (Action<Guid?>)(value => _settlementId = value)));
			builder.AddComponentParameter(79, "ValueExpression", (Expression<Func<Guid?>>)(() => _settlementId));
			builder.AddComponentParameter(80, "ChildContent", (RenderFragment)(child =>
			{
				child.OpenComponent<DropDownListFieldSettings>(81);
				child.AddComponentParameter(82, "Value", "Id");
				child.AddComponentParameter(83, "Text", "Number");
				child.CloseComponent();
			}));
			builder.CloseComponent();

			builder.OpenComponent<SfButton>(85);
			// The button stays disabled until a settlement is picked. SettleAsync relies on this
			// when it reads _settlementId!.Value.
			builder.AddComponentParameter(86, "Disabled", _settlementId is null);
			builder.AddComponentParameter(87, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SettleAsync));
			builder.AddComponentParameter(88, "ChildContent", (RenderFragment)(child => child.AddContent(89, L["Finance.Operation.Settle"].Value)));
			builder.CloseComponent();
		}

		if (_canEdit && _operation.Editable)
		{
			builder.OpenComponent<SfButton>(90);
			builder.AddComponentParameter(91, "CssClass", "e-flat");
			// _edit is set by the reference capture on the same render that first shows this
			// button, so it is assigned before any click. The dialog receives the currently loaded
			// operation.
			builder.AddComponentParameter(92, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _edit!.OpenAsync(_operation)));
			builder.AddComponentParameter(93, "ChildContent", (RenderFragment)(child => child.AddContent(94, L["Common.Edit"].Value)));
			builder.CloseComponent();

			builder.OpenComponent<SfButton>(96);
			builder.AddComponentParameter(97, "CssClass", "e-flat");
			builder.AddComponentParameter(98, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, DeleteAsync));
			builder.AddComponentParameter(99, "ChildContent", (RenderFragment)(child => child.AddContent(100, L["Common.Delete"].Value)));
			builder.CloseComponent();
		}

		builder.CloseElement();

		builder.OpenComponent<OperationEditDialog>(101);
		// A successful save in the dialog reloads this view and notifies the parent through
		// ChangedAsync.
		builder.AddComponentParameter(102, "OnSaved", EventCallback.Factory.Create(this, ChangedAsync));
		builder.AddComponentReferenceCapture(103, value => _edit = (OperationEditDialog)value);
		builder.CloseComponent();
	}

	protected override async Task OnParametersSetAsync()
	{
		// The permissions are read before LoadAsync because LoadAsync uses _canOperate to decide
		// whether to fetch settlements. This runs again whenever the parameters change, for
		// example a new OperationId.
		_canOperate = await HasPermissionAsync("finance.cash.operate");
		_canEdit = await HasPermissionAsync("finance.cash.edit");
		await LoadAsync();
	}

	private Task LoadAsync() => TryAsync(async () =>
	{
		_operation = await Api.GetAsync<OperationDto>($"api/finance/cash/operations/{OperationId}");
		// The operation's direction picks which settlements may be matched. Income matches
		// Receivable; any other direction matches Payable.
		var kind = _operation.Direction == CashDirection.Income ? SettlementKind.Receivable : SettlementKind.Payable;
		// Settlements are fetched only for an editable, partly unallocated operation with a
		// customer, and only when the user may operate. The list keeps the matching kind with
		// Remaining above zero, earliest due date first. For example, settlements due in March and
		// January with remaining 50 and 0 leave only the March one.
		_open = _canOperate && _operation.Editable && _operation.Unallocated > 0 && _operation.CustomerId is { } customerId
			? (await Api.GetAsync<List<SettlementDto>>($"api/finance/settlements/customer/{customerId}"))
				.Where(s => s.Kind == kind && s.Remaining > 0).OrderBy(s => s.DueDate).ToList()
			: new List<SettlementDto>();
		// Clearing the choice keeps an id from the previous list from being submitted after a
		// reload.
		_settlementId = null;
	});

	private async Task SettleAsync()
	{
		// The request holds one allocation that names only the chosen settlement.
		var request = new List<AllocationRequest> { new() { SettlementId = _settlementId!.Value } };
		if (await TryAsync(() => Api.PostAsync($"api/finance/cash/operations/{OperationId}/allocations", request), "Finance.Operation.Saved"))
		{
			await LoadAsync();
			await OnChanged.InvokeAsync();
		}
	}

	private async Task UndoAsync(Guid allocationId)
	{
		// The allocation is deleted by its own id, not through the operation. The view then
		// reloads, so the totals and the open-settlement list reflect the freed amount.
		if (await TryAsync(() => Api.DeleteAsync($"api/finance/cash/allocations/{allocationId}"), "Finance.Allocation.Undone"))
		{
			await LoadAsync();
			await OnChanged.InvokeAsync();
		}
	}

	/// <summary>
	/// The callback for the edit dialog's OnSaved. It follows the same reload-then-notify order as
	/// settle and undo.
	/// </summary>
	private async Task ChangedAsync()
	{
		await LoadAsync();
		await OnChanged.InvokeAsync();
	}

	private async Task DeleteAsync()
	{
		// When part of the operation settled an order payment, the confirmation uses the invoice
		// wording with that amount. For example, 150 becomes "150.00" under an English culture. A
		// null or zero value uses the plain wording.
		var question = _operation!.OrderPaymentSettled is { } settled && settled > 0
			? L["Finance.Operation.DeleteConfirmInvoice", _operation.Number, settled.ToString("N2")].Value
			: L["Finance.Operation.DeleteConfirm", _operation.Number].Value;
		// The browser's confirm dialog returns false on cancel, and nothing is deleted.
		if (!await JS.InvokeAsync<bool>("confirm", question))
		{
			return;
		}

		// After a successful delete there is nothing left to reload, so only the parent is
		// notified.
		if (await TryAsync(() => Api.DeleteAsync($"api/finance/cash/operations/{OperationId}"), "Common.Deleted"))
		{
			await OnChanged.InvokeAsync();
		}
	}
}
