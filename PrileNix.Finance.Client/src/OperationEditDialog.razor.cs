/*
 * Edits one cash operation in a modal dialog. OpenAsync copies the operation into an
 * UpdateOperationRequest, loads customers and shows the dialog. The bound inputs write into that
 * request, and Save sends it with a PUT and raises OnSaved. The render tree is built by hand:
 * header, content and footer fragments go into the dialog's templates, and OpenField starts each
 * labelled block, which the caller must close. The operation's allocated amount, settled order
 * payment, register type and direction decide whether the customer is editable and which fields
 * and messages appear.
 */
using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Syncfusion.Blazor.Buttons;
using Syncfusion.Blazor.Calendars;
using Syncfusion.Blazor.DropDowns;
using Syncfusion.Blazor.Inputs;
using Syncfusion.Blazor.Popups;
using PrileNix.Contracts.Client;
using PrileNix.Finance.Contracts;
using PrileNix.Sales.Contracts;

namespace PrileNix.Finance.Client;

public class OperationEditDialog : PluginComponentBase
{
    private bool _open;
    /// <summary>
    /// Null until OpenAsync runs. Until then the content renders empty and the customer is not
    /// editable.
    /// </summary>
    private OperationDto? _operation;
    /// <summary>
    /// Holds the edited values apart from the passed OperationDto, which stays unchanged until the
    /// PUT succeeds.
    /// </summary>
    private UpdateOperationRequest _model = new();
    private List<CustomerDto> _customers = [];

    [Parameter] public EventCallback OnSaved { get; set; }

    /// <summary>
    /// True only when an operation is loaded, its allocated amount is exactly zero, and
    /// OrderPaymentSettled is null. An operation with 0.01 allocated, or with any settled value
    /// including 0, locks the customer.
    /// </summary>
    private bool CanChangeCustomer => _operation is { AllocatedAmount: 0m, OrderPaymentSettled: null };

    public async Task OpenAsync(OperationDto operation)
    {
        _operation = operation;
        _model = new UpdateOperationRequest
        {
            Date = operation.Date,
            Amount = operation.Amount,
            CustomerId = operation.CustomerId,
            Description = operation.Description,
            CounterpartyAccount = operation.CounterpartyAccount
        };
        // Keeps active customers plus the operation's current customer, even if that customer is
        // inactive, so the dropdown can still show the existing value.
        await TryAsync(async () => _customers = (await Api.GetAsync<List<CustomerDto>>("api/sales/customers"))
            .Where(c => c.IsActive || c.Id == operation.CustomerId)
            .ToList());
        // The dialog is made visible after the load attempt, on the next render.
        _open = true;
    }

    private async Task SaveAsync()
    {
        // Uses the operation stored by OpenAsync, so calling this before OpenAsync throws. The
        // dialog closes and OnSaved fires only when TryAsync reports success, and a failed save
        // leaves the dialog open with the edits kept.
        if (await TryAsync(() => Api.PutAsync($"api/finance/cash/operations/{_operation!.Id}", _model),
                "Finance.Operation.Saved"))
        {
            _open = false;
            await OnSaved.InvokeAsync();
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SfDialog>(0);
        builder.AddComponentParameter(1, "IsModal", true);
        builder.AddComponentParameter(2, "Width", "640px");
        builder.AddComponentParameter(3, "ShowCloseIcon", true);
        builder.AddComponentParameter(4, "Visible", _open);
        // Two-way binding of Visible, so closing through the close icon also sets _open to false
        // and the next render does not reopen the dialog.
        builder.AddComponentParameter(5, "VisibleChanged", EventCallback.Factory.Create<bool>(this, value => _open = value));
        builder.AddAttribute(6, "ChildContent", (RenderFragment)(templates =>
        {
            templates.OpenComponent<DialogTemplates>(7);
            templates.AddAttribute(8, "Header", (RenderFragment)RenderHeader);
            // Sequence numbers are fixed constants per call site, which Blazor needs for diffing.
            // The header uses 9–11, the content 13–92 and the footer 94 onward, so the ranges do
            // not overlap.
            templates.AddAttribute(12, "Content", (RenderFragment)RenderContent);
            templates.AddAttribute(93, "FooterTemplate", (RenderFragment)RenderFooter);
            templates.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private void RenderHeader(RenderTreeBuilder builder)
    {
        builder.AddContent(9, L["Finance.Operation.Edit"].Value);
        builder.AddContent(10, " ");
        builder.AddContent(11, _operation?.Number);
    }

    private void RenderContent(RenderTreeBuilder builder)
    {
        if (_operation is null)
        {
            return;
        }

        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "class", "app-form-columns");

        // OpenField uses sequence to sequence+4, so each input starts six numbers later (15 → 21).
        // Closing element 97 ends this field's div.
        OpenField(builder, 15, L["Common.Date"]);
        builder.OpenComponent<SfDatePicker<DateOnly>>(21);
        builder.AddComponentParameter(22, "Value", _model.Date);
        builder.AddComponentParameter(23, "ValueChanged", EventCallback.Factory.Create<DateOnly>(this, value => _model.Date = value));
        builder.AddComponentParameter(24, "ValueExpression", (Expression<Func<DateOnly>>)(() => _model.Date));
        builder.CloseComponent();
        builder.CloseElement();

        OpenField(builder, 26, L["Finance.Settlement.Amount"]);
        builder.OpenComponent<SfNumericTextBox<decimal>>(32);
        // The amount cannot go below zero and is kept to two decimals, shown as N2 without a
        // spinner.
        builder.AddComponentParameter(33, "ShowSpinButton", false);
        builder.AddComponentParameter(34, "Min", 0m);
        builder.AddComponentParameter(35, "Format", "N2");
        builder.AddComponentParameter(36, "Decimals", (int?)2);
        builder.AddComponentParameter(37, "ValidateDecimalOnType", true);
        builder.AddComponentParameter(38, "Value", _model.Amount);
        builder.AddComponentParameter(39, "ValueChanged", EventCallback.Factory.Create<decimal>(this, value => _model.Amount = value));
        builder.AddComponentParameter(40, "ValueExpression", (Expression<Func<decimal>>)(() => _model.Amount));
        builder.CloseComponent();
        builder.CloseElement();

        // Closes the app-form-columns div, so only date and amount sit in the column layout and
        // the remaining fields follow below it.
        builder.CloseElement();

        OpenField(builder, 42, L["Finance.Partner"]);
        builder.OpenComponent<SfDropDownList<Guid?, CustomerDto>>(48);
        builder.AddComponentParameter(49, "DataSource", (IEnumerable<CustomerDto>)_customers);
        builder.AddComponentParameter(50, "AllowFiltering", true);
        builder.AddComponentParameter(51, "FilterType", FilterType.Contains);
        builder.AddComponentParameter(52, "ShowClearButton", true);
        builder.AddComponentParameter(53, "Enabled", CanChangeCustomer);
        builder.AddComponentParameter(54, "Placeholder", L["Finance.Operation.NoCustomer"].Value);
        builder.AddComponentParameter(55, "Value", _model.CustomerId);
        builder.AddComponentParameter(56, "ValueChanged", EventCallback.Factory.Create<Guid?>(this, value => _model.CustomerId = value));
        builder.AddComponentParameter(57, "ValueExpression", (Expression<Func<Guid?>>)(() => _model.CustomerId));
        // Maps the dropdown's value to CustomerDto.Id and its display text to Label. The clear
        // button sets CustomerId to null, which leaves the operation without a customer.
        builder.AddAttribute(58, "ChildContent", (RenderFragment)(settings =>
        {
            settings.OpenComponent<DropDownListFieldSettings>(59);
            settings.AddComponentParameter(60, "Value", "Id");
            settings.AddComponentParameter(61, "Text", "Label");
            settings.CloseComponent();
        }));
        builder.CloseComponent();
        // When the customer is locked, the disabled dropdown is followed by an explanatory message
        // inside the same field block, before the block closes at 140.
        if (!CanChangeCustomer)
        {
            builder.OpenElement(62, "div");
            builder.AddAttribute(63, "class", "app-message");
            builder.AddContent(64, L["Finance.Operation.CustomerFixed"].Value);
            builder.CloseElement();
        }
        builder.CloseElement();

        OpenField(builder, 66, L["Finance.Settlement.Description"]);
        builder.OpenComponent<SfTextBox>(72);
        builder.AddComponentParameter(73, "Value", _model.Description);
        builder.AddComponentParameter(74, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _model.Description = value));
        builder.AddComponentParameter(75, "ValueExpression", (Expression<Func<string>>)(() => _model.Description));
        builder.CloseComponent();
        builder.CloseElement();

        // The counterparty account field appears only for bank operations whose direction is
        // Expense. For other operations the model keeps whatever value OpenAsync copied.
        if (_operation.RegisterType == RegisterType.Bank && _operation.Direction == CashDirection.Expense)
        {
            OpenField(builder, 76, L["Finance.Operation.CounterpartyAccount"]);
            builder.OpenComponent<SfTextBox>(82);
            builder.AddComponentParameter(83, "Value", _model.CounterpartyAccount);
            builder.AddComponentParameter(84, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _model.CounterpartyAccount = value));
            builder.AddComponentParameter(85, "ValueExpression", (Expression<Func<string>>)(() => _model.CounterpartyAccount));
            builder.CloseComponent();
            builder.CloseElement();
        }

        // Shown whenever some of the amount is already allocated, with that amount formatted to
        // two decimals.
        if (_operation.AllocatedAmount > 0m)
        {
            builder.OpenElement(86, "p");
            builder.AddAttribute(87, "class", "app-message");
            builder.AddContent(88, L["Finance.Operation.EditAllocated", _operation.AllocatedAmount.ToString("N2")].Value);
            builder.CloseElement();
        }

        // Compares the current edited amount on each render, so the error follows typing. Example:
        // settled 100 and amount 80 shows it, while amount 100 or settled 0 does not.
        // role="status" lets assistive technology announce the change.
        if (_operation.OrderPaymentSettled is { } settled && settled > 0m && _model.Amount < settled)
        {
            builder.OpenElement(89, "p");
            builder.AddAttribute(90, "class", "app-error");
            builder.AddAttribute(91, "role", "status");
            builder.AddContent(92, L["Finance.Operation.EditUndoesInvoice", settled.ToString("N2")].Value);
            builder.CloseElement();
        }
    }

    private void RenderFooter(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SfButton>(94);
        builder.AddComponentParameter(95, "CssClass", "e-primary");
        builder.AddComponentParameter(96, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
        builder.AddAttribute(97, "ChildContent", (RenderFragment)(content => content.AddContent(98, L["Common.Save"].Value)));
        builder.CloseComponent();

        builder.OpenComponent<SfButton>(100);
        // Cancel only hides the dialog and does not reset _model. The next OpenAsync rebuilds the
        // model from the operation anyway.
        builder.AddComponentParameter(101, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _open = false));
        builder.AddAttribute(102, "ChildContent", (RenderFragment)(content => content.AddContent(103, L["Common.Cancel"].Value)));
        builder.CloseComponent();
    }

    // Opens a field block with its label; the caller closes the block after adding the input.
    private static void OpenField(RenderTreeBuilder builder, int sequence, string label)
    {
        // The div opened here is left open on purpose, and the label element is closed before
        // returning.
        builder.OpenElement(sequence, "div");
        builder.AddAttribute(sequence + 1, "class", "app-field");
        builder.OpenElement(sequence + 2, "label");
        builder.AddAttribute(sequence + 3, "class", "app-label");
        builder.AddContent(sequence + 4, label);
        builder.CloseElement();
    }
}
