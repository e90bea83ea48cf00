/*
 * Builds the order dialog's form by hand with RenderTreeBuilder: a validator, a grid of buyer
 * fields, a grid of terms, a reservation checkbox, the lines editor, a note, a validation summary
 * and the save and cancel buttons. Each field goes through Field, which wraps it in a labelled div
 * inside two regions, so sequence numbers restart at zero in each helper and each field. Plain
 * inputs write straight into _model through ValueChanged callbacks. Customer, recipient, basis,
 * delivery date and currency changes go to handlers of the partial class instead, and the lines
 * editor reports back through OnChanged.
 */
using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using PrileNix.Contracts.Client;
using PrileNix.Contracts.Client.Forms;
using PrileNix.Contracts.Forms;
using PrileNix.Sales.Client.Lines;
using PrileNix.Sales.Contracts;
using Syncfusion.Blazor.Buttons;
using Syncfusion.Blazor.Calendars;
using Syncfusion.Blazor.DropDowns;
using Syncfusion.Blazor.Inputs;

namespace PrileNix.Sales.Client;

/// <summary>The order form: buyer and delivery, terms, currency, reservation, lines and note.</summary>
public partial class OrderDialog
{
    private void BuildFormContent(RenderTreeBuilder builder)
    {
        // Validates against the CreateSalesOrderRequest rules; the ValidationMessage components
        // and the ValidationSummary below show what it finds.
        builder.OpenComponent<FluentValidator<CreateSalesOrderRequest>>(0);
        builder.CloseComponent();

        builder.OpenElement(1, "div");
        builder.AddAttribute(2, "class", "app-form-grid");
        // Regions give BuildBuyer and BuildTerms their own sequence space, so their numbers from 0
        // never clash with this method's.
        builder.OpenRegion(3);
        BuildBuyer(builder);
        builder.CloseRegion();
        builder.CloseElement();

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "app-form-grid");
        builder.OpenRegion(6);
        BuildTerms(builder);
        builder.CloseRegion();
        builder.CloseElement();

        // Ticking the box marks every line; single lines can still be changed in the editor.
        builder.OpenComponent<SfCheckBox<bool>>(7);
        builder.AddComponentParameter(8, "Label", L["Sales.Reservation.Reserve"].Value);
        // The box shows the dialog's own flag and does not read it back from the lines, so it
        // stays as ticked even after single lines are changed.
        builder.AddComponentParameter(9, "Checked", _reserveStock);
        builder.AddComponentParameter(10, "CheckedChanged", EventCallback.Factory.Create<bool>(this, value =>
        {
            _reserveStock = value;
            // ApplyReserveToAll pushes the new flag onto the existing lines; the same flag also
            // reaches the editor as ReserveNew.
            ApplyReserveToAll();
        }));
        builder.CloseComponent();

        builder.OpenComponent<LinesEditor>(11);
        builder.AddComponentParameter(12, "CustomerId", (Guid?)_model.CustomerId);
        builder.AddComponentParameter(13, "Sale", true);
        builder.AddComponentParameter(14, "ShowReservation", true);
        builder.AddComponentParameter(15, "ReserveNew", _reserveStock);
        builder.AddComponentParameter(16, "Lines", _model.Lines);
        builder.AddComponentParameter(17, "Products", (IReadOnlyList<LineProduct>)_products);
        builder.AddComponentParameter(18, "VatRates", (IReadOnlyList<VatChoice>)_vatRates);
        builder.AddComponentParameter(19, "Fields", (IReadOnlyList<CustomFieldDto>)_lineFields);
        builder.AddComponentParameter(20, "Basis", Basis);
        builder.AddComponentParameter(21, "Vat", _vat);
        builder.AddComponentParameter(22, "HeaderDiscount", HeaderDiscount);
        // With no currency on the order no rate is passed. With a currency but no loaded rate,
        // _rate?.Rate is null as well.
        builder.AddComponentParameter(23, "Rate", _model.Currency is null ? null : _rate?.Rate);
        builder.AddComponentParameter(24, "Currency", _model.Currency);
        // Any change in the editor re-renders this form, so the parts that read the lines reflect
        // their new state.
        builder.AddComponentParameter(25, "OnChanged", EventCallback.Factory.Create(this, StateHasChanged));
        // The reference is assigned after the editor renders, which lets other code in the dialog
        // call it directly.
        builder.AddComponentReferenceCapture(26, value => _linesEditor = (LinesEditor)value);
        builder.CloseComponent();

        builder.OpenElement(27, "div");
        builder.AddAttribute(28, "class", "app-field");
        builder.OpenElement(29, "label");
        builder.AddContent(30, L["Sales.Document.Notes"].Value);
        builder.CloseElement();
        builder.OpenComponent<SfTextBox>(31);
        builder.AddComponentParameter(32, "Multiline", true);
        builder.AddComponentParameter(33, "MaxLength", 500);
        builder.AddComponentParameter(34, "Value", _model.Note);
        builder.AddComponentParameter(35, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _model.Note = value));
        // ValueExpression tells the box which model member it edits, so validation can tie its
        // messages to Note.
        builder.AddComponentParameter(36, "ValueExpression", (Expression<Func<string?>>)(() => _model.Note));
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenComponent<ValidationSummary>(37);
        builder.CloseComponent();

        builder.OpenElement(38, "div");
        builder.AddAttribute(39, "class", "app-actions");
        builder.OpenComponent<SfButton>(40);
        builder.AddComponentParameter(41, "CssClass", "e-primary");
        // As a submit button it submits the surrounding form and runs validation, while Cancel
        // below is a plain button that only closes the dialog.
        builder.AddComponentParameter(42, "type", "submit");
        builder.AddAttribute(43, "ChildContent", (RenderFragment)(content => content.AddContent(44, L["Common.Save"].Value)));
        builder.CloseComponent();
        builder.OpenComponent<SfButton>(45);
        builder.AddComponentParameter(46, "type", "button");
        // Cancel only sets _dialogOpen to false and leaves _model as edited.
        builder.AddComponentParameter(47, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _dialogOpen = false));
        builder.AddAttribute(48, "ChildContent", (RenderFragment)(content => content.AddContent(49, L["Common.Cancel"].Value)));
        builder.CloseComponent();
        builder.CloseElement();
    }

    /// <summary>Buyer, recipient, delivery address and the warehouse the goods leave from.</summary>
    private void BuildBuyer(RenderTreeBuilder builder)
    {
        // Here 0 to 3 number the Field regions; inside each callback the numbers start again from
        // 0 because Field opens a nested region.
        Field(builder, 0, "Sales.Customer", field =>
        {
            field.OpenComponent<SfDropDownList<Guid, CustomerDto>>(0);
            field.AddComponentParameter(1, "DataSource", _customers);
            field.AddComponentParameter(2, "Value", _model.CustomerId);
            field.AddComponentParameter(3, "AllowFiltering", true);
            field.AddComponentParameter(4, "FilterType", FilterType.Contains);
            // The customer goes through OnCustomerChangedAsync instead of the plain assignment
            // that the warehouse and the note use.
            field.AddComponentParameter(5, "ValueChanged", EventCallback.Factory.Create<Guid>(this, OnCustomerChangedAsync));
            field.AddComponentParameter(6, "ChildContent", (RenderFragment)(content =>
            {
                // Binds the list to CustomerDto: Id is the stored value and Label the shown text.
                content.OpenComponent<DropDownListFieldSettings>(7);
                content.AddComponentParameter(8, "Value", "Id");
                content.AddComponentParameter(9, "Text", "Label");
                content.CloseComponent();
            }));
            field.CloseComponent();
            field.OpenComponent<ValidationMessage<Guid>>(10);
            // Points the message at CustomerId, so the validator's errors on that member show
            // under this list.
            field.AddComponentParameter(11, "For", (Expression<Func<Guid>>)(() => _model.CustomerId));
            field.CloseComponent();
        });

        // The recipient field renders only when _delivery is loaded and offers at least one
        // recipient. Otherwise sequence 1 is simply skipped.
        if (_delivery is { Recipients.Count: > 0 } delivery)
        {
            Field(builder, 1, "Sales.Order.Recipient", field =>
            {
                field.OpenComponent<SfDropDownList<Guid?, CustomerRefDto>>(0);
                field.AddComponentParameter(1, "DataSource", delivery.Recipients);
                field.AddComponentParameter(2, "Value", _model.RecipientId);
                // The clear button lets the recipient go back to null, meaning none is chosen.
                field.AddComponentParameter(3, "ShowClearButton", true);
                field.AddComponentParameter(4, "ValueChanged", EventCallback.Factory.Create<Guid?>(this, OnRecipientChanged));
                field.AddComponentParameter(5, "ChildContent", (RenderFragment)(content =>
                {
                    content.OpenComponent<DropDownListFieldSettings>(6);
                    content.AddComponentParameter(7, "Value", "Id");
                    content.AddComponentParameter(8, "Text", "Name");
                    content.CloseComponent();
                }));
                field.CloseComponent();
            });
        }

        Field(builder, 2, "Sales.Order.DeliveryAddress", field =>
        {
            // An opened order keeps its stored delivery until the buyer or recipient changes.
            if (_model.KeepDelivery && !string.IsNullOrEmpty(_currentDelivery))
            {
                field.OpenElement(0, "div");
                // The stored text is multi-line and is shown on one line; for example "A\nB\nC"
                // becomes "A, B, C".
                field.AddContent(1, string.Join(", ", _currentDelivery.Split('\n')));
                field.CloseElement();
                // Returning here skips the dropdown, so the read-only text replaces it until
                // KeepDelivery is off or the stored text is empty.
                return;
            }
            field.OpenComponent<SfDropDownList<Guid?, DeliveryOptionDto>>(2);
            field.AddComponentParameter(3, "DataSource", Addresses.ToList());
            // Options are keyed by AddressId, and a null value means no address is chosen.
            field.AddComponentParameter(4, "Value", _model.DeliveryAddressId);
            field.AddComponentParameter(5, "ShowClearButton", true);
            field.AddComponentParameter(6, "ValueChanged", EventCallback.Factory.Create<Guid?>(this, id => _model.DeliveryAddressId = id));
            field.AddComponentParameter(7, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenComponent<DropDownListFieldSettings>(8);
                content.AddComponentParameter(9, "Value", "AddressId");
                content.AddComponentParameter(10, "Text", "Label");
                content.CloseComponent();
            }));
            field.CloseComponent();
        });

        Field(builder, 3, "Sales.Order.Warehouse", field =>
        {
            field.OpenComponent<SfDropDownList<Guid, WarehouseLookup>>(0);
            field.AddComponentParameter(1, "DataSource", _warehouses);
            // WarehouseId is a non-nullable Guid, so this list has no clear button and is set by
            // direct assignment.
            field.AddComponentParameter(2, "Value", _model.WarehouseId);
            field.AddComponentParameter(3, "ValueChanged", EventCallback.Factory.Create<Guid>(this, id => _model.WarehouseId = id));
            field.AddComponentParameter(4, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenComponent<DropDownListFieldSettings>(5);
                content.AddComponentParameter(6, "Value", "Id");
                content.AddComponentParameter(7, "Text", "Name");
                content.CloseComponent();
            }));
            field.CloseComponent();
            field.OpenComponent<ValidationMessage<Guid>>(8);
            field.AddComponentParameter(9, "For", (Expression<Func<Guid>>)(() => _model.WarehouseId));
            field.CloseComponent();
        });
    }

    /// <summary>Payment, discount, price basis, customer's number, delivery day and currency.
    /// Empty terms fall back to the buyer's, shown as placeholders.</summary>
    private void BuildTerms(RenderTreeBuilder builder)
    {
        Field(builder, 0, "Sales.Customer.PaymentMethod", field =>
        {
            field.OpenComponent<SfDropDownList<string, SelectOption<string>>>(0);
            field.AddComponentParameter(1, "DataSource", _paymentMethods);
            field.AddComponentParameter(2, "Value", _model.PaymentMethod);
            field.AddComponentParameter(3, "ShowClearButton", true);
            // The placeholder shows the buyer's default: the matching option's text, else the raw
            // code, else nothing when _delivery is null. For example, with _delivery.PaymentMethod
            // "X" and an option whose Value is "X" and Text is "Transfer", it shows "Transfer".
            field.AddComponentParameter(4, "Placeholder",
                _paymentMethods.FirstOrDefault(m => m.Value == _delivery?.PaymentMethod)?.Text ?? _delivery?.PaymentMethod);
            field.AddComponentParameter(5, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _model.PaymentMethod = value));
            field.AddComponentParameter(6, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenComponent<DropDownListFieldSettings>(7);
                content.AddComponentParameter(8, "Value", "Value");
                content.AddComponentParameter(9, "Text", "Text");
                content.CloseComponent();
            }));
            field.CloseComponent();
        });

        Field(builder, 1, "Sales.Customer.PaymentTermDays", field =>
        {
            field.OpenComponent<SfNumericTextBox<int?>>(0);
            // Allows 0 to 365 days, and Format "0" shows whole numbers only.
            field.AddComponentParameter(1, "Min", (int?)0);
            field.AddComponentParameter(2, "Max", (int?)365);
            field.AddComponentParameter(3, "Format", "0");
            field.AddComponentParameter(4, "ShowSpinButton", false);
            // Shows the buyer's term as a hint; with no delivery data the whole chain is null and
            // there is no placeholder.
            field.AddComponentParameter(5, "Placeholder", _delivery?.PaymentTermDays.ToString());
            field.AddComponentParameter(6, "Value", _model.PaymentTermDays);
            field.AddComponentParameter(7, "ValueChanged", EventCallback.Factory.Create<int?>(this, value => _model.PaymentTermDays = value));
            field.AddComponentParameter(8, "ValueExpression", (Expression<Func<int?>>)(() => _model.PaymentTermDays));
            field.CloseComponent();
        });

        Field(builder, 2, "Sales.Document.HeaderDiscount", field =>
        {
            field.OpenComponent<SfNumericTextBox<decimal?>>(0);
            // Negative values are allowed down to -1000, and the upper limit is 100.
            field.AddComponentParameter(1, "Min", (decimal?)-1000m);
            field.AddComponentParameter(2, "Max", (decimal?)100m);
            field.AddComponentParameter(3, "Format", "0.##");
            field.AddComponentParameter(4, "ShowSpinButton", false);
            // When no discount is typed, the placeholder shows the customer's discount with at
            // most two decimals: 10 prints as "10", and 12.345 prints as "12.35" in an English
            // culture.
            field.AddComponentParameter(5, "Placeholder", L["Sales.Document.CustomerDiscount", CustomerDiscount.ToString("0.##")].Value);
            field.AddComponentParameter(6, "Value", _model.DiscountPercent);
            field.AddComponentParameter(7, "ValueChanged", EventCallback.Factory.Create<decimal?>(this, value => _model.DiscountPercent = value));
            field.AddComponentParameter(8, "ValueExpression", (Expression<Func<decimal?>>)(() => _model.DiscountPercent));
            field.CloseComponent();
        });

        Field(builder, 3, "Sales.PriceBasis", field =>
        {
            field.OpenComponent<EnumDropDown<PriceBasis>>(0);
            // Basis is a dialog property and not a _model member. ChangeBasis handles the switch,
            // and the lines editor receives the same Basis.
            field.AddComponentParameter(1, "Value", Basis);
            field.AddComponentParameter(2, "ValueChanged", EventCallback.Factory.Create<PriceBasis>(this, ChangeBasis));
            field.CloseComponent();
        });

        Field(builder, 4, "Sales.Order.CustomerOrderNumber", field =>
        {
            field.OpenComponent<SfTextBox>(0);
            // The customer's own order number is limited to 64 characters.
            field.AddComponentParameter(1, "MaxLength", 64);
            field.AddComponentParameter(2, "Value", _model.CustomerOrderNumber);
            field.AddComponentParameter(3, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _model.CustomerOrderNumber = value));
            field.AddComponentParameter(4, "ValueExpression", (Expression<Func<string?>>)(() => _model.CustomerOrderNumber));
            field.CloseComponent();
        });

        Field(builder, 5, "Sales.Order.DeliveryDate", field =>
        {
            field.OpenComponent<SfDatePicker<DateOnly?>>(0);
            field.AddComponentParameter(1, "ShowClearButton", true);
            field.AddComponentParameter(2, "Value", _model.DeliveryDate);
            // The date goes through SetDeliveryDate instead of a plain assignment, and the time
            // pickers below render only while it is set.
            field.AddComponentParameter(3, "ValueChanged", EventCallback.Factory.Create<DateOnly?>(this, SetDeliveryDate));
            field.AddComponentParameter(4, "ValueExpression", (Expression<Func<DateOnly?>>)(() => _model.DeliveryDate));
            field.CloseComponent();
            // The hours are offered once a day is set; clearing the day clears them.
            if (_model.DeliveryDate is not null)
            {
                // Sequences 5 to 12 are reserved whether or not the pickers render, so the
                // messages after them keep 13 to 16 and Blazor can diff both cases.
                field.OpenComponent<SfTimePicker<TimeOnly?>>(5);
                field.AddComponentParameter(6, "Value", _model.DeliveryFrom);
                field.AddComponentParameter(7, "ValueChanged", EventCallback.Factory.Create<TimeOnly?>(this, value => _model.DeliveryFrom = value));
                field.AddComponentParameter(8, "ValueExpression", (Expression<Func<TimeOnly?>>)(() => _model.DeliveryFrom));
                field.CloseComponent();
                field.OpenComponent<SfTimePicker<TimeOnly?>>(9);
                field.AddComponentParameter(10, "Value", _model.DeliveryTo);
                field.AddComponentParameter(11, "ValueChanged", EventCallback.Factory.Create<TimeOnly?>(this, value => _model.DeliveryTo = value));
                field.AddComponentParameter(12, "ValueExpression", (Expression<Func<TimeOnly?>>)(() => _model.DeliveryTo));
                field.CloseComponent();
            }
            field.OpenComponent<ValidationMessage<DateOnly?>>(13);
            field.AddComponentParameter(14, "For", (Expression<Func<DateOnly?>>)(() => _model.DeliveryDate));
            field.CloseComponent();
            field.OpenComponent<ValidationMessage<TimeOnly?>>(15);
            // This message is tied to DeliveryTo, so errors on that member show here; DeliveryFrom
            // has no message of its own.
            field.AddComponentParameter(16, "For", (Expression<Func<TimeOnly?>>)(() => _model.DeliveryTo));
            field.CloseComponent();
        });

        // A currency is offered only when more than one is active, or the order already has one.
        if (CurrencyCodes.Count > 1)
        {
            Field(builder, 6, "Sales.Document.Currency", field =>
            {
                field.OpenComponent<SfDropDownList<string, string>>(0);
                field.AddComponentParameter(1, "DataSource", CurrencyCodes);
                // With no currency on the order the list shows _baseCurrency, so null on the model
                // reads as the base currency.
                field.AddComponentParameter(2, "Value", _model.Currency ?? _baseCurrency);
                // The choice goes through ChangeCurrencyAsync instead of a plain assignment, and
                // its outcome shows below as _rateError or _rate.
                field.AddComponentParameter(3, "ValueChanged", EventCallback.Factory.Create<string>(this, ChangeCurrencyAsync));
                field.CloseComponent();
                // A rate error takes precedence over the rate info, and role alert makes screen
                // readers announce it.
                if (_rateError is { } error)
                {
                    field.OpenElement(4, "div");
                    field.AddAttribute(5, "class", "app-error");
                    field.AddAttribute(6, "role", "alert");
                    field.AddContent(7, error);
                    field.CloseElement();
                }
                else if (_model.Currency is not null && _rate is { } rate)
                {
                    field.OpenElement(8, "div");
                    field.AddAttribute(9, "class", "app-message");
                    field.AddContent(10, L["Sales.Order.RateInfo", rate.Rate.ToString("0.0000##"), rate.Table, rate.Date.ToString("d")].Value);
                    field.CloseElement();
                }
            });
        }
    }

    /// <summary>One labelled field; each field renders inside its own region.</summary>
    private void Field(RenderTreeBuilder builder, int sequence, string labelKey, Action<RenderTreeBuilder> content)
    {
        // The outer region gives each field its own sequence space under the caller's number, and
        // the inner region at 4 does the same for the callback, so every callback can number from
        // 0.
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "app-field");
        builder.OpenElement(2, "label");
        // The label key is looked up in the localizer on each render, so the label follows the
        // current language.
        builder.AddContent(3, L[labelKey].Value);
        builder.CloseElement();
        builder.OpenRegion(4);
        content(builder);
        builder.CloseRegion();
        builder.CloseElement();
        builder.CloseRegion();
    }
}
