/*
 * Shows a modal Syncfusion dialog for editing one sales document line. All edits go to a detached
 * working copy of that line. Open stores the caller's line and callback, builds the copy and shows
 * the dialog. Every input reads from and writes to the copy, while the price fields and the
 * summary are recalculated through LinePricing on each render. Save writes the copy back into the
 * original object and then calls the callback, whereas Cancel, or closing with the icon, only
 * hides the dialog and leaves the original untouched.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Syncfusion.Blazor.Buttons;
using Syncfusion.Blazor.DropDowns;
using Syncfusion.Blazor.Inputs;
using Syncfusion.Blazor.Popups;
using PrileNix.Contracts.Client;
using PrileNix.Contracts.Client.Forms;
using PrileNix.Contracts.Forms;
using PrileNix.Sales.Contracts;

namespace PrileNix.Sales.Client.Lines;

/// <summary>
/// Detail položky prodejního dokladu. Upravuje se kopie řádku; do řádku se přenese
/// až po Uložit.
/// </summary>
public class LineDetailsDialog : PluginComponentBase
{
    /// <summary>
    /// Working copy that every input edits. It starts with an empty custom-field dictionary, so a
    /// render before the first Open still has an object to bind to and calculate with. Open
    /// replaces it with a fresh copy each time.
    /// </summary>
    private PrileNix.Sales.Contracts.SalesOrderLineRequest _copy = new() { CustomFields = new() };
    /// <summary>
    /// Bound to the dialog's Visible. Open sets it to true. Apply, the cancel button and the
    /// dialog's VisibleChanged (the close icon) set it to false.
    /// </summary>
    private bool _open;
    /// <summary>
    /// The caller's original line. It is null until the first Open, and Apply writes into it only
    /// when it is set.
    /// </summary>
    private PrileNix.Sales.Contracts.SalesOrderLineRequest? _line;
    /// <summary>
    /// Callback from Open. It is invoked after the copy has been written back, and only from Apply.
    /// </summary>
    private Action? _applied;

    /// <summary>
    /// Source for the product dropdown and for the lookups in ChangeProduct and ApplyingFields. An
    /// id that is not in this list is ignored.
    /// </summary>
    [Parameter, EditorRequired] public IReadOnlyList<LineProduct> Products { get; set; } = Array.Empty<LineProduct>();
    [Parameter, EditorRequired] public IReadOnlyList<VatChoice> VatRates { get; set; } = Array.Empty<VatChoice>();
    /// <summary>
    /// Candidate custom fields, filtered per product by ApplyingFields.
    /// </summary>
    [Parameter] public IReadOnlyList<CustomFieldDto> Fields { get; set; } = Array.Empty<CustomFieldDto>();
    /// <summary>
    /// Disables every input, hides Save and shows custom fields as plain text.
    /// </summary>
    [Parameter] public bool ReadOnly { get; set; }
    [Parameter] public bool ShowDiscount { get; set; } = true;
    /// <summary>
    /// Passed to every LinePricing call. It also picks the list-price label between gross and net.
    /// </summary>
    [Parameter] public PriceBasis Basis { get; set; }
    /// <summary>
    /// Rate and Currency are used only when a product is chosen, through LinePricing.SetProduct.
    /// </summary>
    [Parameter] public decimal? Rate { get; set; }
    [Parameter] public string? Currency { get; set; }
    [Parameter] public DocumentDiscount HeaderDiscount { get; set; }
    [Parameter] public bool OverrideBinding { get; set; }

    /// <summary>
    /// Recomputed on every access from the copy and OverrideBinding. Together with ReadOnly it
    /// enables or disables the list price, discount, net and gross inputs as a group.
    /// </summary>
    private bool PriceEditable => LinePricing.PriceEditable(_copy, OverrideBinding);
    /// <summary>
    /// Runs the document calculation on a one-element list holding only the copy, with line-sum VAT
    /// and the header discount, and takes that single result line. It is a property, so each of the
    /// three summary reads recalculates it.
    /// </summary>
    private CalculatedLine Values => LinePricing.Calculate(
        [_copy], Basis, VatCalculation.LineSum, HeaderDiscount).Lines[0];
    /// <summary>
    /// Finds the copy's product by id (null when none matches) and keeps the fields
    /// LineFields.Applies accepts for it. The query is lazy, so both the Any check and the foreach
    /// loop rerun it against the current product.
    /// </summary>
    private IEnumerable<CustomFieldDto> ApplyingFields => Fields.Where(f =>
        LineFields.Applies(f, Products.FirstOrDefault(p => p.Id == _copy.ProductId)));

    /// <summary>
    /// Sequence numbers are fixed literals for each source position, which the renderer needs to
    /// match frames between renders, so they must not be computed or reordered. The content
    /// fragment uses 11–198 and the footer 200–208.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SfDialog>(0);
        builder.AddComponentParameter(1, "IsModal", true);
        builder.AddComponentParameter(2, "Width", "680px");
        builder.AddComponentParameter(3, "ShowCloseIcon", true);
        builder.AddComponentParameter(4, "Visible", _open);
        // Keeps _open in step when the dialog closes itself, for example by the close icon.
        // Otherwise the next render would pass Visible=true and reopen it.
        builder.AddComponentParameter(5, "VisibleChanged", EventCallback.Factory.Create<bool>(this, visible => _open = visible));
        builder.AddAttribute(6, "ChildContent", (RenderFragment)(dialog =>
        {
            dialog.OpenComponent<DialogTemplates>(7);
            dialog.AddAttribute(8, "Header", (RenderFragment)(header => header.AddContent(9, (string)L["Sales.Line.Details"])));
            // Passed as method groups, so RenderContent and RenderFooter read the current copy and
            // parameters every time the dialog's templates render.
            dialog.AddAttribute(10, "Content", (RenderFragment)RenderContent);
            dialog.AddAttribute(199, "FooterTemplate", (RenderFragment)RenderFooter);
            dialog.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private void RenderContent(RenderTreeBuilder content)
    {
        content.OpenElement(11, "div");
        content.AddAttribute(12, "class", "app-form-columns");

        content.OpenElement(13, "div");
        content.AddAttribute(14, "class", "app-field");
        content.AddAttribute(15, "style", "grid-column: 1 / -1");
        content.OpenElement(16, "label");
        content.AddAttribute(17, "class", "app-label");
        content.AddContent(18, (string)L["Sales.Order.Product"]);
        content.CloseElement();
        content.AddMarkupContent(19, "\n                    ");
        // Product selection goes through ChangeProduct rather than a direct assignment, so
        // LinePricing.SetProduct can update the rest of the line from the chosen product.
        content.OpenComponent<SearchableDropDown<LineProduct>>(20);
        content.AddComponentParameter(21, "Items", Products);
        content.AddComponentParameter(22, "Value", _copy.ProductId);
        content.AddComponentParameter(23, "ValueChanged", EventCallback.Factory.Create<Guid>(this, ChangeProduct));
        content.AddComponentParameter(24, "Matches", (Func<LineProduct, string, bool>)LineProduct.Matches);
        content.AddComponentParameter(25, "Enabled", !ReadOnly);
        content.CloseComponent();
        content.CloseElement();
        content.AddMarkupContent(26, "\n                ");

        content.OpenElement(27, "div");
        content.AddAttribute(28, "class", "app-field");
        content.AddAttribute(29, "style", "grid-column: 1 / -1");
        content.OpenElement(30, "label");
        content.AddAttribute(31, "class", "app-label");
        content.AddContent(32, (string)L["Sales.Line.Name"]);
        content.CloseElement();
        content.AddMarkupContent(33, "\n                    ");
        content.OpenComponent<SfTextBox>(34);
        content.AddComponentParameter(35, "Enabled", !ReadOnly);
        content.AddComponentParameter(36, "Value", _copy.Name);
        content.AddComponentParameter(37, "ValueChanged", EventCallback.Factory.Create<string>(this, name => _copy.Name = name));
        // Value, ValueChanged and ValueExpression together form the expanded two-way binding. The
        // expression identifies the copy's property to the input, and the same pattern is used for
        // Description and Quantity.
        content.AddComponentParameter(38, "ValueExpression", (Expression<Func<string>>)(() => _copy.Name));
        content.CloseComponent();
        content.CloseElement();
        content.AddMarkupContent(39, "\n                ");

        content.OpenElement(40, "div");
        content.AddAttribute(41, "class", "app-field");
        content.AddAttribute(42, "style", "grid-column: 1 / -1");
        content.OpenElement(43, "label");
        content.AddAttribute(44, "class", "app-label");
        content.AddContent(45, (string)L["Sales.Line.Description"]);
        content.CloseElement();
        content.AddMarkupContent(46, "\n                    ");
        content.OpenComponent<SfTextBox>(47);
        content.AddComponentParameter(48, "Multiline", true);
        content.AddComponentParameter(49, "Enabled", !ReadOnly);
        content.AddComponentParameter(50, "Value", _copy.Description);
        content.AddComponentParameter(51, "ValueChanged", EventCallback.Factory.Create<string>(this, description => _copy.Description = description));
        content.AddComponentParameter(52, "ValueExpression", (Expression<Func<string>>)(() => _copy.Description));
        content.CloseComponent();
        content.CloseElement();
        content.AddMarkupContent(53, "\n                ");

        content.OpenElement(54, "div");
        content.AddAttribute(55, "class", "app-field");
        content.OpenElement(56, "label");
        content.AddAttribute(57, "class", "app-label");
        content.AddContent(58, (string)L["Common.Quantity"]);
        content.CloseElement();
        content.AddMarkupContent(59, "\n                    ");
        // Quantity can't go below zero and is shown with up to four decimals.
        content.OpenComponent<SfNumericTextBox<decimal>>(60);
        content.AddComponentParameter(61, "ShowSpinButton", false);
        content.AddComponentParameter(62, "Min", 0m);
        content.AddComponentParameter(63, "Format", "0.####");
        content.AddComponentParameter(64, "Enabled", !ReadOnly);
        content.AddComponentParameter(65, "Value", _copy.Quantity);
        content.AddComponentParameter(66, "ValueChanged", EventCallback.Factory.Create<decimal>(this, quantity => _copy.Quantity = quantity));
        content.AddComponentParameter(67, "ValueExpression", (Expression<Func<decimal>>)(() => _copy.Quantity));
        content.CloseComponent();
        content.CloseElement();
        content.AddMarkupContent(68, "\n                ");

        content.OpenElement(69, "div");
        content.AddAttribute(70, "class", "app-field");
        content.OpenElement(71, "label");
        content.AddAttribute(72, "class", "app-label");
        content.AddContent(73, (string)L["Sales.Order.VatRate"]);
        content.CloseElement();
        content.AddMarkupContent(74, "\n                    ");
        // The selected item is the code VatChoice.CodeOf derives from the copy. The field settings
        // map each VatChoice's Code to the value and Label to the text, and a change is routed
        // through ChangeRate.
        content.OpenComponent<SfDropDownList<string, VatChoice>>(75);
        content.AddComponentParameter(76, "DataSource", VatRates);
        content.AddComponentParameter(77, "Enabled", !ReadOnly);
        content.AddComponentParameter(78, "Value", VatChoice.CodeOf(_copy));
        content.AddComponentParameter(79, "ValueChanged", EventCallback.Factory.Create<string>(this, ChangeRate));
        content.AddAttribute(80, "ChildContent", (RenderFragment)(settings =>
        {
            settings.OpenComponent<DropDownListFieldSettings>(81);
            settings.AddComponentParameter(82, "Value", "Code");
            settings.AddComponentParameter(83, "Text", "Label");
            settings.CloseComponent();
        }));
        content.CloseComponent();
        content.CloseElement();

        // The list price, the line discount and the total-discount row are shown only when
        // ShowDiscount is true. Net and gross prices are always shown.
        if (ShowDiscount)
        {
            content.OpenElement(84, "div");
            content.AddAttribute(85, "class", "app-field");
            content.OpenElement(86, "label");
            content.AddAttribute(87, "class", "app-label");
            content.AddContent(88, (string)L[Basis == PriceBasis.Gross ? "Sales.Line.ListGrossPrice" : "Sales.Line.ListNetPrice"]);
            content.CloseElement();
            content.AddMarkupContent(89, "\n                        ");
            content.OpenComponent<SfNumericTextBox<decimal>>(90);
            content.AddComponentParameter(91, "ShowSpinButton", false);
            // Shows the list price as LinePricing.List gives it for the current basis, not the raw
            // ListPrice field. TypePrice compares against this same value.
            content.AddComponentParameter(92, "Value", LinePricing.List(_copy, Basis));
            content.AddComponentParameter(93, "ValueChanged", EventCallback.Factory.Create<decimal>(this, TypePrice));
            content.AddComponentParameter(94, "Min", 0m);
            content.AddComponentParameter(95, "Format", "N2");
            content.AddComponentParameter(96, "Decimals", (int?)2);
            content.AddComponentParameter(97, "ValidateDecimalOnType", true);
            content.AddComponentParameter(98, "Enabled", !ReadOnly && PriceEditable);
            content.CloseComponent();
            content.CloseElement();
            content.AddMarkupContent(99, "\n                    ");

            content.OpenElement(100, "div");
            content.AddAttribute(101, "class", "app-field");
            content.OpenElement(102, "label");
            content.AddAttribute(103, "class", "app-label");
            content.AddContent(104, (string)L["Sales.Line.Discount"]);
            content.CloseElement();
            content.AddMarkupContent(105, "\n                        ");
            content.OpenComponent<SfNumericTextBox<decimal?>>(106);
            content.AddComponentParameter(107, "ShowSpinButton", false);
            content.AddComponentParameter(108, "Value", _copy.DiscountPercent);
            content.AddComponentParameter(109, "ValueChanged", EventCallback.Factory.Create<decimal?>(this, TypeDiscount));
            // Accepts a percentage from −1000 to 100. An empty box shows the placeholder 0, and
            // TypeDiscount treats empty as equal to zero.
            content.AddComponentParameter(110, "Min", (decimal?)-1000m);
            content.AddComponentParameter(111, "Max", (decimal?)100m);
            content.AddComponentParameter(112, "Format", "0.##");
            content.AddComponentParameter(113, "Placeholder", "0");
            content.AddComponentParameter(114, "Enabled", !ReadOnly && PriceEditable);
            content.CloseComponent();
            content.AddMarkupContent(115, "\n                        ");
            content.OpenElement(116, "div");
            content.AddAttribute(117, "class", "app-message");
            content.AddContent(118, (string)L["Sales.Line.DiscountHint"]);
            content.CloseElement();
            content.CloseElement();

            // Appears only when the header discount percent is non-zero. It shows
            // LinePricing.Discount's combined percent and a hint: the no-header-discount text when
            // the line opts out, otherwise the sum or compound text with the header percent as its
            // argument.
            if (HeaderDiscount.Percent != 0m)
            {
                content.OpenElement(119, "div");
                content.AddAttribute(120, "class", "app-field");
                content.OpenElement(121, "label");
                content.AddAttribute(122, "class", "app-label");
                content.AddContent(123, (string)L["Sales.Line.TotalDiscount"]);
                content.CloseElement();
                content.AddMarkupContent(124, "\n                            ");
                content.OpenElement(125, "div");
                content.AddContent(126, LinePricing.Discount(_copy, HeaderDiscount).ToString("0.####"));
                content.AddContent(127, "%");
                content.CloseElement();
                content.AddMarkupContent(128, "\n                            ");
                content.OpenElement(129, "div");
                content.AddAttribute(130, "class", "app-message");
                content.AddContent(131, (string)(_copy.NoHeaderDiscount
                    ? L["Sales.Line.NoHeaderDiscount"]
                    : L[HeaderDiscount.Combination == DiscountCombination.Sum ? "Sales.Line.TotalDiscountSum" : "Sales.Line.TotalDiscountCompound",
                        HeaderDiscount.Percent.ToString("0.##")]));
                content.CloseElement();
                content.CloseElement();
            }
        }

        content.OpenElement(132, "div");
        content.AddAttribute(133, "class", "app-field");
        content.OpenElement(134, "label");
        content.AddAttribute(135, "class", "app-label");
        content.AddContent(136, (string)L["Sales.Order.NetPrice"]);
        content.CloseElement();
        content.AddMarkupContent(137, "\n                    ");
        content.OpenComponent<SfNumericTextBox<decimal>>(138);
        content.AddComponentParameter(139, "ShowSpinButton", false);
        // Shows the net price derived from the copy. Typing passes the value to SetFinalPrice
        // tagged as Net, along with the document's basis. The gross field does the same with
        // Gross, so editing one changes what the other shows on the next render.
        content.AddComponentParameter(140, "Value", LinePricing.NetPrice(_copy, Basis, HeaderDiscount));
        content.AddComponentParameter(141, "ValueChanged", EventCallback.Factory.Create<decimal>(this,
            price => LinePricing.SetFinalPrice(_copy, price, PriceBasis.Net, Basis, HeaderDiscount)));
        content.AddComponentParameter(142, "Min", 0m);
        content.AddComponentParameter(143, "Format", "N2");
        content.AddComponentParameter(144, "Decimals", (int?)2);
        content.AddComponentParameter(145, "ValidateDecimalOnType", true);
        content.AddComponentParameter(146, "Enabled", !ReadOnly && PriceEditable);
        content.CloseComponent();
        content.CloseElement();
        content.AddMarkupContent(147, "\n                ");

        content.OpenElement(148, "div");
        content.AddAttribute(149, "class", "app-field");
        content.OpenElement(150, "label");
        content.AddAttribute(151, "class", "app-label");
        content.AddContent(152, (string)L["Sales.Line.GrossPrice"]);
        content.CloseElement();
        content.AddMarkupContent(153, "\n                    ");
        content.OpenComponent<SfNumericTextBox<decimal>>(154);
        content.AddComponentParameter(155, "ShowSpinButton", false);
        content.AddComponentParameter(156, "Value", LinePricing.GrossPrice(_copy, Basis, HeaderDiscount));
        content.AddComponentParameter(157, "ValueChanged", EventCallback.Factory.Create<decimal>(this,
            price => LinePricing.SetFinalPrice(_copy, price, PriceBasis.Gross, Basis, HeaderDiscount)));
        content.AddComponentParameter(158, "Min", 0m);
        content.AddComponentParameter(159, "Format", "N2");
        content.AddComponentParameter(160, "Decimals", (int?)2);
        content.AddComponentParameter(161, "ValidateDecimalOnType", true);
        content.AddComponentParameter(162, "Enabled", !ReadOnly && PriceEditable);
        content.CloseComponent();
        content.CloseElement();

        content.CloseElement();
        content.AddMarkupContent(163, "\n            ");

        // Summary of net, VAT and gross values for this line alone, each read from a fresh Values
        // calculation.
        content.OpenElement(164, "div");
        content.AddAttribute(165, "class", "app-summary");
        content.OpenElement(166, "div");
        content.OpenElement(167, "span");
        content.AddAttribute(168, "class", "app-label");
        content.AddContent(169, (string)L["Sales.Line.NetValue"]);
        content.CloseElement();
        content.AddContent(170, Values.NetValue.ToString("N2"));
        content.CloseElement();
        content.AddMarkupContent(171, "\n                ");
        content.OpenElement(172, "div");
        content.OpenElement(173, "span");
        content.AddAttribute(174, "class", "app-label");
        content.AddContent(175, (string)L["Sales.Line.VatValue"]);
        content.CloseElement();
        content.AddContent(176, Values.VatValue.ToString("N2"));
        content.CloseElement();
        content.AddMarkupContent(177, "\n                ");
        content.OpenElement(178, "div");
        content.OpenElement(179, "span");
        content.AddAttribute(180, "class", "app-label");
        content.AddContent(181, (string)L["Sales.Line.GrossValue"]);
        content.CloseElement();
        content.OpenElement(182, "strong");
        content.AddContent(183, Values.GrossValue.ToString("N2"));
        content.CloseElement();
        content.CloseElement();
        content.CloseElement();

        // The heading and grid appear only when at least one field applies to the current product,
        // so they can appear or vanish as the product changes.
        if (ApplyingFields.Any())
        {
            content.OpenElement(184, "h3");
            content.AddContent(185, (string)L["Sales.Line.CustomFields"]);
            content.CloseElement();
            content.AddMarkupContent(186, "\n                ");
            content.OpenElement(187, "div");
            content.AddAttribute(188, "class", "app-form-columns");
            foreach (var field in ApplyingFields)
            {
                content.OpenElement(189, "div");
                content.AddAttribute(190, "class", "app-field");
                content.OpenElement(191, "label");
                content.AddAttribute(192, "class", "app-label");
                content.AddContent(193, CustomFieldInput.Label(L, field));
                content.CloseElement();
                if (ReadOnly)
                {
                    content.OpenElement(194, "div");
                    // The null-conditional handles a missing dictionary. A missing key yields
                    // null, which renders as empty content.
                    content.AddContent(195, _copy.CustomFields?.GetValueOrDefault(field.Key));
                    content.CloseElement();
                }
                else
                {
                    content.OpenComponent<CustomFieldInput>(196);
                    content.AddComponentParameter(197, "Field", field);
                    // The input receives the copy's dictionary, which Copy created new. Anything
                    // written into it stays off the original line until Save.
                    content.AddComponentParameter(198, "Values", _copy.CustomFields);
                    content.CloseComponent();
                }
                content.CloseElement();
            }
            content.CloseElement();
        }
    }

    /// <summary>
    /// Save appears only when the dialog is editable. The second button closes without writing
    /// back, and its label is Close in read-only mode and Cancel otherwise.
    /// </summary>
    private void RenderFooter(RenderTreeBuilder footer)
    {
        if (!ReadOnly)
        {
            footer.OpenComponent<SfButton>(200);
            footer.AddComponentParameter(201, "CssClass", "e-primary");
            footer.AddComponentParameter(202, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Apply));
            footer.AddAttribute(203, "ChildContent", (RenderFragment)(text => text.AddContent(204, (string)L["Common.Save"])));
            footer.CloseComponent();
        }
        footer.OpenComponent<SfButton>(205);
        footer.AddComponentParameter(206, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _open = false));
        footer.AddAttribute(207, "ChildContent", (RenderFragment)(text => text.AddContent(208, (string)L[ReadOnly ? "Common.Close" : "Common.Cancel"])));
        footer.CloseComponent();
    }

    /// <summary>Otevřít nad daným řádkem. <paramref name="applied"/> se zavolá jen po Uložit —
    /// Zrušit i zavření křížkem kopii zahodí.</summary>
    public void Open(PrileNix.Sales.Contracts.SalesOrderLineRequest line, Action applied)
    {
        // Stores the target and the callback first. Copy(line, line) then gets the same reference
        // twice and so returns a new object rather than overwriting the line.
        _line = line;
        _applied = applied;
        _copy = Copy(line, line);
        _open = true;
        // A call from the parent through a component reference does not trigger a render on its
        // own, so one is requested here to show the dialog with the new copy.
        StateHasChanged();
    }

    private void ChangeProduct(Guid productId)
    {
        // An id that is not in Products leaves the copy unchanged.
        var product = Products.FirstOrDefault(p => p.Id == productId);
        if (product is null)
        {
            return;
        }
        LinePricing.SetProduct(_copy, product, Basis, Currency, Rate);
    }

    private void ChangeRate(string code)
    {
        var rate = VatRates.FirstOrDefault(r => r.Code == code);
        if (rate is null)
        {
            return;
        }
        // Stores the list price as seen in the current basis while the old VatCode and VatRate are
        // still on the copy. Only after that does it switch both VAT fields at once. An unknown
        // code leaves the line unchanged.
        _copy.ListPrice = LinePricing.List(_copy, Basis);
        (_copy.VatCode, _copy.VatRate) = (rate.Code, rate.Rate);
    }

    private void Apply()
    {
        // Copy with two different objects overwrites _line in place, so the caller's reference
        // sees the edited values. If Open was never called, nothing is written, but the dialog
        // still closes and the null-safe callback is skipped.
        if (_line is not null)
        {
            Copy(_copy, _line);
        }
        _open = false;
        // The callback runs after the write-back, so it sees the updated line.
        _applied?.Invoke();
    }

    private void TypePrice(decimal price)
    {
        // The numeric box can report the same value it was given. Only a real difference stores
        // the value in ListPrice and calls LinePricing.Typed. For example, if 100.00 is shown and
        // the user enters 100, nothing happens; entering 120 sets ListPrice to 120 and calls
        // Typed.
        if (price != LinePricing.List(_copy, Basis))
        {
            _copy.ListPrice = price;
            LinePricing.Typed(_copy);
        }
    }

    private void TypeDiscount(decimal? discount)
    {
        // Prázdná sleva a nula jsou totéž
        if ((discount ?? 0) != (_copy.DiscountPercent ?? 0))
        {
            // For example, if the stored value is null and the user types 0, nothing changes. If
            // the stored value is 5 and the box is cleared, 0 differs from 5, so DiscountPercent
            // becomes null and Typed is called.
            _copy.DiscountPercent = discount;
            LinePricing.Typed(_copy);
        }
    }

    /// <summary>Je-li <paramref name="from"/> totéž co <paramref name="to"/>, vrátí novou kopii,
    /// jinak přepíše <paramref name="to"/>. Slovník vlastních polí se vždy zkopíruje.</summary>
    private static PrileNix.Sales.Contracts.SalesOrderLineRequest Copy(PrileNix.Sales.Contracts.SalesOrderLineRequest from, PrileNix.Sales.Contracts.SalesOrderLineRequest to)
    {
        // The reference test picks the mode. Open passes the same line twice and gets a new
        // object, while Apply passes the copy and the original and gets the original overwritten.
        // A property not assigned below starts at its default on the working copy and is never
        // written back on Save.
        var copy = ReferenceEquals(from, to) ? new PrileNix.Sales.Contracts.SalesOrderLineRequest() : to;
        copy.ProductId = from.ProductId;
        copy.Quantity = from.Quantity;
        copy.NetPrice = from.NetPrice;
        copy.VatRate = from.VatRate;
        copy.VatCode = from.VatCode;
        copy.Name = from.Name;
        copy.Description = from.Description;
        copy.ListPrice = from.ListPrice;
        copy.DiscountPercent = from.DiscountPercent;
        copy.PriceSource = from.PriceSource;
        copy.PriceSourceText = from.PriceSourceText;
        copy.NoHeaderDiscount = from.NoHeaderDiscount;
        copy.PriceBinding = from.PriceBinding;
        // A new dictionary is built from the source's entries, or left empty when the source has
        // none, so the copy and the original never share one dictionary.
        copy.CustomFields = new(from.CustomFields ?? new());
        return copy;
    }
}
