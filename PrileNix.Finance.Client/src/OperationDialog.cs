/*
 * Runs a modal dialog that records one cash operation, incoming or outgoing, on a given register
 * and posts it to the server with optional allocations against the chosen customer's settlements.
 * A caller opens it through OpenAsync, which resets the request model, loads the customer list and
 * that customer's settlements, and preselects any settlements passed in. Later edits to direction,
 * customer, row checkboxes and row amounts go through handlers that rebuild or change _rows and
 * recompute the total from the selected rows. The description follows the selected settlement
 * numbers until the user types their own. SaveAsync turns the selected rows into allocations,
 * posts the model, closes the dialog and reports the new id through OnSaved.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Syncfusion.Blazor.Buttons;
using Syncfusion.Blazor.Calendars;
using Syncfusion.Blazor.Inputs;
using Syncfusion.Blazor.DropDowns;
using Syncfusion.Blazor.Popups;
using PrileNix.Contracts.Client;
using PrileNix.Contracts.Api;
using PrileNix.Contracts.Localization;
using PrileNix.Finance.Contracts;
using PrileNix.Sales.Contracts;

namespace PrileNix.Finance.Client;

/// <summary>
/// Cash operation dialog: incoming or outgoing against one register. Settlements can be
/// filled up from the common chooser (preselected then) or here, per customer, by the
/// receivables and payables of the chosen customer.
/// </summary>
public class OperationDialog : PluginComponentBase
{
    /// <summary>
    /// Raised after a successful save with the id returned by the server for the new operation.
    /// </summary>
    [Parameter] public EventCallback<Guid> OnSaved { get; set; }

    /// <summary>
    /// Bound two-way to the dialog's Visible, so the close icon, Cancel and a successful save all
    /// end up setting it false.
    /// </summary>
    private bool _open;
    /// <summary>
    /// The request being edited and later posted; OpenAsync replaces it with a fresh instance on
    /// every open.
    /// </summary>
    private SaveOperationRequest _model = new();
    /// <summary>
    /// Assigned in OpenAsync; until then it is null, which is why the header and IsTransfer read it
    /// with ?.
    /// </summary>
    private RegisterStateDto _register = null!;
    /// <summary>
    /// Source of the customer dropdown: active customers plus any inactive ones referenced by the
    /// settlements passed to OpenAsync.
    /// </summary>
    private List<CustomerDto> _customers = [];
    /// <summary>
    /// Settlements loaded from the server for the current customer; BuildRows merges them with
    /// _preselected.
    /// </summary>
    private List<SettlementDto> _settlements = [];
    /// <summary>
    /// Rows of the settlement table, rebuilt by BuildRows; each new Row starts unselected with zero
    /// amounts.
    /// </summary>
    private List<Row> _rows = [];
    /// <summary>
    /// Settlements handed in by the caller; kept apart so BuildRows can still show them when the
    /// server list lacks them. Cleared when the user picks another customer.
    /// </summary>
    private List<SettlementDto> _preselected = [];
    /// <summary>
    /// The last description text produced by UpdateDescription; comparing against it tells an
    /// automatic description from one the user typed.
    /// </summary>
    private string? _autoDescription;
    /// <summary>
    /// Result of the last account check; null means no check since the account, customer or dialog
    /// changed, and then no status line is shown.
    /// </summary>
    private AccountCheckDto? _check;
    /// <summary>
    /// True while a check request runs, which disables the check button so it can't be sent twice.
    /// </summary>
    private bool _checking;
    /// <summary>
    /// A localization key, not display text; it is looked up through L when rendered under the date
    /// picker.
    /// </summary>
    private string? _dateNote;

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder) {
    // Builds a modal 760px dialog whose content, header and footer all read the fields above, so
    // any handler that changes them is reflected on the next render.
    __builder.OpenComponent<Syncfusion.Blazor.Popups.SfDialog>(0);
    __builder.AddComponentParameter(1, "IsModal", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
    __builder.AddComponentParameter(2, "Width", (object)"760px");
    __builder.AddComponentParameter(3, "ShowCloseIcon", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
    __builder.AddComponentParameter(4, "Visible", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(_open));
    // Writes the dialog's own visibility changes back to _open, so closing with the X icon keeps
    // the field in step.
    __builder.AddComponentParameter(5, "VisibleChanged", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<bool>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<bool>((object)this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback<bool>((object)this, new System.Action<bool>((bool __value) => {
_open = __value;
}
), _open))));
    __builder.AddAttribute(6, "ChildContent", (System.MulticastDelegate)new Microsoft.AspNetCore.Components.RenderFragment((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder2) => {
        __builder2.OpenComponent<Syncfusion.Blazor.Popups.DialogTemplates>(7);
        __builder2.AddAttribute(8, "Header", (System.MulticastDelegate)new Microsoft.AspNetCore.Components.RenderFragment((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder3) => {
            // Header shows the register code and the localized name of the current direction.
            __builder3.AddContent(9, _register?.Code);
            __builder3.AddMarkupContent(10, " – ");
            __builder3.AddContent(11, base.L.Enum(_model.Direction));
        }
        ));
        __builder2.AddAttribute(12, "Content", (System.MulticastDelegate)new Microsoft.AspNetCore.Components.RenderFragment((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder3) => {
            __builder3.OpenElement(13, "div");
            __builder3.AddAttribute(14, "class", "app-form-columns");
            __builder3.OpenElement(15, "div");
            __builder3.AddAttribute(16, "class", "app-field");
            __builder3.OpenElement(17, "label");
            __builder3.AddAttribute(18, "class", "app-label");
            __builder3.AddContent(19, (string)base.L["Finance.Operation.Direction"]);
            __builder3.CloseElement();
            __builder3.AddMarkupContent(20, "\n                    ");
            // The direction goes through OnDirectionChangedAsync rather than a plain assignment,
            // because the rows and the total must be rebuilt for the other settlement kind.
            __builder3.OpenComponent<PrileNix.Contracts.Client.EnumDropDown<PrileNix.Finance.Contracts.CashDirection>>(21);
            __builder3.AddComponentParameter(22, "Value", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<PrileNix.Finance.Contracts.CashDirection>(_model.Direction));
            __builder3.AddComponentParameter(23, "ValueChanged", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<PrileNix.Finance.Contracts.CashDirection>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<PrileNix.Finance.Contracts.CashDirection>((object)this, (System.Func<PrileNix.Finance.Contracts.CashDirection, System.Threading.Tasks.Task>)((PrileNix.Finance.Contracts.CashDirection v) => {
return this.OnDirectionChangedAsync(v);
}
))));
            __builder3.CloseComponent();
            __builder3.CloseElement();
            __builder3.AddMarkupContent(24, "\n                ");
            __builder3.OpenElement(25, "div");
            __builder3.AddAttribute(26, "class", "app-field");
            __builder3.OpenElement(27, "label");
            __builder3.AddAttribute(28, "class", "app-label");
            __builder3.AddContent(29, (string)base.L["Common.Date"]);
            __builder3.CloseElement();
            __builder3.AddMarkupContent(30, "\n                    ");
            // The date binds straight to the model; changing it triggers no reload and leaves any
            // earlier account check as it was.
            __builder3.OpenComponent<Syncfusion.Blazor.Calendars.SfDatePicker<System.Nullable<System.DateOnly>>>(31);
            __builder3.AddComponentParameter(32, "Value", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Nullable<System.DateOnly>>(_model.Date));
            __builder3.AddComponentParameter(33, "ValueChanged", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<System.Nullable<System.DateOnly>>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<System.Nullable<System.DateOnly>>((object)this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback<System.Nullable<System.DateOnly>>((object)this, new System.Action<System.Nullable<System.DateOnly>>((System.Nullable<System.DateOnly> __value) => {
_model.Date = __value;
}
), _model.Date))));
            __builder3.AddComponentParameter(34, "ValueExpression", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Linq.Expressions.Expression<System.Func<System.Nullable<System.DateOnly>>>>((System.Linq.Expressions.Expression<System.Func<System.Nullable<System.DateOnly>>>)(() => _model.Date)));
            __builder3.CloseComponent();
            // Shown only when OpenAsync was given a note key.
            if (_dateNote != null) {
                __builder3.OpenElement(35, "div");
                __builder3.AddAttribute(36, "class", "app-message");
                __builder3.AddContent(37, (string)(base.L[_dateNote]));
                __builder3.CloseElement();
            }
            __builder3.CloseElement();
            __builder3.CloseElement();
            __builder3.AddMarkupContent(38, "\n            ");
            __builder3.OpenElement(39, "div");
            __builder3.AddAttribute(40, "class", "app-field");
            __builder3.OpenElement(41, "label");
            __builder3.AddAttribute(42, "class", "app-label");
            __builder3.AddContent(43, (string)base.L["Finance.Partner"]);
            __builder3.CloseElement();
            __builder3.AddMarkupContent(44, "\n                ");
            // Customer picker with substring filtering; its clear button sends null to
            // OnCustomerChangedAsync, which drops the rows.
            __builder3.OpenComponent<Syncfusion.Blazor.DropDowns.SfDropDownList<System.Nullable<System.Guid>, PrileNix.Sales.Contracts.CustomerDto>>(45);
            __builder3.AddComponentParameter(46, "DataSource", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Collections.Generic.IEnumerable<PrileNix.Sales.Contracts.CustomerDto>>(_customers));
            __builder3.AddComponentParameter(47, "Value", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Nullable<System.Guid>>(_model.CustomerId));
            __builder3.AddComponentParameter(48, "AllowFiltering", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
            __builder3.AddComponentParameter(49, "FilterType", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Syncfusion.Blazor.DropDowns.FilterType>(Syncfusion.Blazor.DropDowns.FilterType.Contains));
            __builder3.AddComponentParameter(50, "ShowClearButton", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
            __builder3.AddComponentParameter(51, "Placeholder", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(base.L["Finance.Operation.NoCustomer"].Value));
            __builder3.AddAttribute(52, "ChildContent", (System.MulticastDelegate)new Microsoft.AspNetCore.Components.RenderFragment((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder4) => {
                __builder4.OpenComponent<Syncfusion.Blazor.DropDowns.DropDownListFieldSettings>(53);
                // Maps the dropdown to CustomerDto.Id as value and CustomerDto.Label as shown
                // text.
                __builder4.AddComponentParameter(54, "Value", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>("Id"));
                __builder4.AddComponentParameter(55, "Text", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>("Label"));
                __builder4.CloseComponent();
                __builder4.AddMarkupContent(56, "\n                    ");
                __builder4.OpenComponent<Syncfusion.Blazor.DropDowns.DropDownListEvents<System.Nullable<System.Guid>, PrileNix.Sales.Contracts.CustomerDto>>(57);
                __builder4.AddComponentParameter(58, "ValueChange", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<Syncfusion.Blazor.DropDowns.ChangeEventArgs<System.Nullable<System.Guid>, PrileNix.Sales.Contracts.CustomerDto>>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Syncfusion.Blazor.DropDowns.ChangeEventArgs<System.Nullable<System.Guid>, PrileNix.Sales.Contracts.CustomerDto>>((object)this, (System.Func<Syncfusion.Blazor.DropDowns.ChangeEventArgs<System.Nullable<System.Guid>, PrileNix.Sales.Contracts.CustomerDto>, System.Threading.Tasks.Task>)((Syncfusion.Blazor.DropDowns.ChangeEventArgs<System.Nullable<System.Guid>, PrileNix.Sales.Contracts.CustomerDto> args) => {
return this.OnCustomerChangedAsync(args.Value);
}
))));
                __builder4.CloseComponent();
            }
            ));
            __builder3.CloseComponent();
            __builder3.CloseElement();
            // The settlement section also appears with no customer when chooser items produced
            // rows, and with a customer even when nothing is left to settle, so the empty message
            // can be shown.
            if (_model.CustomerId.HasValue || _rows.Count > 0) {
                __builder3.OpenElement(59, "label");
                __builder3.AddAttribute(60, "class", "app-label");
                // Income settles receivables and expense settles payables, matching the kind
                // BuildRows filters on.
                __builder3.AddContent(61, (string)base.L[_model.Direction == CashDirection.Income ? "Finance.Operation.SettleReceivables" : "Finance.Operation.SettlePayables"]);
                __builder3.CloseElement();
                if (_rows.Count == 0) {
                    __builder3.OpenElement(62, "p");
                    __builder3.AddAttribute(63, "class", "app-message");
                    __builder3.AddContent(64, (string)(base.L["Finance.Operation.NothingToSettle"]));
                    __builder3.CloseElement();
                }
                else {
                    __builder3.OpenElement(65, "table");
                    __builder3.AddAttribute(66, "class", "app-lines");
                    __builder3.OpenElement(67, "thead");
                    __builder3.OpenElement(68, "tr");
                    __builder3.AddMarkupContent(69, "<th></th>\n                                ");
                    __builder3.OpenElement(70, "th");
                    __builder3.AddContent(71, (string)(base.L["Common.Number"]));
                    __builder3.CloseElement();
                    __builder3.AddMarkupContent(72, "\n                                ");
                    __builder3.OpenElement(73, "th");
                    __builder3.AddContent(74, (string)(base.L["Finance.Settlement.DueDate"]));
                    __builder3.CloseElement();
                    __builder3.AddMarkupContent(75, "\n                                ");
                    __builder3.OpenElement(76, "th");
                    __builder3.AddAttribute(77, "class", "app-number");
                    __builder3.AddContent(78, (string)(base.L["Finance.Settlement.Remaining"]));
                    __builder3.CloseElement();
                    // The currency column is added only if at least one row is in a foreign
                    // currency; the same test in each row keeps the cells aligned with the
                    // headers.
                    if (System.Linq.Enumerable.Any<Row>(_rows, (OperationDialog.Row r) => r.Settlement.Currency != null)) {
                        __builder3.OpenElement(79, "th");
                        __builder3.AddAttribute(80, "class", "app-number");
                        __builder3.AddContent(81, (string)(base.L["Finance.Operation.CurrencyToSettle"]));
                        __builder3.CloseElement();
                    }
                    __builder3.OpenElement(82, "th");
                    __builder3.AddAttribute(83, "class", "app-number");
                    __builder3.AddContent(84, (string)(base.L["Finance.Operation.ToSettle"]));
                    __builder3.CloseElement();
                    __builder3.CloseElement();
                    __builder3.CloseElement();
                    __builder3.AddMarkupContent(85, "\n                        ");
                    __builder3.OpenElement(86, "tbody");
                    foreach (OperationDialog.Row row in _rows) {
                        __builder3.OpenElement(87, "tr");
                        __builder3.OpenElement(88, "td");
                        __builder3.OpenComponent<Syncfusion.Blazor.Buttons.SfCheckBox<bool>>(89);
                        // Ticking or unticking goes through Toggle, which fills or zeroes the row
                        // amounts and recomputes the total and the description.
                        __builder3.AddComponentParameter(90, "Checked", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(row.Selected));
                        __builder3.AddComponentParameter(91, "CheckedChanged", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<bool>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<bool>((object)this, (System.Action<bool>)((bool value) => {
Toggle(row, value);
}
))));
                        __builder3.CloseComponent();
                        __builder3.CloseElement();
                        __builder3.AddMarkupContent(92, "\n                                    ");
                        __builder3.OpenElement(93, "td");
                        __builder3.AddContent(94, row.Settlement.Number);
                        __builder3.CloseElement();
                        __builder3.AddMarkupContent(95, "\n                                    ");
                        __builder3.OpenElement(96, "td");
                        // A due date with DaysOverdue above zero is styled as an error.
                        __builder3.AddAttribute(97, "class", row.Settlement.DaysOverdue > 0 ? "app-error" : "");
                        __builder3.AddContent(98, row.Settlement.DueDate.ToString("d"));
                        __builder3.CloseElement();
                        __builder3.AddMarkupContent(99, "\n                                    ");
                        __builder3.OpenElement(100, "td");
                        __builder3.AddAttribute(101, "class", "app-number");
                        {
                            // A foreign-currency row shows what is left in its own currency with
                            // the currency code; a local row shows the local remaining amount.
                            var currency = row.Settlement.Currency;
                            if (currency != null) {
                                __builder3.OpenElement(102, "span");
                                __builder3.AddContent(103, row.Settlement.CurrencyRemaining?.ToString("N2"));
                                __builder3.AddContent(104, " ");
                                __builder3.AddContent(105, currency);
                                __builder3.CloseElement();
                            }
                            else {
                                __builder3.AddContent(106, row.Settlement.Remaining.ToString("N2"));
                            }
                        }
                        __builder3.CloseElement();
                        // Every row gets this cell when the column exists, but only rows with a
                        // CurrencyRemaining get an input in it.
                        if (System.Linq.Enumerable.Any<Row>(_rows, (OperationDialog.Row r) => r.Settlement.Currency != null)) {
                            __builder3.OpenElement(107, "td");
                            __builder3.AddAttribute(108, "class", "app-number");
                            if (row.Settlement.CurrencyRemaining is { } currencyRemaining) {
                                // Currency input capped at what is left in that currency and
                                // enabled only while the row is selected; edits go through
                                // SetCurrencyAmount, which also sets the local amount.
                                __builder3.OpenComponent<Syncfusion.Blazor.Inputs.SfNumericTextBox<decimal>>(109);
                                __builder3.AddComponentParameter(110, "ShowSpinButton", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(false));
                                __builder3.AddComponentParameter(111, "Value", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<decimal>(row.CurrencyAmount));
                                __builder3.AddComponentParameter(112, "Min", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<decimal>(0M));
                                __builder3.AddComponentParameter(113, "Max", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<decimal>(currencyRemaining));
                                __builder3.AddComponentParameter(114, "Format", (object)"N2");
                                __builder3.AddComponentParameter(115, "Decimals", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Nullable<int>>(2));
                                __builder3.AddComponentParameter(116, "ValidateDecimalOnType", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
                                __builder3.AddComponentParameter(117, "Width", (object)"120px");
                                __builder3.AddComponentParameter(118, "Enabled", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(row.Selected));
                                __builder3.AddComponentParameter(119, "ValueChanged", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<decimal>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<decimal>((object)this, (System.Action<decimal>)((decimal value) => {
SetCurrencyAmount(row, value);
}
))));
                                __builder3.CloseComponent();
                            }
                            __builder3.CloseElement();
                        }
                        __builder3.OpenElement(120, "td");
                        __builder3.AddAttribute(121, "class", "app-number");
                        __builder3.OpenComponent<Syncfusion.Blazor.Inputs.SfNumericTextBox<decimal>>(122);
                        __builder3.AddComponentParameter(123, "ShowSpinButton", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(false));
                        __builder3.AddComponentParameter(124, "Value", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<decimal>(row.Amount));
                        __builder3.AddComponentParameter(125, "Min", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<decimal>(0M));
                        // A local row is capped at its remaining amount; a foreign row gets no
                        // practical cap here, since its local amount follows the currency amount
                        // and the exchange rate.
                        __builder3.AddComponentParameter(126, "Max", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<decimal>(row.Settlement.Currency == null ? row.Settlement.Remaining : Decimal.MaxValue));
                        __builder3.AddComponentParameter(127, "Format", (object)"N2");
                        __builder3.AddComponentParameter(128, "Decimals", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Nullable<int>>(2));
                        __builder3.AddComponentParameter(129, "ValidateDecimalOnType", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
                        __builder3.AddComponentParameter(130, "Width", (object)"130px");
                        __builder3.AddComponentParameter(131, "Enabled", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(row.Selected));
                        __builder3.AddComponentParameter(132, "ValueChanged", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<decimal>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<decimal>((object)this, (System.Action<decimal>)((decimal value) => {
SetAmount(row, value);
}
))));
                        __builder3.CloseComponent();
                        __builder3.CloseElement();
                        __builder3.CloseElement();
                    }
                    __builder3.CloseElement();
                    __builder3.CloseElement();
                }
            }
            __builder3.OpenElement(133, "div");
            __builder3.AddAttribute(134, "class", "app-form-columns");
            __builder3.OpenElement(135, "div");
            __builder3.AddAttribute(136, "class", "app-field");
            __builder3.OpenElement(137, "label");
            __builder3.AddAttribute(138, "class", "app-label");
            __builder3.AddContent(139, (string)base.L["Finance.Settlement.Amount"]);
            __builder3.CloseElement();
            __builder3.AddMarkupContent(140, "\n                    ");
            // The total binds directly and may exceed the allocations; the difference shows as the
            // unallocated note further down.
            __builder3.OpenComponent<Syncfusion.Blazor.Inputs.SfNumericTextBox<decimal>>(141);
            __builder3.AddComponentParameter(142, "ShowSpinButton", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(false));
            __builder3.AddComponentParameter(143, "Min", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<decimal>(0M));
            __builder3.AddComponentParameter(144, "Format", (object)"N2");
            __builder3.AddComponentParameter(145, "Decimals", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Nullable<int>>(2));
            __builder3.AddComponentParameter(146, "ValidateDecimalOnType", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
            __builder3.AddComponentParameter(147, "Value", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<decimal>(_model.Amount));
            __builder3.AddComponentParameter(148, "ValueChanged", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<decimal>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<decimal>((object)this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback<decimal>((object)this, new System.Action<decimal>((decimal __value) => {
_model.Amount = __value;
}
), _model.Amount))));
            __builder3.AddComponentParameter(149, "ValueExpression", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Linq.Expressions.Expression<System.Func<decimal>>>((System.Linq.Expressions.Expression<System.Func<decimal>>)(() => _model.Amount)));
            __builder3.CloseComponent();
            __builder3.CloseElement();
            __builder3.AddMarkupContent(150, "\n                ");
            __builder3.OpenElement(151, "div");
            __builder3.AddAttribute(152, "class", "app-field");
            __builder3.OpenElement(153, "label");
            __builder3.AddAttribute(154, "class", "app-label");
            __builder3.AddContent(155, (string)base.L["Finance.Settlement.Description"]);
            __builder3.CloseElement();
            __builder3.AddMarkupContent(156, "\n                    ");
            __builder3.OpenComponent<Syncfusion.Blazor.Inputs.SfTextBox>(157);
            __builder3.AddComponentParameter(158, "Value", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(_model.Description));
            // Typed text is stored through OnDescriptionChanged, so UpdateDescription can later
            // tell it apart from the automatic text.
            __builder3.AddComponentParameter(159, "ValueChanged", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<string>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>((object)this, (System.Action<string>)((string value) => {
OnDescriptionChanged(value);
}
))));
            __builder3.CloseComponent();
            __builder3.CloseElement();
            __builder3.CloseElement();
            // The counterparty account and its check exist only for an outgoing operation on a
            // bank register.
            if (IsTransfer) {
                __builder3.OpenElement(160, "div");
                __builder3.AddAttribute(161, "class", "app-form-columns");
                __builder3.OpenElement(162, "div");
                __builder3.AddAttribute(163, "class", "app-field app-span-2");
                __builder3.OpenElement(164, "label");
                __builder3.AddAttribute(165, "class", "app-label");
                __builder3.AddContent(166, (string)base.L["Finance.Operation.CounterpartyAccount"]);
                __builder3.CloseElement();
                __builder3.AddMarkupContent(167, "\n                        ");
                __builder3.OpenElement(168, "div");
                __builder3.AddAttribute(169, "class", "app-toolbar");
                __builder3.OpenComponent<Syncfusion.Blazor.Inputs.SfTextBox>(170);
                __builder3.AddComponentParameter(171, "Value", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(_model.CounterpartyAccount));
                // Any edit of the account drops the previous check result, so a status line never
                // refers to an account that was changed afterwards.
                __builder3.AddComponentParameter(172, "ValueChanged", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<string>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>((object)this, (System.Action<string>)((string value) => {
_model.CounterpartyAccount = value;
_check = null;
}
))));
                __builder3.CloseComponent();
                __builder3.AddMarkupContent(173, "\n                            ");
                __builder3.OpenComponent<Syncfusion.Blazor.Buttons.SfButton>(174);
                __builder3.AddComponentParameter(175, "CssClass", (object)"e-small");
                // Checking needs a customer and a non-blank account and is blocked while a request
                // runs, mirroring the guard at the start of CheckAsync.
                __builder3.AddComponentParameter(176, "Disabled", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(_checking || string.IsNullOrWhiteSpace(_model.CounterpartyAccount) || !_model.CustomerId.HasValue));
                __builder3.AddComponentParameter(177, "OnClick", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<Microsoft.AspNetCore.Components.Web.MouseEventArgs>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>((object)this, (System.Func<System.Threading.Tasks.Task>)(() => this.CheckAsync()))));
                __builder3.AddAttribute(178, "ChildContent", (System.MulticastDelegate)new Microsoft.AspNetCore.Components.RenderFragment((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder4) => {
                    __builder4.AddContent(179, (string)base.L["Finance.Operation.CheckAccount"]);
                }
                ));
                __builder3.CloseComponent();
                __builder3.CloseElement();
                // A completed check shows whether the account is on the whitelist together with
                // the request id of the answer; an answer with Checked false shows only a
                // not-checked note.
                if (_check is { Checked: true } check) {
                    __builder3.OpenElement(180, "p");
                    __builder3.AddAttribute(181, "class", check.OnWhiteList ? "app-message" : "app-error");
                    __builder3.AddAttribute(182, "role", "status");
                    __builder3.AddContent(183, (string)(base.L[check.OnWhiteList ? "Finance.Operation.AccountOnWhiteList" : "Finance.Operation.AccountNotOnWhiteList"]));
                    __builder3.AddContent(184, " (");
                    __builder3.AddContent(185, check.RequestId);
                    __builder3.AddMarkupContent(186, ")\n                            ");
                    __builder3.CloseElement();
                }
                else if (_check is { Checked: false }) {
                    __builder3.OpenElement(187, "p");
                    __builder3.AddAttribute(188, "class", "app-message");
                    __builder3.AddContent(189, (string)(base.L["Finance.Operation.AccountNotChecked"]));
                    __builder3.CloseElement();
                }
                __builder3.CloseElement();
                __builder3.CloseElement();
            }
            // Warns about the share of the total not allocated, for example a total of 1,000.00
            // with 800.00 allocated shows 200.00; it is hidden when no row is selected.
            if (Allocated < _model.Amount && System.Linq.Enumerable.Any<Row>(_rows, (OperationDialog.Row r) => r.Selected)) {
                __builder3.OpenElement(190, "p");
                __builder3.AddAttribute(191, "class", "app-message");
                __builder3.AddContent(192, (string)(base.L["Finance.Operation.RestUnallocated", new object[] {
(_model.Amount - Allocated).ToString("N2")} ]));
                __builder3.CloseElement();
            }
        }
        ));
        __builder2.AddAttribute(193, "FooterTemplate", (System.MulticastDelegate)new Microsoft.AspNetCore.Components.RenderFragment((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder3) => {
            __builder3.OpenComponent<Syncfusion.Blazor.Buttons.SfButton>(194);
            __builder3.AddComponentParameter(195, "CssClass", (object)"e-primary");
            // Save posts the model; whether the dialog closes depends on SaveAsync succeeding.
            __builder3.AddComponentParameter(196, "OnClick", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<Microsoft.AspNetCore.Components.Web.MouseEventArgs>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>((object)this, (System.Func<System.Threading.Tasks.Task>)(() => this.SaveAsync()))));
            __builder3.AddAttribute(197, "ChildContent", (System.MulticastDelegate)new Microsoft.AspNetCore.Components.RenderFragment((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder4) => {
                __builder4.AddContent(198, (string)base.L["Common.Save"]);
            }
            ));
            __builder3.CloseComponent();
            __builder3.AddMarkupContent(199, "\n            ");
            __builder3.OpenComponent<Syncfusion.Blazor.Buttons.SfButton>(200);
            // Cancel only hides the dialog and keeps the state; the next OpenAsync resets it.
            __builder3.AddComponentParameter(201, "OnClick", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<Microsoft.AspNetCore.Components.Web.MouseEventArgs>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>((object)this, (System.Action)(() => {
_open = false;
}
))));
            __builder3.AddAttribute(202, "ChildContent", (System.MulticastDelegate)new Microsoft.AspNetCore.Components.RenderFragment((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder4) => {
                __builder4.AddContent(203, (string)base.L["Common.Cancel"]);
            }
            ));
            __builder3.CloseComponent();
        }
        ));
        __builder2.CloseComponent();
    }
    ));
    __builder.CloseComponent();
    }

    /// <summary>
    /// Sum of the amounts of selected rows only; Toggle also zeroes unselected rows, so they add
    /// nothing either way. Handlers assign this to _model.Amount to keep the total in step.
    /// </summary>
    private decimal Allocated => System.Linq.Enumerable.Sum(System.Linq.Enumerable.Where(_rows, (OperationDialog.Row r) => r.Selected), (OperationDialog.Row r) => r.Amount);
    /// <summary>
    /// Transfer means an outgoing operation on a bank register only. Just then the account
    /// field and its check appear.
    /// </summary>
    private bool IsTransfer => _register?.Type == RegisterType.Bank && _model.Direction == CashDirection.Expense;

    /// <summary>
    /// Has the server check the counterparty account of the chosen customer; the answer
    /// says whether the account is on the whitelist.
    /// </summary>
    private async Task CheckAsync()
    {
        // The same conditions that disable the check button are tested again, so a call without a
        // customer or account does nothing.
        if (_model.CustomerId is not { } customerId || string.IsNullOrWhiteSpace(_model.CounterpartyAccount))
            return;
        // The flag is reset in finally, so the button is enabled again even when the request
        // throws.
        _checking = true;

        try
        {
            await TryAsync(async () =>
            {
                // Sends the customer, the account, and the current amount and date; the answer
                // replaces _check and drives the status line under the account.
                _check = await Api.PostAsync<AccountCheckDto>("api/finance/cash/operations/check-account",
                    new CheckAccountRequest { CustomerId = customerId, Account = _model.CounterpartyAccount, Amount = _model.Amount, Date = _model.Date });
            }, null);
        }
        finally
        {
            _checking = false;
        }
    }

    /// <summary>
    /// Suggests the default bank account of the customer into <see cref="SaveOperationRequest.CounterpartyAccount"/>
    /// for an outgoing transfer – the user can still change it before saving.
    /// </summary>
    private async Task SuggestAccountAsync(Guid customerId)
    {
        // Any earlier check result is dropped first, because it belonged to the previous customer.
        _check = null;
        CustomerCardDto? card = null;

        // The customer card is fetched only for a transfer; outside one, or when the call does not
        // succeed, the account field is left untouched.
        if (IsTransfer && await TryAsync(async () =>
        {
            card = await Api.GetAsync<CustomerCardDto>($"api/sales/customers/{customerId}/card");
        }, null))
        {
            // Prefers the account marked as default and falls back to the first listed; with no
            // accounts on the card the field becomes null.
            _model.CounterpartyAccount = card?.BankAccounts.FirstOrDefault(a => a.IsDefault)?.Number
                                         ?? card?.BankAccounts.FirstOrDefault()?.Number;
        }
    }

    /// <summary>
    /// Convenience overload for zero or one settlement; it wraps the single item into a list and
    /// leaves date and note unset.
    /// </summary>
    public Task OpenAsync(RegisterStateDto register, CashDirection direction, SettlementDto? settlement = null)
        => OpenAsync(register, direction, settlement is null ? [] : [settlement]);

    /// <summary>
    /// Resets the dialog for one operation and shows it. Chosen settlements decide the customer
    /// and, through the first item's kind, the direction, and they arrive ticked. With an empty
    /// list the given direction is used and no customer is set.
    /// </summary>
    public async Task OpenAsync(RegisterStateDto register, CashDirection direction,
                                IReadOnlyList<SettlementDto> chosen,
                                DateOnly? date = null, string? dateNote = null)
    {
        // Only the first chosen item decides the direction and the customer; for example a payable
        // first forces Expense even when Income was passed.
        var first = chosen.FirstOrDefault();
        _register = register;
        // Stored as given, so a later open without a note clears the note shown earlier.
        _dateNote = dateNote;

        // An item of the chooser sets the direction itself; otherwise the given one stays.
        _model = new SaveOperationRequest
        {
            RegisterId = register.Id,
            Direction = first is null ? direction
                        : first.Kind == SettlementKind.Payable ? CashDirection.Expense : CashDirection.Income,
            Date = date ?? DateOnly.FromDateTime(DateTime.Today),
            CustomerId = first?.CustomerId,
        };
        // Rows, loaded settlements, the automatic description and the check all come from a
        // previous opening and are cleared before anything loads.
        _rows = [];
        _settlements = [];
        // Copied to a list, so the caller's collection is not held on to.
        _preselected = chosen.ToList();
        _autoDescription = null;
        _check = null;

        await TryAsync(async () =>
        {
            // Inactive customers are kept only when a chosen settlement points at them, so the
            // preselected customer can still be shown in the dropdown.
            _customers = (await Api.GetAsync<List<CustomerDto>>("api/sales/customers"))
                .Where(c => c.IsActive || chosen.Any(x => x.CustomerId == c.Id)).ToList();
        }, null);

        // With a customer, its settlements load and BuildRows merges them with the chosen items;
        // without one, rows come from the chosen items alone.
        if (_model.CustomerId is { } customerId)
        {
            await LoadSettlementsAsync(customerId);
        }
        else
        {
            BuildRows();
        }
        // Rows matching the chosen ids are ticked through Toggle, which fills their full remaining
        // amounts, sets the total and writes the description.
        foreach (var row in _rows.Where(r => chosen.Any(c => c.Id == r.Settlement.Id)))
            Toggle(row, true);

        _open = true;
        // Called explicitly because OpenAsync is invoked from outside this component's own event
        // handlers, which would not re-render it.
        StateHasChanged();
    }

    /// <summary>
    /// A new customer invalidates everything tied to the old one, including the chooser items, so
    /// only this customer's settlements are offered.
    /// </summary>
    private async Task OnCustomerChangedAsync(Guid? customerId)
    {
        _model.CustomerId = customerId;
        _rows = [];
        _settlements = [];
        _preselected = [];

        if (customerId is { } id)
        {
            // Settlements load before the account suggestion; both run only when a customer is
            // chosen, so clearing the dropdown leaves just empty rows.
            await LoadSettlementsAsync(id);
            await SuggestAccountAsync(id);
        }

        // With every row now unselected an automatic description is cleared; a typed one stays.
        UpdateDescription();
    }

    /// <summary>
    /// Switching direction swaps receivables for payables: BuildRows creates new unselected rows,
    /// so the total falls to 0 and selections are lost. Chooser items stay in _preselected, so
    /// switching back shows them again, unticked.
    /// </summary>
    private Task OnDirectionChangedAsync(CashDirection direction)
    {
        _model.Direction = direction;
        BuildRows();
        _model.Amount = Allocated;
        UpdateDescription();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Failure handling is left to TryAsync; if the request does not succeed, _settlements keeps
    /// its earlier value and the rows are still rebuilt from it and _preselected.
    /// </summary>
    private async Task LoadSettlementsAsync(Guid customerId)
    {
        await TryAsync(async () =>
        {
            _settlements = await Api.GetAsync<List<SettlementDto>>($"api/finance/settlements/customer/{customerId}");
        }, null);

        BuildRows();
    }

    /// <summary>
    /// The settlements worth paying in this direction: the loaded ones plus the preselected
    /// ones not among them; only those with something left, by due date.
    /// </summary>
    private void BuildRows()
    {
        // Income pairs with receivables and expense with payables.
        var kind = _model.Direction == CashDirection.Income ? SettlementKind.Receivable : SettlementKind.Payable;
        // Chooser items are appended only when their id is not already loaded, so nothing appears
        // twice; for example loaded A and B with preselected B and C give A, B and C.
        var all = _settlements.Concat(_preselected.Where(c => _settlements.All(s => s.Id != c.Id))).ToList();

        // Settled items (Remaining 0 or less) and those of the other kind are dropped; the rest
        // are sorted by ascending due date.
        _rows = all.Where(s => s.Kind == kind && s.Remaining > 0)
                   .OrderBy(s => s.DueDate).Select(s => new Row(s)).ToList();
    }

    /// <summary>
    /// Ticking a row sets it to settle all that is left in both local and settlement currency;
    /// unticking zeroes both. Either way the total becomes the sum of the selected rows, replacing
    /// any typed total.
    /// </summary>
    private void Toggle(Row row, bool selected)
    {
        row.Selected = selected;
        row.Amount = selected ? row.Settlement.Remaining : 0;
        row.CurrencyAmount = selected ? row.Settlement.CurrencyRemaining ?? 0 : 0;
        _model.Amount = Allocated;
        UpdateDescription();
    }

    /// <summary>
    /// A local row is clamped to its remaining amount; a foreign row takes the value as typed. For
    /// a local row the total only grows: with a total of 1,000.00 and rows of 600 and 400, lowering
    /// the second to 100 leaves the total at 1,000.00, while a foreign row's edit sets the total to
    /// the allocated sum.
    /// </summary>
    private void SetAmount(Row row, decimal value)
    {
        row.Amount = row.Settlement.Currency == null ? Math.Min(value, row.Settlement.Remaining) : value;
        _model.Amount = row.Settlement.Currency == null ? Math.Max(_model.Amount, Allocated) : Allocated;
    }

    /// <summary>For a foreign-currency settlement the amount in the settlement's currency; the local amount follows it.</summary>
    private void SetCurrencyAmount(Row row, decimal value)
    {
        // The currency amount is capped at what is left in that currency, or at 0 when the
        // settlement has none.
        row.CurrencyAmount = Math.Min(value, row.Settlement.CurrencyRemaining ?? 0);
        // Paying the full currency remainder takes the exact local remainder, so no rounding
        // difference stays open; a part payment converts at the settlement rate, rounded to 2
        // places with halves away from zero. For example, with 100 left in currency, 430.50 left
        // locally and rate 4.3, entering 50 gives 215.00 and entering 100 gives 430.50.
        row.Amount = row.CurrencyAmount == row.Settlement.CurrencyRemaining
            ? row.Settlement.Remaining
            : Math.Round(row.CurrencyAmount * row.Settlement.ExchangeRate ?? 0, 2, MidpointRounding.AwayFromZero);
        // Unlike SetAmount for a local row, the total is reset to the allocated sum here.
        _model.Amount = Allocated;
    }

    /// <summary>Fills the description with numbers of the selected settlements – kept, if the user typed their own.</summary>
    private void UpdateDescription()
    {
        // A description counts as typed by the user when it is non-blank and differs from the last
        // automatic text; clearing it lets the automatic text return.
        if (!string.IsNullOrWhiteSpace(_model.Description) && _model.Description != _autoDescription)
            return;

        // Each selected row contributes its number, followed by the supplier document in brackets
        // when one is present.
        var numbers = _rows.Where(r => r.Selected)
                           .Select(r => r.Settlement.SupplierDocument is { Length: > 0 }
                               ? $"{r.Settlement.Number} ({r.Settlement.SupplierDocument})"
                               : r.Settlement.Number).ToList();
        // With nothing selected the automatic text, and therefore the description, becomes null.
        _autoDescription = numbers.Count == 0 ? null : L["Finance.Operation.PaymentFor", string.Join(", ", numbers)].Value;
        _model.Description = _autoDescription;
    }
    /// <summary>
    /// Only stores the text; since it then differs from _autoDescription, UpdateDescription leaves
    /// it alone from then on.
    /// </summary>
    private void OnDescriptionChanged(string value) => _model.Description = value;

    private async Task SaveAsync()
    {
        // Only selected rows with a positive amount become allocations; CurrencyAmount is sent
        // only for foreign-currency settlements and is null for local ones.
        _model.Allocations = _rows.Where(r => r.Selected && r.Amount > 0)
                                  .Select(r => new AllocationRequest
                                  {
                                      SettlementId = r.Settlement.Id, Amount = r.Amount,
                                      CurrencyAmount = r.Settlement.Currency == null ? null : r.CurrencyAmount,
                                  }).ToList();
        CreatedResponse? created = null;
        // The dialog closes and OnSaved fires only when TryAsync reports success; otherwise the
        // dialog stays open with its input intact.
        if (await TryAsync(async () =>
        {
            created = await Api.PostAsync<CreatedResponse>("api/finance/cash/operations", _model);
        }, "Finance.Operation.Saved"))
        {
            _open = false;
            // created is set inside the successful call, so it is read here only on the success
            // path.
            await OnSaved.InvokeAsync(created!.Id);
        }
    }

    /// <summary>
    /// One table line: a settlement with the user's choice and the amounts to settle; Settlement is
    /// fixed once the row is built.
    /// </summary>
    private sealed class Row(SettlementDto settlement)
    {
        public SettlementDto Settlement { get; } = settlement;
        /// <summary>
        /// Changed only through Toggle, which keeps the amounts in step with the selection.
        /// </summary>
        public bool Selected { get; set; }
        /// <summary>
        /// Local amount to allocate; zero while the row is unselected.
        /// </summary>
        public decimal Amount { get; set; }
        /// <summary>Amount in the settlement's own currency – only for a foreign-currency settlement.</summary>
        public decimal CurrencyAmount { get; set; }
    }
}
