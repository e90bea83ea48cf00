/*
 * A modal dialog for editing an existing sales document: its customer, payment method, due date,
 * split-payment choice, notes and lines, all sent back with a single PUT. OpenAsync must run
 * first. It stores the document, loads the customer, product and payment-method lists, copies the
 * document into a fresh request model and makes the dialog visible. BuildRenderTree and
 * RenderContent draw the form by hand, and every input writes straight into that model. Choosing a
 * product, or adding several through the optional picker, runs FillAsync to refill the line from
 * the catalogue and any negotiated customer price. SaveAsync sends the model, and only on success
 * closes the dialog and raises OnSaved.
 */
using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using Syncfusion.Blazor.Buttons;
using Syncfusion.Blazor.Calendars;
using Syncfusion.Blazor.DropDowns;
using Syncfusion.Blazor.Inputs;
using Syncfusion.Blazor.Popups;
using PrileNix.Catalog.Contracts;
using PrileNix.Contracts.Client;
using PrileNix.Contracts.Client.Forms;
using PrileNix.Contracts.Dictionaries;
using PrileNix.Contracts.Forms;
using PrileNix.Sales.Client.Lines;
using PrileNix.Sales.Contracts;

namespace PrileNix.Sales.Client;

/// <summary>Edit the header and lines of a document.</summary>
public partial class DocumentEditDialog : PluginComponentBase
{
    /// <summary>
    /// Drives the dialog's Visible parameter. It is set true at the end of OpenAsync and false by
    /// Cancel, by the dialog's own close icon through VisibleChanged, or by a successful save.
    /// </summary>
    private bool _open;
    /// <summary>
    /// True only while SaveAsync is running; it disables the Save button for that time.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// The request being edited. OpenAsync replaces it on every open, every input writes into it,
    /// and SaveAsync sends it as it stands.
    /// </summary>
    private UpdateSalesDocumentRequest _model = new();
    /// <summary>
    /// The document passed to the last OpenAsync call. It is null before the first open, which is
    /// why the render code reads it through null-conditionals.
    /// </summary>
    private SalesDocumentDetailDto? _document;
    /// <summary>
    /// Active customers, plus the document's own customer even when inactive, so the dropdown can
    /// still show the current value.
    /// </summary>
    private List<CustomerDto> _customers = [];
    /// <summary>
    /// Active products, plus any product already used on one of the document's lines. FillAsync and
    /// PickAsync only accept products found in this list.
    /// </summary>
    private List<LineProduct> _products = [];
    /// <summary>
    /// Payment-method choices as value and localised text pairs for the payment dropdown.
    /// </summary>
    private List<SelectOption<string>> _paymentMethods = [];
    /// <summary>
    /// Kept only when an IProductPicker is registered and reports it is allowed; while null, the
    /// "add many" button is not rendered.
    /// </summary>
    private IProductPicker? _picker;

    /// <summary>
    /// Used to resolve the product picker through GetService, which yields null when no picker is
    /// registered instead of failing.
    /// </summary>
    [Inject] private IServiceProvider Services { get; set; } = default!;
    /// <summary>
    /// Looks up negotiated customer prices for FillAsync.
    /// </summary>
    [Inject] private SalesPriceClient Prices { get; set; } = default!;

    /// <summary>
    /// Raised after a successful save, once _open has already been cleared.
    /// </summary>
    [Parameter] public EventCallback OnSaved { get; set; }
    /// <summary>
    /// When not null, shown above the form after a localised warning badge.
    /// </summary>
    [Parameter] public string? Warning { get; set; }

    /// <summary>The document was issued from an order: its lines follow the order's products.</summary>
    private bool FromOrder => _document?.OrderId is not null;

    /// <summary>
    /// The picker is resolved before the lists load, and the model is built after them, so the
    /// first visible render already has both.
    /// </summary>
    public async Task OpenAsync(SalesDocumentDetailDto document)
    {
        _document = document;
        var picker = Services.GetService<IProductPicker>();
        // The picker must be both registered and allowed; either failing leaves _picker null.
        _picker = picker is not null && await picker.IsAllowedAsync() ? picker : null;
        await TryAsync(async () =>
        {
            var customers = await Api.GetAsync<List<CustomerDto>>("api/sales/customers");
            // Inactive customers are dropped unless one is the document's current customer. The
            // result is sorted by name.
            _customers = [.. customers!.Where(c => c.IsActive || c.Id == document.CustomerId).OrderBy(c => c.Name)];
            var products = await Api.GetAsync<List<LineProduct>>("api/catalog/products");
            // An inactive product survives only if some line of this document refers to it, so
            // existing lines keep a selectable value. The result is sorted by Code.
            _products = [.. products!.Where(p => p.IsActive || document.Lines.Any(l => l.ProductId == p.Id)).OrderBy(p => p.Code)];
            // Dictionary options become SelectOption pairs of the stored value and its localised
            // text.
            _paymentMethods = (await Api.GetAsync<List<FormOptionDto>>(DictionaryNames.OptionsEndpoint("payment-methods")))!
                .Select(o => new SelectOption<string>(o.Value, FormText.Option(L, o))).ToList();
        });
        // Each document line is copied into a new line request, with ProductName becoming Name,
        // and null notes become an empty string. Editing therefore changes only the model until it
        // is saved.
        _model = new UpdateSalesDocumentRequest
        {
            CustomerId = document.CustomerId, PaymentMethod = document.PaymentMethod, DueDate = document.DueDate,
            Notes = document.Notes ?? "",
            SplitPayment = document.SplitPaymentChosen,
            Lines = document.Lines.Select(l => new UpdateSalesDocumentLineRequest { ProductId = l.ProductId, Name = l.ProductName, Description = l.Description, Quantity = l.Quantity, ListPrice = l.ListPrice, DiscountPercent = l.DiscountPercent, VatRate = l.VatRate, VatCode = l.VatCode }).ToList()
        };
        // The document and lists are all in place before the dialog is shown, and StateHasChanged
        // renders it with the new model.
        _open = true;
        StateHasChanged();
    }

    /// <summary>
    /// Passes the product ids already on lines as Existing, leaving out blank lines whose id is
    /// Guid.Empty, then merges what the picker returns. A null result leaves the lines unchanged.
    /// </summary>
    private async Task PickAsync()
    {
        var picked = await _picker!.PickAsync(new ProductPickerOptions { Existing = _model.Lines.Select(l => l.ProductId).Where(id => id != Guid.Empty).ToList() });
        if (picked is null) return;
        // MergeInto receives four lambdas. The first keys lines by ProductId. The second treats a
        // line with no product and a blank name as blank. The third adds a picked quantity to a
        // matching line. The last builds a new line only for products in _products and gives null
        // for any other. Every line this returns is then filled from the catalogue.
        foreach (var line in picked.MergeInto(_model.Lines,
            l => l.ProductId,
            l => l.ProductId == Guid.Empty && string.IsNullOrWhiteSpace(l.Name),
            (l, quantity) => l.Quantity += quantity,
            p => _products.Any(x => x.Id == p.Id) ? new() { ProductId = p.Id, Quantity = p.Quantity } : null))
            await FillAsync(line);
    }
    /// <summary>
    /// Overwrites the line's name, list price and VAT from the chosen product, then may replace
    /// price and discount with a negotiated one. A product missing from _products leaves the line
    /// as it was.
    /// </summary>
    private async Task FillAsync(UpdateSalesDocumentLineRequest line)
    {
        var product = _products.FirstOrDefault(p => p.Id == line.ProductId);
        // Also covers the Guid.Empty of a blank line, which never matches a product.
        if (product is null) return;
        line.Name = product.Name;
        // The catalogue price is taken on a net basis and converted with the document's currency
        // code and rate. Both are passed as null for a document in the system currency.
        line.ListPrice = LinePricing.CatalogPrice(product, PriceBasis.Net, _document?.Currency?.Code, _document?.Currency?.Rate);
        line.VatRate = product.VatRate;
        line.VatCode = product.VatCode;
        // A negotiated customer price replaces the catalogue price only for a document in the system currency.
        if (_document?.Currency is null)
            await TryAsync(async () =>
            {
                // The price date is the document's issue date in local time. The customer id may
                // be null when none is chosen, and only this product is asked for.
                var prices = await Prices.GetAsync(_model.CustomerId, _document is null ? null : DateOnly.FromDateTime(_document.IssuedAt.LocalDateTime), [product.Id]);
                // A result whose SourceKind is "catalog" is ignored, so the converted catalogue
                // price set above stays. Any other source replaces both list price and discount.
                if (prices.TryGetValue(product.Id, out var negotiated) && negotiated.SourceKind != "catalog")
                {
                    line.ListPrice = negotiated.ListPrice;
                    line.DiscountPercent = negotiated.LineDiscountPercent;
                }
            });
    }

    /// <summary>
    /// _busy is cleared in finally, so the Save button is enabled again even if the call throws.
    /// </summary>
    private async Task SaveAsync()
    {
        _busy = true;
        // Makes sure the request never carries null notes, matching how OpenAsync builds the
        // model.
        _model.Notes ??= "";
        try
        {
            // The document id comes from the document opened last, so OpenAsync must have run.
            // Only when TryAsync reports success does the dialog close and OnSaved fire; otherwise
            // it stays open with the edits intact.
            if (await TryAsync(() => Api.PutAsync($"api/sales/documents/{_document!.Id}", _model), "Common.Saved"))
            {
                _open = false;
                await OnSaved.InvokeAsync();
            }
        }
        finally { _busy = false; }
    }

    /// <summary>
    /// The render tree is built by hand. Each position keeps a fixed sequence number, which
    /// Blazor's diffing relies on. RenderContent uses 11 to 209, so the footer continues from 210
    /// to keep every number unique.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SfDialog>(0);
        builder.AddComponentParameter(1, "IsModal", true);
        builder.AddComponentParameter(2, "Width", "1000px");
        builder.AddComponentParameter(3, "ShowCloseIcon", true);
        builder.AddComponentParameter(4, "Visible", _open);
        // Writing the dialog's own visibility change back into _open keeps a close made with the
        // close icon from being undone on the next render.
        builder.AddComponentParameter(5, "VisibleChanged", EventCallback.Factory.Create<bool>(this, (bool value) => _open = value));
        builder.AddAttribute(6, "ChildContent", (RenderFragment)(dialog =>
        {
            dialog.OpenComponent<DialogTemplates>(7);
            dialog.AddAttribute(8, "Header", (RenderFragment)(header =>
                header.AddContent(9, L["Sales.Document.EditTitle", _document?.Number ?? ""])));
            dialog.AddAttribute(10, "Content", new RenderFragment(RenderContent));
            dialog.AddAttribute(210, "FooterTemplate", (RenderFragment)(footer =>
            {
                footer.OpenComponent<SfButton>(211);
                footer.AddComponentParameter(212, "CssClass", "e-primary");
                // Save is disabled while a save is running.
                footer.AddComponentParameter(213, "Disabled", _busy);
                footer.AddComponentParameter(214, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
                footer.AddAttribute(215, "ChildContent", (RenderFragment)(text => text.AddContent(216, L["Common.Save"])));
                footer.CloseComponent();
                footer.AddMarkupContent(217, "\n            ");
                footer.OpenComponent<SfButton>(218);
                // Cancel only hides the dialog; the model keeps the edits until the next OpenAsync
                // rebuilds it.
                footer.AddComponentParameter(219, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _open = false));
                footer.AddAttribute(220, "ChildContent", (RenderFragment)(text => text.AddContent(221, L["Common.Cancel"])));
                footer.CloseComponent();
            }));
            dialog.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Draws the optional warning, the header fields, the line table, the line buttons, the
    /// split-payment choice and the notes.
    /// </summary>
    private void RenderContent(RenderTreeBuilder builder)
    {
        // Read once into a local, so the null check and the output use the same value.
        var warning = Warning;
        if (warning is not null)
        {
            builder.OpenElement(11, "p");
            builder.AddAttribute(12, "class", "app-message");
            builder.OpenElement(13, "span");
            builder.AddAttribute(14, "class", "app-badge app-badge-warning");
            builder.AddContent(15, L["Sales.Document.ChangeWarning"]);
            builder.CloseElement();
            builder.AddContent(16, " ");
            builder.AddContent(17, warning);
            builder.CloseElement();
        }

        builder.OpenElement(18, "div");
        builder.AddAttribute(19, "class", "app-form-columns");

        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "app-field");
        builder.OpenElement(22, "label");
        builder.AddAttribute(23, "class", "app-label");
        builder.AddContent(24, L["Sales.Customer"]);
        // The asterisk appears only for an Invoice. Nothing in this dialog blocks saving without a
        // customer.
        builder.AddContent(25, _document?.Type == SalesDocumentType.Invoice ? " *" : "");
        builder.CloseElement();
        builder.AddMarkupContent(26, "\n                    ");
        // Typed Guid? with a clear button, so the customer can be set back to null.
        builder.OpenComponent<SfDropDownList<Guid?, CustomerDto>>(27);
        builder.AddComponentParameter(28, "DataSource", _customers);
        builder.AddComponentParameter(29, "AllowFiltering", true);
        builder.AddComponentParameter(30, "FilterType", FilterType.Contains);
        builder.AddComponentParameter(31, "ShowClearButton", true);
        builder.AddComponentParameter(32, "Value", _model.CustomerId);
        builder.AddComponentParameter(33, "ValueChanged", EventCallback.Factory.Create<Guid?>(this, (Guid? value) => _model.CustomerId = value));
        builder.AddComponentParameter(34, "ValueExpression", (Expression<Func<Guid?>>)(() => _model.CustomerId));
        builder.AddAttribute(35, "ChildContent", (RenderFragment)(settings =>
        {
            settings.OpenComponent<DropDownListFieldSettings>(36);
            // Binds the dropdown to the customer's Id and Label properties.
            settings.AddComponentParameter(37, "Value", "Id");
            settings.AddComponentParameter(38, "Text", "Label");
            settings.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(39, "\n                ");

        builder.OpenElement(40, "div");
        builder.AddAttribute(41, "class", "app-field");
        builder.OpenElement(42, "label");
        builder.AddAttribute(43, "class", "app-label");
        builder.AddContent(44, L["Sales.Customer.PaymentMethod"]);
        builder.CloseElement();
        builder.AddMarkupContent(45, "\n                    ");
        builder.OpenComponent<SfDropDownList<string, SelectOption<string>>>(46);
        builder.AddComponentParameter(47, "DataSource", _paymentMethods);
        builder.AddComponentParameter(48, "Value", _model.PaymentMethod);
        builder.AddComponentParameter(49, "ValueChanged", EventCallback.Factory.Create<string>(this, (string value) => _model.PaymentMethod = value));
        builder.AddComponentParameter(50, "ValueExpression", (Expression<Func<string>>)(() => _model.PaymentMethod));
        builder.AddAttribute(51, "ChildContent", (RenderFragment)(settings =>
        {
            settings.OpenComponent<DropDownListFieldSettings>(52);
            settings.AddComponentParameter(53, "Value", "Value");
            settings.AddComponentParameter(54, "Text", "Text");
            settings.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(55, "\n                ");

        builder.OpenElement(56, "div");
        builder.AddAttribute(57, "class", "app-field");
        builder.OpenElement(58, "label");
        builder.AddAttribute(59, "class", "app-label");
        builder.AddContent(60, L["Finance.Settlement.DueDate"]);
        builder.CloseElement();
        builder.AddMarkupContent(61, "\n                    ");
        // Nullable and clearable, so the due date can be removed.
        builder.OpenComponent<SfDatePicker<DateOnly?>>(62);
        builder.AddComponentParameter(63, "ShowClearButton", true);
        builder.AddComponentParameter(64, "Value", _model.DueDate);
        builder.AddComponentParameter(65, "ValueChanged", EventCallback.Factory.Create<DateOnly?>(this, (DateOnly? value) => _model.DueDate = value));
        builder.AddComponentParameter(66, "ValueExpression", (Expression<Func<DateOnly?>>)(() => _model.DueDate));
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();
        builder.AddMarkupContent(67, "\n\n            ");

        builder.OpenElement(68, "table");
        builder.AddAttribute(69, "class", "app-lines");
        builder.OpenElement(70, "thead");
        builder.OpenElement(71, "tr");
        builder.OpenElement(72, "th");
        builder.AddAttribute(73, "class", "app-line-no");
        builder.AddContent(74, L["Print.No"]);
        builder.CloseElement();
        builder.AddMarkupContent(75, "\n                        ");
        builder.OpenElement(76, "th");
        builder.AddContent(77, L["Inventory.Product"]);
        builder.CloseElement();
        builder.AddMarkupContent(78, "\n                        ");
        builder.OpenElement(79, "th");
        builder.AddContent(80, L["Common.Name"]);
        builder.CloseElement();
        builder.AddMarkupContent(81, "\n                        ");
        builder.OpenElement(82, "th");
        builder.AddAttribute(83, "class", "app-number");
        builder.AddContent(84, L["Common.Quantity"]);
        builder.CloseElement();
        builder.AddMarkupContent(85, "\n                        ");
        builder.OpenElement(86, "th");
        builder.AddAttribute(87, "class", "app-number");
        builder.AddContent(88, L["Sales.Line.ListNetPrice"]);
        builder.AddContent(89, " ");
        // Appends the document's currency code to the price header, or nothing for the system
        // currency.
        builder.AddContent(90, _document?.Currency?.Code);
        builder.CloseElement();
        builder.AddMarkupContent(91, "\n                        ");
        builder.OpenElement(92, "th");
        builder.AddAttribute(93, "class", "app-number");
        builder.AddContent(94, L["Sales.Line.Discount"]);
        builder.CloseElement();
        builder.AddMarkupContent(95, "\n                        ");
        builder.OpenElement(96, "th");
        builder.AddAttribute(97, "class", "app-number");
        builder.AddContent(98, L["Sales.Order.VatRate"]);
        builder.CloseElement();
        builder.AddMarkupContent(99, "\n                        <th></th>");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(100, "\n                ");
        builder.OpenElement(101, "tbody");
        // Each row's handlers capture its own line object, so an edit writes into that line even
        // after rows are added or removed.
        foreach (var line in _model.Lines)
        {
            builder.OpenElement(102, "tr");
            builder.OpenElement(103, "td");
            builder.AddAttribute(104, "class", "app-line-no");
            // Shows the line's 1-based position; the third line, for example, gets 3.
            builder.AddContent(105, _model.Lines.IndexOf(line) + 1);
            builder.CloseElement();
            builder.AddMarkupContent(106, "\n                            ");

            builder.OpenElement(107, "td");
            builder.AddAttribute(108, "style", "min-width: 200px");
            // For a document issued from an order, the product column shows only the product code
            // as text, so a line's product cannot be changed.
            if (FromOrder)
            {
                builder.AddContent(109, _products.FirstOrDefault(p => p.Id == line.ProductId)?.Code);
            }
            else
            {
                builder.OpenComponent<SfDropDownList<Guid, LineProduct>>(110);
                builder.AddComponentParameter(111, "DataSource", _products);
                builder.AddComponentParameter(112, "AllowFiltering", true);
                builder.AddComponentParameter(113, "FilterType", FilterType.Contains);
                builder.AddComponentParameter(114, "Value", line.ProductId);
                // Setting the id before FillAsync matters, because FillAsync looks the product up
                // by line.ProductId and then overwrites name, price and VAT.
                builder.AddComponentParameter(115, "ValueChanged", EventCallback.Factory.Create<Guid>(this, async (Guid value) =>
                {
                    line.ProductId = value;
                    await FillAsync(line);
                }));
                builder.AddComponentParameter(116, "ValueExpression", (Expression<Func<Guid>>)(() => line.ProductId));
                builder.AddAttribute(117, "ChildContent", (RenderFragment)(settings =>
                {
                    settings.OpenComponent<DropDownListFieldSettings>(118);
                    settings.AddComponentParameter(119, "Value", "Id");
                    settings.AddComponentParameter(120, "Text", "Code");
                    settings.CloseComponent();
                    settings.AddMarkupContent(121, "\n                                        ");
                    settings.OpenComponent<DropDownListTemplates<LineProduct>>(122);
                    // The open list shows each product's Label, while the closed box shows its
                    // Code.
                    settings.AddAttribute(123, "ItemTemplate", (RenderFragment<LineProduct>)(product => item => item.AddContent(124, product.Label)));
                    settings.CloseComponent();
                }));
                builder.CloseComponent();
            }
            builder.CloseElement();
            builder.AddMarkupContent(125, "\n                            ");

            builder.OpenElement(126, "td");
            builder.OpenComponent<SfTextBox>(127);
            builder.AddComponentParameter(128, "Value", line.Name);
            builder.AddComponentParameter(129, "ValueChanged", EventCallback.Factory.Create<string>(this, (string value) => line.Name = value));
            builder.AddComponentParameter(130, "ValueExpression", (Expression<Func<string>>)(() => line.Name));
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(131, "\n                            ");

            builder.OpenElement(132, "td");
            builder.AddAttribute(133, "style", "width: 110px");
            builder.OpenComponent<SfNumericTextBox<decimal>>(134);
            builder.AddComponentParameter(135, "ShowSpinButton", false);
            builder.AddComponentParameter(136, "Format", "0.####");
            // Quantity is held at zero or more and shown with up to four decimals.
            builder.AddComponentParameter(137, "Min", 0m);
            builder.AddComponentParameter(138, "Value", line.Quantity);
            builder.AddComponentParameter(139, "ValueChanged", EventCallback.Factory.Create<decimal>(this, (decimal value) => line.Quantity = value));
            builder.AddComponentParameter(140, "ValueExpression", (Expression<Func<decimal>>)(() => line.Quantity));
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(141, "\n                            ");

            builder.OpenElement(142, "td");
            builder.AddAttribute(143, "style", "width: 130px");
            builder.OpenComponent<SfNumericTextBox<decimal>>(144);
            builder.AddComponentParameter(145, "ShowSpinButton", false);
            // The list price is shown and entered with two decimals, limited while typing, and
            // never below zero.
            builder.AddComponentParameter(146, "Format", "N2");
            builder.AddComponentParameter(147, "Decimals", (int?)2);
            builder.AddComponentParameter(148, "ValidateDecimalOnType", true);
            builder.AddComponentParameter(149, "Min", 0m);
            builder.AddComponentParameter(150, "Value", line.ListPrice);
            builder.AddComponentParameter(151, "ValueChanged", EventCallback.Factory.Create<decimal>(this, (decimal value) => line.ListPrice = value));
            builder.AddComponentParameter(152, "ValueExpression", (Expression<Func<decimal>>)(() => line.ListPrice));
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(153, "\n                            ");

            builder.OpenElement(154, "td");
            builder.AddAttribute(155, "style", "width: 100px");
            builder.OpenComponent<SfNumericTextBox<decimal>>(156);
            builder.AddComponentParameter(157, "ShowSpinButton", false);
            // The discount percent is shown with up to two decimals.
            builder.AddComponentParameter(158, "Format", "0.##");
            builder.AddComponentParameter(159, "Value", line.DiscountPercent);
            builder.AddComponentParameter(160, "ValueChanged", EventCallback.Factory.Create<decimal>(this, (decimal value) => line.DiscountPercent = value));
            builder.AddComponentParameter(161, "ValueExpression", (Expression<Func<decimal>>)(() => line.DiscountPercent));
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(162, "\n                            ");

            builder.OpenElement(163, "td");
            builder.AddAttribute(164, "style", "width: 100px");
            builder.OpenComponent<SfNumericTextBox<decimal>>(165);
            builder.AddComponentParameter(166, "ShowSpinButton", false);
            builder.AddComponentParameter(167, "Format", "0.##");
            // The VAT rate is held between 0 and 100.
            builder.AddComponentParameter(168, "Min", 0m);
            builder.AddComponentParameter(169, "Max", 100m);
            builder.AddComponentParameter(170, "Value", line.VatRate);
            builder.AddComponentParameter(171, "ValueChanged", EventCallback.Factory.Create<decimal>(this, (decimal value) => line.VatRate = value));
            builder.AddComponentParameter(172, "ValueExpression", (Expression<Func<decimal>>)(() => line.VatRate));
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(173, "\n                            ");

            builder.OpenElement(174, "td");
            // For order-based documents, rows get an empty cell instead of a delete button.
            if (!FromOrder)
            {
                builder.OpenComponent<SfButton>(175);
                builder.AddComponentParameter(176, "CssClass", "e-small e-flat");
                builder.AddComponentParameter(177, "IconCss", "e-icons e-trash");
                // Disabled while only one line remains, so the table always keeps at least one
                // row.
                builder.AddComponentParameter(178, "Disabled", _model.Lines.Count <= 1);
                builder.AddComponentParameter(179, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _model.Lines.Remove(line)));
                builder.CloseComponent();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        // Blank lines added here have an empty product and no name, which PickAsync's merge treats
        // as blank lines.
        if (!FromOrder)
        {
            builder.OpenComponent<SfButton>(180);
            builder.AddComponentParameter(181, "CssClass", "e-small e-flat");
            builder.AddComponentParameter(182, "IconCss", "e-icons e-plus");
            builder.AddComponentParameter(183, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _model.Lines.Add(new())));
            builder.AddAttribute(184, "ChildContent", (RenderFragment)(text => text.AddContent(185, L["Common.AddLine"])));
            builder.CloseComponent();
            // The "add many" button exists only when a permitted picker was found at open.
            if (_picker is not null)
            {
                builder.OpenComponent<SfButton>(186);
                builder.AddComponentParameter(187, "CssClass", "e-small e-flat");
                builder.AddComponentParameter(188, "IconCss", "e-icons e-plus");
                builder.AddComponentParameter(189, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, PickAsync));
                builder.AddAttribute(190, "ChildContent", (RenderFragment)(text => text.AddContent(191, L["Catalog.Picker.AddMany"])));
                builder.CloseComponent();
            }
        }

        // The split-payment choice is offered only for invoices and advance invoices. A null
        // choice shows as unchecked, and the message below depends on whether the document
        // requires split payment.
        if (_document?.Type is SalesDocumentType.Invoice or SalesDocumentType.AdvanceInvoice)
        {
            builder.OpenElement(192, "div");
            builder.AddAttribute(193, "class", "app-field");
            builder.OpenComponent<SfCheckBox<bool>>(194);
            builder.AddComponentParameter(195, "Checked", _model.SplitPayment.GetValueOrDefault());
            builder.AddComponentParameter(196, "CheckedChanged", EventCallback.Factory.Create<bool>(this, (bool value) => _model.SplitPayment = value));
            builder.AddComponentParameter(197, "Label", (string)L["Sales.Document.SplitPayment"]);
            builder.CloseComponent();
            builder.AddMarkupContent(198, "\n                    ");
            builder.OpenElement(199, "div");
            builder.AddAttribute(200, "class", "app-message");
            builder.AddContent(201, L[_document!.SplitPaymentRequired ? "Sales.Document.SplitPaymentRequired" : "Sales.Document.SplitPaymentAuto"]);
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenComponent<NotesField>(202);
        // Before the first open, when there is no document, the notes field is given the Invoice
        // type.
        builder.AddComponentParameter(203, "Type", _document?.Type ?? SalesDocumentType.Invoice);
        builder.AddComponentParameter(204, "Value", _model.Notes);
        builder.AddComponentParameter(205, "ValueChanged", EventCallback.Factory.Create<string>(this, (string value) => _model.Notes = value));
        builder.CloseComponent();
        builder.AddMarkupContent(206, "\n            ");
        builder.OpenElement(207, "p");
        builder.AddAttribute(208, "class", "app-message");
        // A closing localised hint always ends the form.
        builder.AddContent(209, L["Sales.Document.EditHint"]);
        builder.CloseElement();
    }
}
