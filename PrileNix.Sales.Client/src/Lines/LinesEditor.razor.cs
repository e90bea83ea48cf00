/*
 * Renders the document's line table by hand through a RenderTreeBuilder: one row per line with
 * product, name, quantity, price, discount, VAT or value, reservation and custom-field cells, then
 * an add button, the totals and one shared details dialog. Totals come from Result, which reruns
 * LinePricing.Calculate on every read, so rows and summary always reflect the current Lines list,
 * which is mutated in place. A product change flows through ChangeProductAsync into PriceAsync,
 * which asks SalesPriceClient for a customer price and remembers server-priced lines in _sourced;
 * typing a price or discount drops a line from that map. Three dictionaries keyed by line hold
 * per-row component references and remembered prices, and Remove clears all of them together.
 * Pages call FocusProductAsync and RepriceAsync and read Result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using Syncfusion.Blazor.Buttons;
using Syncfusion.Blazor.DropDowns;
using Syncfusion.Blazor.Inputs;
using PrileNix.Catalog.Contracts;
using PrileNix.Contracts.Client;
using PrileNix.Contracts.Client.Forms;
using PrileNix.Contracts.Forms;
using PrileNix.Sales.Contracts;

namespace PrileNix.Sales.Client.Lines;

/// <summary>Document line table editor — a component, so every row shows live totals (solution invariant 7).</summary>
public class LinesEditor : PluginComponentBase
{
    /// <summary>
    /// The provider is injected so the optional IProductPicker can be looked up with GetService,
    /// which returns null when no picker is registered instead of throwing.
    /// </summary>
    [Inject] private IServiceProvider Services { get; set; } = default!;

    /// <summary>
    /// Used only by PriceAsync: ActiveAsync gates the lookup and GetAsync returns server prices
    /// keyed by product id.
    /// </summary>
    [Inject] private SalesPriceClient Prices { get; set; } = default!;

    /// <summary>
    /// The single details dialog, captured when BuildRenderTree renders it; null before the first
    /// render, so OpenDetails uses ?. and simply does nothing until then.
    /// </summary>
    private LineDetailsDialog? _details;

    /// <summary>
    /// Set in OnInitializedAsync only when a picker is registered and IsAllowedAsync returns true;
    /// the "add many" button renders only when it is non-null, which is why PickAsync may use
    /// _picker! without a check.
    /// </summary>
    private IProductPicker? _picker;

    /// <summary>The product picker of each row — to put the focus on it.</summary>
    private readonly Dictionary<SalesOrderLineRequest, SearchableDropDown<LineProduct>> _productOf = new();

    /// <summary>The details button of each row — the control the focus returns to.</summary>
    private readonly Dictionary<SalesOrderLineRequest, SfButton> _detailsOf = new();

    /// <summary>The lines whose price came from a source (contract, price list), with that price and the source's text.</summary>
    private readonly Dictionary<SalesOrderLineRequest, (decimal Price, string? Text)> _sourced = new();

    /// <summary>
    /// Disables every input, hides the add, pick and delete buttons, and makes the details dialog
    /// read-only as well.
    /// </summary>
    [Parameter] public bool ReadOnly { get; set; }

    /// <summary>The set of lines being edited — mutated in place.</summary>
    [Parameter, EditorRequired] public List<SalesOrderLineRequest> Lines { get; set; } = new();

    /// <summary>All active products, with VAT and price snapshot.</summary>
    [Parameter, EditorRequired] public IReadOnlyList<LineProduct> Products { get; set; } = Array.Empty<LineProduct>();

    /// <summary>Active VAT scales.</summary>
    [Parameter, EditorRequired] public IReadOnlyList<VatChoice> VatRates { get; set; } = Array.Empty<VatChoice>();

    /// <summary>Custom fields of component <c>line</c>, filtered by product applicability on each row.</summary>
    [Parameter] public IReadOnlyList<CustomFieldDto> Fields { get; set; } = Array.Empty<CustomFieldDto>();

    /// <summary>Whether the line details dialog is editable.</summary>
    [Parameter] public bool EditDetails { get; set; } = true;

    /// <summary>Whether the line discount column is shown.</summary>
    [Parameter] public bool ShowDiscount { get; set; } = true;

    /// <summary>Whether the line reservation columns are shown.</summary>
    [Parameter] public bool ShowReservation { get; set; }

    /// <summary>Default for the "to reserve" toggle on a line that has not set it.</summary>
    [Parameter] public bool ReserveNew { get; set; }

    /// <summary>Whether this document is a sale — drives the price column: the final price one invoice charges, not a list price filled in by hand. Purchase documents type the price instead.</summary>
    [Parameter] public bool Sale { get; set; }

    /// <summary>Gross or net: which price the price field stores.</summary>
    [Parameter] public PriceBasis Basis { get; set; }

    /// <summary>How the document total relates the VAT to the lines.</summary>
    [Parameter] public VatCalculation Vat { get; set; }

    /// <summary>The document's rate to local currency.</summary>
    [Parameter] public decimal? Rate { get; set; }

    /// <summary>The document's currency.</summary>
    [Parameter] public string? Currency { get; set; }

    /// <summary>The whole document's discount.</summary>
    [Parameter] public DocumentDiscount HeaderDiscount { get; set; }

    /// <summary>The customer — the context a contract-specific price matches by. <c>null</c> for a cash sale.</summary>
    [Parameter] public Guid? CustomerId { get; set; }

    /// <summary>The priced-at date; <c>null</c> is now.</summary>
    [Parameter] public DateOnly? PriceDate { get; set; }

    /// <summary>
    /// BuildHead and BuildRow both test this same value, so the extra discount header and its cells
    /// always appear together and the columns stay aligned; a header discount of 0 hides the
    /// column.
    /// </summary>
    private bool ShowTotalDiscount => ShowDiscount && HeaderDiscount.Percent != 0;

    /// <summary>Fires when the line product changes. Awaited (solution invariant 15).</summary>
    [Parameter] public EventCallback<SalesOrderLineRequest> OnProductChanged { get; set; }

    /// <summary>Fires on any line change (product, quantity, price, VAT, discount). Awaited.</summary>
    [Parameter] public EventCallback OnChanged { get; set; }

    /// <summary>
    /// Bound to the table's focusout as well as awaited after product, rate and pick changes;
    /// quantity, name, reservation and typed price edits only mutate the line and rely on focus
    /// leaving the field to notify the parent.
    /// </summary>
    private Task ChangedAsync() => OnChanged.InvokeAsync();

    /// <summary>Applies a typed price to <c>line</c> — the line no longer follows its source.</summary>
    private void TypePrice(SalesOrderLineRequest line, decimal price)
    {
        // A value equal to the current list price is no change, so the line keeps its source; for
        // example re-confirming a contract price of 12.50 does not turn it into a typed price.
        if (price == LinePricing.List(line, Basis)) return;
        // The typed value is stored, LinePricing.Typed is applied, and the line leaves _sourced so
        // RepriceAsync can no longer match it by its remembered source price.
        line.ListPrice = price;
        LinePricing.Typed(line);
        _sourced.Remove(line);
    }

    /// <summary>Applies a typed discount to <c>line</c> — the line no longer follows its source.</summary>
    private void TypeDiscount(SalesOrderLineRequest line, decimal? discount)
    {
        // GetValueOrDefault makes null and 0 equal, so clearing an empty discount field (null to 0
        // or back) is not treated as a typed discount and the line keeps its source.
        if (discount.GetValueOrDefault() == line.DiscountPercent.GetValueOrDefault()) return;
        // Same order as TypePrice: store the value, apply LinePricing.Typed, then forget the
        // remembered source price.
        line.DiscountPercent = discount;
        LinePricing.Typed(line);
        _sourced.Remove(line);
    }

    /// <summary>The contract permission — the only one that may type a price under a binding contract.</summary>
    private bool _overrideBinding;

    protected override async Task OnInitializedAsync()
    {
        await base.OnInitializedAsync();
        // Read once at initialisation; it decides through LinePricing.PriceEditable whether price
        // and discount cells are enabled and is handed to the details dialog, so a later change of
        // rights only shows after the component is created again.
        _overrideBinding = await HasPermissionAsync("sales.prices.override_contract");
        // The picker is optional — used only when registered and allowed.
        IProductPicker? picker = Services.GetService<IProductPicker>();
        // Both conditions must hold; an unregistered or disallowed picker leaves _picker null and
        // the pick button is not rendered.
        if (picker is not null && await picker.IsAllowedAsync())
            _picker = picker;
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed literals per call site, as the Blazor diff requires; every
        // row reuses 200 to 325 and rows are told apart by SetKey instead.
        builder.OpenElement(0, "table");
        builder.AddAttribute(1, "class", "app-lines");
        // focusout bubbles, so focus leaving any input inside the table raises OnChanged once;
        // this is how typed quantities, names and prices reach the parent without a callback on
        // each field.
        builder.AddAttribute(2, "onfocusout", EventCallback.Factory.Create<FocusEventArgs>(this, ChangedAsync));
        BuildHead(builder);
        builder.OpenElement(3, "tbody");
        // Read once and shared by all rows and the summary, because every read of Result runs the
        // whole calculation again.
        DocumentCalculationResult result = Result;
        for (int i = 0; i < Lines.Count; i++)
        {
            // Calculated lines are matched to Lines by index; if the result holds fewer lines, the
            // row gets null and its value cells render empty.
            CalculatedLine? calculated = i < result.Lines.Count ? result.Lines[i] : null;
            BuildRow(builder, Lines[i], i + 1, calculated);
        }
        builder.CloseElement();
        builder.CloseElement();

        if (!ReadOnly)
        {
            builder.OpenComponent<SfButton>(4);
            builder.AddComponentParameter(5, "CssClass", "e-small");
            builder.AddComponentParameter(6, "type", "button");
            builder.AddComponentParameter(7, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this,
                () => Lines.Add(new SalesOrderLineRequest { CustomFields = new() })));
            builder.AddAttribute(8, "ChildContent", (RenderFragment)(content => content.AddContent(9, L["Common.AddLine"].Value)));
            builder.CloseComponent();
            if (_picker is not null)
            {
                builder.OpenComponent<SfButton>(10);
                builder.AddComponentParameter(11, "CssClass", "e-small");
                builder.AddComponentParameter(12, "type", "button");
                builder.AddComponentParameter(13, "IconCss", "e-icons e-plus");
                builder.AddComponentParameter(14, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, PickAsync));
                builder.AddAttribute(15, "ChildContent", (RenderFragment)(content => content.AddContent(16, L["Catalog.Picker.AddMany"].Value)));
                builder.CloseComponent();
            }
        }

        // The summary reuses the same result as the rows, so row values and totals come from one
        // calculation.
        BuildSummary(builder, result);

        builder.OpenComponent<LineDetailsDialog>(17);
        builder.AddComponentParameter(18, "Products", Products);
        builder.AddComponentParameter(19, "VatRates", VatRates);
        builder.AddComponentParameter(20, "Fields", Fields);
        // The dialog is read-only when the editor is, or when details editing is switched off even
        // on an editable document.
        builder.AddComponentParameter(21, "ReadOnly", ReadOnly || !EditDetails);
        builder.AddComponentParameter(22, "Basis", Basis);
        builder.AddComponentParameter(23, "HeaderDiscount", HeaderDiscount);
        builder.AddComponentParameter(24, "ShowDiscount", ShowDiscount);
        builder.AddComponentParameter(25, "Rate", Rate);
        builder.AddComponentParameter(26, "Currency", Currency);
        builder.AddComponentParameter(27, "OverrideBinding", _overrideBinding);
        // The captured reference is what OpenDetails calls; the dialog is rendered once for all
        // rows and given the line on opening.
        builder.AddComponentReferenceCapture(28, value => _details = (LineDetailsDialog)value);
        builder.CloseComponent();
    }

    /// <summary>The header row — the columns follow the kind of document and the shown options.</summary>
    private void BuildHead(RenderTreeBuilder builder)
    {
        // Header cells are emitted in the same order and under the same conditions as BuildRow's
        // cells; a column added here needs its cell added there in the same place.
        builder.OpenElement(100, "thead");
        builder.OpenElement(101, "tr");
        builder.OpenElement(102, "th");
        builder.AddAttribute(103, "class", "app-line-no");
        builder.AddContent(104, L["Print.No"].Value);
        builder.CloseElement();
        builder.OpenElement(105, "th");
        builder.AddAttribute(106, "class", "app-line-actions");
        builder.OpenElement(107, "span");
        builder.AddAttribute(108, "class", "app-visually-hidden");
        builder.AddContent(109, L["Common.Actions"].Value);
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(110, "th");
        builder.AddContent(111, L["Sales.Order.Product"].Value);
        builder.CloseElement();
        builder.OpenElement(112, "th");
        builder.AddContent(113, L["Sales.Line.Name"].Value);
        builder.CloseElement();
        builder.OpenElement(114, "th");
        builder.AddContent(115, L["Common.Quantity"].Value);
        builder.CloseElement();

        // On a sale the list-price label is only the price column's tooltip, and only while
        // discounts show; on a purchase it is the heading of the editable price column.
        string listPrice = Basis == PriceBasis.Gross ? "Sales.Line.ListGrossPrice" : "Sales.Line.ListNetPrice";
        if (Sale)
        {
            builder.OpenElement(116, "th");
            builder.AddAttribute(117, "class", "app-number");
            builder.AddAttribute(118, "title", ShowDiscount ? L[listPrice].Value : null);
            builder.AddContent(119, L[Basis == PriceBasis.Gross ? "Sales.Line.GrossPrice" : "Sales.Order.NetPrice"].Value);
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(120, "th");
            builder.AddContent(121, L[listPrice].Value);
            builder.CloseElement();
        }

        if (ShowDiscount)
        {
            builder.OpenElement(122, "th");
            builder.AddContent(123, L["Sales.Line.Discount"].Value);
            builder.CloseElement();
        }

        // Appears only under ShowTotalDiscount, the same test BuildRow uses for its cells.
        if (ShowTotalDiscount)
        {
            builder.OpenElement(124, "th");
            builder.AddAttribute(125, "class", "app-number");
            builder.AddAttribute(126, "title", L["Sales.Line.TotalDiscountHint"].Value);
            builder.AddContent(127, L["Sales.Line.TotalDiscount"].Value);
            builder.CloseElement();
        }

        // A sale shows the line value in the document's basis here; a purchase shows the VAT rate
        // picker here and its gross value as the last column instead.
        if (Sale)
        {
            builder.OpenElement(128, "th");
            builder.AddAttribute(129, "class", "app-number");
            builder.AddContent(130, L[Basis == PriceBasis.Gross ? "Sales.Line.GrossValue" : "Sales.Line.NetValue"].Value);
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(131, "th");
            builder.AddContent(132, L["Sales.Order.VatRate"].Value);
            builder.CloseElement();
        }

        if (ShowReservation)
        {
            builder.OpenElement(133, "th");
            builder.AddAttribute(134, "title", L["Sales.Reservation.LineHint"].Value);
            builder.AddContent(135, L["Sales.Reservation.Reserve"].Value);
            builder.CloseElement();
            builder.OpenElement(136, "th");
            builder.AddAttribute(137, "title", L["Sales.Reservation.ToReserveHint"].Value);
            builder.AddContent(138, L["Sales.Reservation.ToReserve"].Value);
            builder.CloseElement();
        }

        // VisibleFields is evaluated again here and in every row; the columns line up because
        // Lines and Products do not change during one render.
        foreach (CustomFieldDto field in VisibleFields)
        {
            builder.OpenElement(139, "th");
            builder.AddContent(140, CustomFieldInput.Label(L, field));
            builder.CloseElement();
        }

        // Purchases end with the gross value column, after reservation and custom fields.
        if (!Sale)
        {
            builder.OpenElement(141, "th");
            builder.AddAttribute(142, "class", "app-number");
            builder.AddContent(143, L["Sales.Line.GrossValue"].Value);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>One line row — <c>number</c> is the line number shown, <c>calculated</c> the line's computed values.</summary>
    private void BuildRow(RenderTreeBuilder builder, SalesOrderLineRequest line, int number, CalculatedLine? calculated)
    {
        // Cells are emitted in the order of BuildHead's headers, with the same conditions on Sale,
        // ShowDiscount, ShowTotalDiscount, ShowReservation and VisibleFields.
        builder.OpenElement(200, "tr");
        // Double-click and F2 (through OnKeyAsync) both open the details dialog for this row's
        // line.
        builder.AddAttribute(201, "ondblclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenDetails(line)));
        builder.AddAttribute(202, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, args => OnKeyAsync(args, line)));
        // Keying the row by its line lets the diff keep each row's components and captured
        // references with their line when a line is removed, instead of moving them by position.
        builder.SetKey(line);

        builder.OpenElement(203, "td");
        builder.AddAttribute(204, "class", "app-line-no");
        builder.AddContent(205, number);
        builder.CloseElement();

        builder.OpenElement(206, "td");
        builder.AddAttribute(207, "class", "app-line-actions");
        builder.OpenComponent<SfButton>(208);
        builder.AddComponentParameter(209, "CssClass", "e-small e-flat e-round");
        builder.AddComponentParameter(210, "type", "button");
        builder.AddComponentParameter(211, "IconCss", "e-icons e-more-horizontal-1");
        builder.AddComponentParameter(212, "title", L["Sales.Line.DetailsHint"]);
        builder.AddComponentParameter(213, "aria-label", $"{L["Sales.Line.Details"]} {number}");
        builder.AddComponentParameter(214, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenDetails(line)));
        // Overwritten on each render of the row; OnKeyAsync reads it to put focus back on this
        // button.
        builder.AddComponentReferenceCapture(215, value => _detailsOf[line] = (SfButton)value);
        builder.CloseComponent();
        if (!ReadOnly)
        {
            builder.OpenComponent<SfButton>(216);
            builder.AddComponentParameter(217, "CssClass", "e-small e-flat e-round");
            builder.AddComponentParameter(218, "type", "button");
            builder.AddComponentParameter(219, "IconCss", "e-icons e-trash");
            builder.AddComponentParameter(220, "title", L["Common.Delete"]);
            builder.AddComponentParameter(221, "aria-label", $"{L["Common.Delete"]} {number}");
            builder.AddComponentParameter(222, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Remove(line)));
            builder.CloseComponent();
        }
        builder.CloseElement();

        builder.OpenElement(223, "td");
        builder.OpenComponent<SearchableDropDown<LineProduct>>(224);
        builder.AddComponentParameter(225, "Items", (IEnumerable<LineProduct>)Products);
        builder.AddComponentParameter(226, "Value", line.ProductId);
        // The picker's change goes through ChangeProductAsync, which fills the catalog values,
        // asks for a server price and notifies the parent.
        builder.AddComponentParameter(227, "ValueChanged", EventCallback.Factory.Create<Guid>(this, id => ChangeProductAsync(line, id)));
        builder.AddComponentParameter(228, "Matches", (Func<LineProduct, string, bool>)LineProduct.Matches);
        builder.AddComponentParameter(229, "Enabled", !ReadOnly);
        builder.AddComponentParameter(230, "Width", "200px");
        builder.AddComponentReferenceCapture(231, value => _productOf[line] = (SearchableDropDown<LineProduct>)value);
        builder.CloseComponent();
        // The source text is set by PriceAsync from the server price; the tooltip adds a note when
        // that price excludes the header discount.
        string? source = line.PriceSourceText;
        if (!string.IsNullOrEmpty(source))
        {
            builder.OpenElement(232, "div");
            builder.AddAttribute(233, "class", "app-message app-line-source");
            builder.AddAttribute(234, "title", line.NoHeaderDiscount ? $"{source} – {L["Sales.Line.NoHeaderDiscount"]}" : source);
            builder.AddContent(235, source);
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(236, "td");
        builder.OpenComponent<SfTextBox>(237);
        builder.AddComponentParameter(238, "Value", line.Name);
        // The name is editable only when details are, since it belongs to the same data the
        // details dialog edits.
        builder.AddComponentParameter(239, "ValueChanged", EventCallback.Factory.Create<string>(this, value => line.Name = value));
        builder.AddComponentParameter(240, "Enabled", !ReadOnly && EditDetails);
        builder.AddComponentParameter(241, "Width", "180px");
        builder.AddComponentParameter(242, "title", line.Description);
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(243, "td");
        builder.AddAttribute(244, "class", "app-number");
        // Quantity cannot go below 0; ValueExpression is passed along with Value and ValueChanged
        // as the numeric box's two-way binding expects.
        builder.OpenComponent<SfNumericTextBox<decimal>>(245);
        builder.AddComponentParameter(246, "Min", 0m);
        builder.AddComponentParameter(247, "Format", "0.####");
        builder.AddComponentParameter(248, "Enabled", !ReadOnly);
        builder.AddComponentParameter(249, "Width", "90px");
        builder.AddComponentParameter(250, "ShowSpinButton", false);
        builder.AddComponentParameter(251, "Value", line.Quantity);
        // Only the line changes here; the parent hears of it through the table's focusout.
        builder.AddComponentParameter(252, "ValueChanged", EventCallback.Factory.Create<decimal>(this, value => line.Quantity = value));
        builder.AddComponentParameter(253, "ValueExpression", (Expression<Func<decimal>>)(() => line.Quantity));
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(254, "td");
        builder.AddAttribute(255, "class", "app-number");
        if (Sale)
        {
            // On a sale the price is text, blank for a line without a product; with the discount
            // column shown it is the list price (the discount shows beside it), otherwise the
            // price LinePricing.Price derives with the header discount.
            builder.AddContent(256, line.ProductId == Guid.Empty
                ? ""
                : (ShowDiscount ? LinePricing.List(line, Basis) : LinePricing.Price(line, Basis, HeaderDiscount)).ToString("N2"));
        }
        else
        {
            // On a purchase the price is typed and goes through TypePrice; Decimals 2 with
            // ValidateDecimalOnType stops typing beyond two decimals.
            builder.OpenComponent<SfNumericTextBox<decimal>>(257);
            builder.AddComponentParameter(258, "ShowSpinButton", false);
            builder.AddComponentParameter(259, "Value", LinePricing.List(line, Basis));
            builder.AddComponentParameter(260, "ValueChanged", EventCallback.Factory.Create<decimal>(this, value => TypePrice(line, value)));
            builder.AddComponentParameter(261, "Min", 0m);
            builder.AddComponentParameter(262, "Format", "N2");
            builder.AddComponentParameter(263, "Decimals", (int?)2);
            builder.AddComponentParameter(264, "ValidateDecimalOnType", true);
            // Disabled when the editor is read-only or when LinePricing.PriceEditable refuses,
            // which gets the override permission as its second argument.
            builder.AddComponentParameter(265, "Enabled", !ReadOnly && LinePricing.PriceEditable(line, _overrideBinding));
            builder.AddComponentParameter(266, "Width", "110px");
            builder.CloseComponent();
        }
        builder.CloseElement();

        if (ShowDiscount)
        {
            builder.OpenElement(267, "td");
            builder.AddAttribute(268, "class", "app-number");
            builder.OpenComponent<SfNumericTextBox<decimal?>>(269);
            builder.AddComponentParameter(270, "Value", line.DiscountPercent);
            builder.AddComponentParameter(271, "ValueChanged", EventCallback.Factory.Create<decimal?>(this, value => TypeDiscount(line, value)));
            // The range is -1000 to 100, so negative percents are accepted and a discount above
            // 100 percent is not.
            builder.AddComponentParameter(272, "Min", (decimal?)-1000m);
            builder.AddComponentParameter(273, "Max", (decimal?)100m);
            builder.AddComponentParameter(274, "Format", "0.##");
            builder.AddComponentParameter(275, "Placeholder", "0");
            // The discount follows the same editability rule as the price, so a line whose price
            // may not be typed cannot get a discount either.
            builder.AddComponentParameter(276, "Enabled", !ReadOnly && LinePricing.PriceEditable(line, _overrideBinding));
            builder.AddComponentParameter(277, "Width", "80px");
            builder.AddComponentParameter(278, "ShowSpinButton", false);
            builder.CloseComponent();
            builder.CloseElement();
        }

        if (ShowTotalDiscount)
        {
            builder.OpenElement(279, "td");
            builder.AddAttribute(280, "class", "app-number");
            // The combined discount of the line and the header discount, blank for a line without
            // a product.
            builder.AddContent(281, line.ProductId == Guid.Empty ? "" : LinePricing.Discount(line, HeaderDiscount).ToString("0.##"));
            builder.CloseElement();
        }

        if (Sale)
        {
            // Null while the calculation has no line for this row, and then the cell renders
            // empty.
            decimal? value = Basis == PriceBasis.Gross ? calculated?.GrossValue : calculated?.NetValue;
            builder.OpenElement(282, "td");
            builder.AddAttribute(283, "class", "app-number");
            builder.AddContent(284, value?.ToString("N2"));
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(285, "td");
            builder.AddAttribute(286, "class", "app-number");
            builder.OpenComponent<SfDropDownList<string, VatChoice>>(287);
            builder.AddComponentParameter(288, "DataSource", (IEnumerable<VatChoice>)VatRates);
            builder.AddComponentParameter(289, "Width", "110px");
            builder.AddComponentParameter(290, "Enabled", !ReadOnly);
            builder.AddComponentParameter(291, "PopupWidth", "180px");
            // VatChoice.CodeOf selects the current entry; the field settings below make Code the
            // value and Label the shown text.
            builder.AddComponentParameter(292, "Value", VatChoice.CodeOf(line));
            // ChangeRate is not awaited by the box beyond the callback; it keeps the shown price
            // and notifies the parent itself.
            builder.AddComponentParameter(293, "ValueChanged", EventCallback.Factory.Create<string>(this, code => ChangeRate(line, code)));
            builder.AddAttribute(294, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenComponent<DropDownListFieldSettings>(295);
                content.AddComponentParameter(296, "Value", "Code");
                content.AddComponentParameter(297, "Text", "Label");
                content.CloseComponent();
            }));
            builder.CloseComponent();
            builder.CloseElement();
        }

        if (ShowReservation)
        {
            // A line that never set the toggle shows ReserveNew, and the quantity box is enabled
            // only while the effective toggle is on.
            bool reserve = line.Reserve ?? ReserveNew;
            builder.OpenElement(298, "td");
            builder.AddAttribute(299, "class", "app-center");
            builder.OpenComponent<SfCheckBox<bool>>(300);
            builder.AddComponentParameter(301, "Checked", reserve);
            builder.AddComponentParameter(302, "CheckedChanged", EventCallback.Factory.Create<bool>(this, value => line.Reserve = value));
            builder.AddComponentParameter(303, "Disabled", ReadOnly);
            builder.CloseComponent();
            builder.CloseElement();
            builder.OpenElement(304, "td");
            builder.AddAttribute(305, "class", "app-number");
            builder.OpenComponent<SfNumericTextBox<decimal?>>(306);
            builder.AddComponentParameter(307, "Min", (decimal?)0m);
            // The reserved quantity is limited to 0 up to the line's quantity, and an empty value
            // shows the full quantity as the placeholder.
            builder.AddComponentParameter(308, "Max", (decimal?)line.Quantity);
            builder.AddComponentParameter(309, "Format", "0.####");
            builder.AddComponentParameter(310, "ShowSpinButton", false);
            builder.AddComponentParameter(311, "Placeholder", line.Quantity.ToString("0.####"));
            builder.AddComponentParameter(312, "Enabled", !ReadOnly && reserve);
            builder.AddComponentParameter(313, "Width", "90px");
            builder.AddComponentParameter(314, "Value", line.ReserveQuantity);
            builder.AddComponentParameter(315, "ValueChanged", EventCallback.Factory.Create<decimal?>(this, value => line.ReserveQuantity = value));
            builder.AddComponentParameter(316, "ValueExpression", (Expression<Func<decimal?>>)(() => line.ReserveQuantity));
            builder.CloseComponent();
            builder.CloseElement();
        }

        foreach (CustomFieldDto field in VisibleFields)
        {
            builder.OpenElement(317, "td");
            // Every row renders one cell per visible field so columns stay aligned; the cell stays
            // empty when the field does not apply to this row's product.
            if (LineFields.Applies(field, ProductOf(line)))
            {
                if (ReadOnly)
                {
                    // A missing key or a null map yields null, and AddContent then renders
                    // nothing.
                    builder.AddContent(318, line.CustomFields?.GetValueOrDefault(field.Key));
                }
                else
                {
                    builder.OpenComponent<CustomFieldInput>(319);
                    builder.AddComponentParameter(320, "Field", field);
                    // Values creates the map when it is null, so the input writes into the line's
                    // own dictionary.
                    builder.AddComponentParameter(321, "Values", Values(line));
                    builder.AddComponentParameter(322, "Width", "140px");
                    builder.CloseComponent();
                }
            }
            builder.CloseElement();
        }

        if (!Sale)
        {
            builder.OpenElement(323, "td");
            builder.AddAttribute(324, "class", "app-number");
            // Purchases always show the gross value here, whatever the basis; null renders empty.
            builder.AddContent(325, calculated?.GrossValue.ToString("N2"));
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>The document totals under the table.</summary>
    private void BuildSummary(RenderTreeBuilder builder, DocumentCalculationResult result)
    {
        // Net, VAT and gross totals in that order, the gross one in bold.
        builder.OpenElement(400, "div");
        builder.AddAttribute(401, "class", "app-summary");
        builder.OpenElement(402, "div");
        builder.OpenElement(403, "span");
        builder.AddAttribute(404, "class", "app-label");
        builder.AddContent(405, L["Sales.Order.NetTotal"].Value);
        builder.CloseElement();
        builder.AddContent(406, result.NetTotal.ToString("N2"));
        builder.CloseElement();
        builder.OpenElement(407, "div");
        builder.OpenElement(408, "span");
        builder.AddAttribute(409, "class", "app-label");
        builder.AddContent(410, L["Sales.Document.VatTotal"].Value);
        builder.CloseElement();
        builder.AddContent(411, result.VatTotal.ToString("N2"));
        builder.CloseElement();
        builder.OpenElement(412, "div");
        builder.OpenElement(413, "span");
        builder.AddAttribute(414, "class", "app-label");
        builder.AddContent(415, L["Sales.Order.GrossTotal"].Value);
        builder.CloseElement();
        builder.OpenElement(416, "strong");
        builder.AddContent(417, result.GrossTotal.ToString("N2"));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>Adds products from the picker — one line per product (a repeated one raises its count), quantities of rows already present raise them instead. Empty rows are placed by the merge itself.</summary>
    private async Task PickAsync()
    {
        // Products already on lines are passed as Existing; blank lines with an empty product id
        // are left out of that list.
        ProductPick? pick = await _picker!.PickAsync(new ProductPickerOptions
        {
            Existing = Lines.Select(l => l.ProductId).Where(id => id != Guid.Empty).ToList(),
        });
        if (pick is null) return;
        // MergeInto gets the product key, the test for a blank row (no product and a blank name),
        // the action raising a present row's quantity, and the factory for new lines; its result
        // is the set of lines that were created.
        var added = pick.MergeInto(Lines, l => l.ProductId, l => l.ProductId == Guid.Empty && string.IsNullOrWhiteSpace(l.Name),
            (l, quantity) => l.Quantity += quantity,
            picked =>
            {
                // A picked product missing from the active Products list gets no line, since the
                // factory returns null.
                LineProduct? product = Products.FirstOrDefault(p => p.Id == picked.Id);
                if (product is null) return null;
                // New lines start with the picked quantity and their catalog values from
                // SetProduct, before PriceAsync may replace the price.
                var line = new SalesOrderLineRequest { CustomFields = new(), Quantity = picked.Quantity };
                LinePricing.SetProduct(line, product, Basis, Currency, Rate);
                return line;
            });
        if (Lines.Count == 0) Lines.Add(new SalesOrderLineRequest { CustomFields = new() }); // never empty
        await PriceAsync(added); // the contract price
        // Each added line first loses custom-field values that do not apply to its product, then
        // OnProductChanged runs for it awaited, one after another; OnChanged fires once for the
        // whole pick.
        foreach (SalesOrderLineRequest line in added)
        {
            Drop(line);
            await OnProductChanged.InvokeAsync(line);
        }
        await ChangedAsync();
    }

    /// <summary>Puts the focus on the product of the first row (public for pages — the sales invoice focuses it on arrival).</summary>
    public async Task FocusProductAsync()
    {
        // Does nothing when the table is empty or the first row's picker has not been rendered
        // yet, since the reference is captured during render.
        if (Lines.Count > 0 && _productOf.GetValueOrDefault(Lines[0]) is { } picker)
            await picker.FocusAsync();
    }

    /// <summary>
    /// F2 on a row opens its details; OnKeyAsync is bound to the row, so a keydown in any of its
    /// inputs reaches it.
    /// </summary>
    private async Task OnKeyAsync(KeyboardEventArgs args, SalesOrderLineRequest line)
    {
        if (args.Key != "F2" || args.CtrlKey || args.AltKey || args.ShiftKey) return; // a combination may be a shortcut — left alone (invariant 29)
        if (_detailsOf.GetValueOrDefault(line) is { } button)
        {
            await button.FocusAsync(); // the control the focus returns to on closing
            await Task.Delay(50); // the auto focus of the product column has to be through
        }
        // StateHasChanged follows so the dialog shows after the delay.
        OpenDetails(line);
        StateHasChanged();
    }

    /// <summary>The calculation over the lines of this editor — the top form sums this field instead of keeping a third copy of the calculation (solution invariant 7).</summary>
    public DocumentCalculationResult Result => LinePricing.Calculate(Lines, Basis, Vat, HeaderDiscount);

    /// <summary>The custom fields visible to at least one line — one column each.</summary>
    private IEnumerable<CustomFieldDto> VisibleFields =>
        Fields.Where(f => Lines.Any(l => LineFields.Applies(f, ProductOf(l))));

    /// <summary>
    /// Null for a blank line or a product that is not in the active list; LineFields.Applies is
    /// then given null.
    /// </summary>
    private LineProduct? ProductOf(SalesOrderLineRequest line) =>
        Products.FirstOrDefault(p => p.Id == line.ProductId);

    /// <summary>The line custom fields, created on first use.</summary>
    private static Dictionary<string, string> Values(SalesOrderLineRequest line) =>
        line.CustomFields ??= new();

    /// <summary>
    /// An id not in Products, such as the empty id, leaves the line's values unchanged but still
    /// drops fields and raises both events.
    /// </summary>
    private async Task ChangeProductAsync(SalesOrderLineRequest line, Guid productId)
    {
        LineProduct? product = Products.FirstOrDefault(p => p.Id == productId);
        if (product is not null)
        {
            LinePricing.SetProduct(line, product, Basis, Currency, Rate);
            // The old product's remembered price is forgotten before PriceAsync, so a catalog
            // answer is then applied only if LinePricing.Sourced reports the line as sourced.
            _sourced.Remove(line);
            await PriceAsync([line]); // the contract price is known as soon as the product is
        }
        Drop(line);
        await OnProductChanged.InvokeAsync(line);
        await ChangedAsync();
    }

    /// <summary>
    /// An unknown code is ignored, and no event is raised.
    /// </summary>
    private async Task ChangeRate(SalesOrderLineRequest line, string code)
    {
        VatChoice? rate = VatRates.FirstOrDefault(r => r.Code == code);
        if (rate is null) return;
        // The price as currently shown is kept — the change of the rate does not change it
        line.ListPrice = LinePricing.List(line, Basis);
        // List is read above before VatCode and VatRate change, so the stored price is the one
        // List returned under the old rate.
        line.VatCode = rate.Code;
        line.VatRate = rate.Rate;
        await ChangedAsync();
    }

    /// <summary>Deletes the values of the custom fields that do not apply to the product of the line.</summary>
    private void Drop(SalesOrderLineRequest line)
    {
        // Each field whose applicability fails for the line's current product loses its value by
        // key; a line with a null map is skipped.
        foreach (CustomFieldDto field in Fields.Where(f => !LineFields.Applies(f, ProductOf(line))))
            line.CustomFields?.Remove(field.Key);
    }

    /// <summary>Refills the price and discount of the lines that still follow their source or the catalog price — after the currency or the rate changed. Manual prices stay.</summary>
    public async Task RepriceAsync()
    {
        // Decides per line whether it still follows a source or the catalog; blank lines are never
        // repriced.
        var lines = Lines.Where(line =>
            {
                if (line.ProductId == Guid.Empty) return false;
                // A line not remembered in _sourced and not reported as sourced is repriced only
                // if its list price equals the catalog price for the current Currency and Rate;
                // for example 10.00 against a catalog 10.00 is repriced, a typed 9.50 is not.
                if (!_sourced.TryGetValue(line, out (decimal Price, string? Text) source) && !LinePricing.Sourced(line))
                {
                    // A line at the catalog price still follows the catalog
                    LineProduct? product = ProductOf(line);
                    return product is not null && LinePricing.List(line, Basis) == LinePricing.CatalogPrice(product, Basis, Currency, Rate);
                }
                // A remembered line is repriced when LinePricing.Sourced reports it or its list
                // price is still the remembered price; a line reported as sourced but not
                // remembered reaches here with a default source and is repriced by the first test.
                return LinePricing.Sourced(line) || LinePricing.List(line, Basis) == source.Price;
            })
            .ToList();
        // OnChanged fires only when PriceAsync reports that at least one line changed.
        if (lines.Count > 0 && await PriceAsync(lines))
            await ChangedAsync();
    }

    /// <summary>Asks the server for the contract price of the lines and applies the known ones. Returns whether at least one line changed. In another currency the call is skipped.</summary>
    private async Task<bool> PriceAsync(IReadOnlyList<SalesOrderLineRequest> lines)
    {
        // Any set Currency, or an inactive price service, returns false before any request.
        if (Currency is not null || !await Prices.ActiveAsync()) return false;
        IReadOnlyDictionary<Guid, SalesPriceDto> prices;
        try
        {
            // One request for all lines, matched to the customer and the priced-at date; a null
            // customer or date is passed on as is.
            prices = await Prices.GetAsync(CustomerId, PriceDate, lines.Select(l => l.ProductId));
        }
        catch (ApiException)
        {
            // Only ApiException is caught; other exceptions propagate to the caller.
            return false; // the lines keep their prices
        }
        bool changed = false;
        foreach (SalesOrderLineRequest line in lines)
        {
            // Lines whose product has no entry in the answer are left as they are.
            if (!prices.TryGetValue(line.ProductId, out SalesPriceDto? price)) continue;
            if (price.SourceKind == "catalog")
            {
                // The catalog price applies again — only to a line that followed a source
                if (!_sourced.Remove(line) && !LinePricing.Sourced(line)) continue;
                LineProduct? product = Products.FirstOrDefault(p => p.Id == line.ProductId);
                if (product is null) continue;
                // Reset to catalog: list price in the document's basis, net price always on the
                // net basis, discount cleared, source set to catalog with no text, and both flags
                // cleared.
                line.ListPrice = LinePricing.CatalogPrice(product, Basis, Currency, Rate);
                line.NetPrice = LinePricing.CatalogPrice(product, PriceBasis.Net, Currency, Rate);
                line.DiscountPercent = null;
                line.PriceSource = "catalog"; line.PriceSourceText = null;
                line.NoHeaderDiscount = false; line.PriceBinding = false;
                changed = true;
                continue;
            }
            // The server price is net — the gross is derived with the line's rate
            line.ListPrice = Basis == PriceBasis.Net ? price.ListPrice : DocumentCalculator.GrossOf(price.ListPrice, line.VatRate);
            // A zero discount is stored as null, matching the empty field whose placeholder shows
            // 0.
            line.DiscountPercent = price.LineDiscountPercent == 0 ? null : price.LineDiscountPercent;
            // NetPrice is taken from the server's net list price and discount, so it never depends
            // on the gross derivation above.
            line.NetPrice = DocumentCalculator.Discounted(price.ListPrice, price.LineDiscountPercent);
            line.PriceSource = price.SourceKind; line.PriceSourceText = price.SourceText;
            line.NoHeaderDiscount = price.ExcludesCustomerDiscount; line.PriceBinding = price.Binding;
            // The remembered price is the ListPrice just set, in the document's basis, which is
            // what RepriceAsync compares against.
            _sourced[line] = (line.ListPrice!.Value, price.SourceText);
            changed = true;
        }
        return changed;
    }

    /// <summary>
    /// All three maps are cleared with the list so no reference or remembered price stays behind
    /// for a removed line.
    /// </summary>
    private void Remove(SalesOrderLineRequest line)
    {
        Lines.Remove(line);
        _sourced.Remove(line);
        _productOf.Remove(line);
        _detailsOf.Remove(line);
    }

    /// <summary>Opens the details dialog of the line; on closing, the custom fields that no longer apply are dropped.</summary>
    private void OpenDetails(SalesOrderLineRequest line) =>
        _details?.Open(line, () =>
        {
            // StateHasChanged is needed because the dialog calls this close action as a plain
            // delegate, not through one of this component's EventCallbacks, so no re-render would
            // follow on its own.
            Drop(line);
            StateHasChanged();
        });
}
