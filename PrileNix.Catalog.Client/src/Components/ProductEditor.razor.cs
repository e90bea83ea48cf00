/*
 * Edits one catalog product: an existing one, a new one, or a new product pre-filled from another.
 * The editor builds its render tree by hand around a configurable form. On initialization it loads
 * the categories, the active non-base currencies and the chosen product's details. From these it
 * fills a SaveProductRequest plus separate lists for categories, barcodes and currency prices,
 * then takes a JSON snapshot. The form's fixed sections and price footer edit those lists, and
 * choosing categories for a new product fills empty classification codes from category defaults.
 * On submit the lists are folded into the request, which is sent by PUT or POST; the snapshot is
 * then retaken, and comparing against it is how HasChanges works.
 */
using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Syncfusion.Blazor.Buttons;
using Syncfusion.Blazor.DropDowns;
using Syncfusion.Blazor.Inputs;
using Syncfusion.Blazor.Popups;
using PrileNix.Catalog.Contracts;
using PrileNix.Contracts.Api;
using PrileNix.Contracts.Client;
using PrileNix.Contracts.Client.Forms;
using PrileNix.Contracts.Dictionaries;
using PrileNix.Contracts.Localization;

namespace PrileNix.Catalog.Client.Components;

public class ProductEditor : PluginComponentBase
{
    /// <summary>
    /// When set, the form edits that product: its code is read-only, the price extension slot is
    /// shown, saving uses PUT and no codes are suggested from categories.
    /// </summary>
    [Parameter] public Guid? ProductId { get; set; }
    /// <summary>
    /// Preselected only when no product details were loaded, and only if it names a leaf category;
    /// any other id leaves the selection empty.
    /// </summary>
    [Parameter] public Guid? DefaultCategoryId { get; set; }
    /// <summary>Pre-fills a new product from an existing one; the code is left empty.</summary>
    [Parameter] public Guid? CopyFromId { get; set; }
    /// <summary>
    /// Receives the saved product's id, which for a new product comes from the create response.
    /// </summary>
    [Parameter] public EventCallback<Guid> OnSaved { get; set; }
    [Parameter] public EventCallback OnCancel { get; set; }

    /// <summary>
    /// False until loading has finished. After that it is true whenever the serialized state
    /// differs from the snapshot taken after loading or after the last successful save, so undoing
    /// an edit makes it false again.
    /// </summary>
    public bool HasChanges => _loaded && Snapshot() != _snapshot;

    /// <summary>
    /// Passed as ReadOnlyFields only for an existing product, so a code can be entered only when a
    /// product is created or copied.
    /// </summary>
    private static readonly string[] CodeOnly = ["Code"];

    /// <summary>
    /// Becomes true for a blank new product, or once the requested product's details have loaded;
    /// if that load fails it stays false and the loading message remains.
    /// </summary>
    private bool _loaded;
    /// <summary>
    /// The source product when copying; it drives the hint shown above the form.
    /// </summary>
    private ProductDto? _copiedFrom;
    private string _snapshot = "";
    private SaveProductRequest _model = new();
    private List<CategoryDto> _categories = [];
    /// <summary>
    /// Bound to the category multiselect and copied into the model only at save time.
    /// </summary>
    private Guid[] _categoryIds = [];
    /// <summary>Non-base active currencies, ordered by their dictionary order.</summary>
    private List<string> _currencies = [];
    /// <summary>
    /// Rows of the price footer, turned into the model's CurrencyPrices dictionary at save time.
    /// </summary>
    private List<CurrencyPriceRow> _currencyPrices = [];
    /// <summary>
    /// Editable barcode rows, turned into the model's Barcodes list at save time.
    /// </summary>
    private List<BarcodeRow> _barcodes = [];

    /// <summary>
    /// Sequence numbers are fixed literals per call site so Blazor's diff can match frames; inside
    /// the loops the same numbers repeat for every row, which the diff accepts.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (!_loaded)
        {
            builder.OpenElement(0, "p");
            builder.AddAttribute(1, "class", "app-message");
            builder.AddContent(2, L["Common.Loading"].Value);
            builder.CloseElement();
            return;
        }

        // Shown only when copying, naming the source product's code and name.
        if (_copiedFrom is { } source)
        {
            builder.OpenElement(3, "p");
            builder.AddAttribute(4, "class", "app-message");
            builder.AddAttribute(5, "role", "status");
            builder.AddContent(6, L["Catalog.Product.CopyHint", source.Code, source.Name].Value);
            builder.CloseElement();
        }

        builder.OpenComponent<ConfigurableForm<SaveProductRequest>>(7);
        builder.AddComponentParameter(8, "FormKey", "catalog.product");
        builder.AddComponentParameter(9, "Model", _model);
        builder.AddComponentParameter(10, "OnValidSubmit", EventCallback.Factory.Create(this, SaveAsync));
        // Null means no read-only fields, which applies to new products and copies.
        builder.AddComponentParameter(11, "ReadOnlyFields", ProductId is null ? null : CodeOnly);
        // Builds extra content for a form section chosen by name; names other than the three
        // handled here render nothing.
        builder.AddAttribute(12, "FixedContent", (RenderFragment<string>)(section => content =>
        {
            switch (section)
            {
                case "categories":
                    content.OpenComponent<SfMultiSelect<Guid[], CategoryDto>>(13);
                    // Only leaf categories are offered, so a product can be filed only in a leaf.
                    content.AddComponentParameter(14, "DataSource", Leaves);
                    content.AddComponentParameter(15, "Mode", VisualMode.Box);
                    content.AddComponentParameter(16, "AllowFiltering", true);
                    content.AddComponentParameter(17, "FilterType", FilterType.Contains);
                    content.AddComponentParameter(18, "Placeholder", L["Catalog.Product.ChooseCategories"].Value);
                    content.AddComponentParameter(19, "Value", _categoryIds);
                    // Stores the new selection, then lets SuggestCodes fill still-empty codes;
                    // that step does nothing for an existing product.
                    content.AddComponentParameter(20, "ValueChanged", EventCallback.Factory.Create<Guid[]>(this, ids =>
                    {
                        _categoryIds = ids;
                        SuggestCodes();
                    }));
                    content.AddComponentParameter(21, "ValueExpression", (Expression<Func<Guid[]>>)(() => _categoryIds));
                    content.AddAttribute(22, "ChildContent", (RenderFragment)(settings =>
                    {
                        settings.OpenComponent<MultiSelectFieldSettings>(23);
                        // Items are matched to the Guid[] value by Id and shown by FullName.
                        settings.AddComponentParameter(24, "Value", "Id");
                        settings.AddComponentParameter(25, "Text", "FullName");
                        settings.CloseComponent();
                    }));
                    content.CloseComponent();
                    content.OpenElement(27, "p");
                    content.AddAttribute(28, "class", "app-message");
                    content.AddContent(29, L["Catalog.Product.CategoriesHint"].Value);
                    content.CloseElement();
                    break;

                case "barcodes":
                    content.OpenElement(30, "table");
                    content.AddAttribute(31, "class", "app-lines");
                    content.OpenElement(32, "thead");
                    content.OpenElement(33, "tr");
                    content.OpenElement(34, "th");
                    content.AddContent(35, L["Catalog.Barcode.Code"].Value);
                    content.CloseElement();
                    content.OpenElement(37, "th");
                    content.AddContent(38, L["Catalog.Barcode.Kind"].Value);
                    content.CloseElement();
                    content.OpenElement(40, "th");
                    content.AddContent(41, L["Catalog.Barcode.Quantity"].Value);
                    content.CloseElement();
                    content.AddMarkupContent(42, "<th></th>");
                    content.CloseElement();
                    content.CloseElement();
                    content.OpenElement(44, "tbody");
                    foreach (var row in _barcodes)
                    {
                        content.OpenElement(45, "tr");
                        content.OpenElement(46, "td");
                        content.OpenComponent<SfTextBox>(47);
                        content.AddComponentParameter(48, "Value", row.Code);
                        // Each change of the code re-detects the kind, so the read-only Kind
                        // column always follows what was typed.
                        content.AddComponentParameter(49, "ValueChanged", EventCallback.Factory.Create<string>(this, code =>
                        {
                            row.Code = code;
                            row.Detect();
                        }));
                        content.AddComponentParameter(50, "ValueExpression", (Expression<Func<string>>)(() => row.Code));
                        content.CloseComponent();
                        content.CloseElement();
                        content.OpenElement(52, "td");
                        content.AddContent(53, L.Enum(row.Kind));
                        content.CloseElement();
                        content.OpenElement(55, "td");
                        content.AddAttribute(56, "class", "app-number");
                        content.OpenComponent<SfNumericTextBox<decimal>>(57);
                        content.AddComponentParameter(58, "ShowSpinButton", false);
                        // Quantities must be at least 0.0001, and the format shows up to four
                        // decimals.
                        content.AddComponentParameter(59, "Min", 0.0001m);
                        content.AddComponentParameter(60, "Format", "0.####");
                        content.AddComponentParameter(61, "Width", "120px");
                        content.AddComponentParameter(62, "Value", row.Quantity);
                        content.AddComponentParameter(63, "ValueChanged", EventCallback.Factory.Create<decimal>(this, quantity => row.Quantity = quantity));
                        content.AddComponentParameter(64, "ValueExpression", (Expression<Func<decimal>>)(() => row.Quantity));
                        content.CloseComponent();
                        content.CloseElement();
                        content.OpenElement(66, "td");
                        content.OpenComponent<SfButton>(67);
                        content.AddComponentParameter(68, "type", "button");
                        content.AddComponentParameter(69, "CssClass", "e-flat");
                        content.AddComponentParameter(70, "IconCss", "e-icons e-trash");
                        // Removes this exact row object, so the re-render drops only its line.
                        content.AddComponentParameter(71, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _barcodes.Remove(row); }));
                        content.CloseComponent();
                        content.CloseElement();
                        content.CloseElement();
                    }
                    content.CloseElement();
                    content.CloseElement();
                    content.OpenComponent<SfButton>(73);
                    content.AddComponentParameter(74, "type", "button");
                    content.AddComponentParameter(75, "CssClass", "e-flat");
                    content.AddComponentParameter(76, "IconCss", "e-icons e-plus");
                    // A new row starts with an empty code, kind Ean13 and quantity 1; rows left
                    // blank are dropped at save.
                    content.AddComponentParameter(77, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _barcodes.Add(new BarcodeRow()); }));
                    content.AddAttribute(78, "ChildContent", (RenderFragment)(text => text.AddContent(79, L["Catalog.Barcode.Add"].Value)));
                    content.CloseComponent();
                    content.OpenElement(81, "p");
                    content.AddAttribute(82, "class", "app-message");
                    content.AddContent(83, L["Catalog.Barcode.Hint"].Value);
                    content.CloseElement();
                    break;

                case "translations":
                    content.OpenComponent<TranslationsEditor>(84);
                    // This is the model's own translations dictionary, not a copy.
                    content.AddComponentParameter(85, "Value", _model.Translations);
                    content.AddComponentParameter(86, "Fields", CatalogRules.ProductFields);
                    content.CloseComponent();
                    break;
            }
        }));
        builder.AddAttribute(87, "SectionFooter", (RenderFragment<string>)(section => footer =>
        {
            // Shown when there are currencies to choose from or rows already exist. That way
            // prices whose currency is no longer offered stay visible and removable.
            if (section == "prices" && (_currencies.Count > 0 || _currencyPrices.Count > 0))
            {
                footer.OpenElement(88, "div");
                footer.AddAttribute(89, "class", "app-label");
                footer.AddContent(90, L["Catalog.Product.CurrencyPrices"].Value);
                footer.CloseElement();
                if (_currencyPrices.Count > 0)
                {
                    footer.OpenElement(91, "table");
                    footer.AddAttribute(92, "class", "app-lines");
                    footer.OpenElement(93, "thead");
                    footer.OpenElement(94, "tr");
                    footer.OpenElement(95, "th");
                    footer.AddContent(96, L["Catalog.Product.Currency"].Value);
                    footer.CloseElement();
                    footer.OpenElement(98, "th");
                    footer.AddContent(99, L["Catalog.Product.NetPrice"].Value);
                    footer.CloseElement();
                    footer.AddMarkupContent(100, "<th></th>");
                    footer.CloseElement();
                    footer.CloseElement();
                    footer.OpenElement(102, "tbody");
                    foreach (var row in _currencyPrices)
                    {
                        footer.OpenElement(103, "tr");
                        // Keying by the row object ties each line's components to its row. After
                        // removing a middle row, the following dropdowns and number boxes then
                        // keep their own values instead of shifting up.
                        footer.SetKey(row);
                        footer.OpenElement(104, "td");
                        footer.OpenComponent<SfDropDownList<string, string>>(105);
                        // Offers only currencies that no other row uses, plus this row's own
                        // currency.
                        footer.AddComponentParameter(106, "DataSource", CurrenciesFor(row));
                        footer.AddComponentParameter(107, "Width", "120px");
                        footer.AddComponentParameter(108, "Value", row.Currency);
                        footer.AddComponentParameter(109, "ValueChanged", EventCallback.Factory.Create<string>(this, currency => row.Currency = currency));
                        footer.AddComponentParameter(110, "ValueExpression", (Expression<Func<string>>)(() => row.Currency));
                        footer.CloseComponent();
                        footer.CloseElement();
                        footer.OpenElement(112, "td");
                        footer.AddAttribute(113, "class", "app-number");
                        // Nullable so the field can be cleared; a null or zero price is left out
                        // at save.
                        footer.OpenComponent<SfNumericTextBox<decimal?>>(114);
                        footer.AddComponentParameter(115, "Min", (decimal?)0m);
                        footer.AddComponentParameter(116, "Decimals", (int?)2);
                        footer.AddComponentParameter(117, "ValidateDecimalOnType", true);
                        footer.AddComponentParameter(118, "Format", "N2");
                        footer.AddComponentParameter(119, "ShowSpinButton", false);
                        footer.AddComponentParameter(120, "Width", "160px");
                        footer.AddComponentParameter(121, "Value", row.Price);
                        footer.AddComponentParameter(122, "ValueChanged", EventCallback.Factory.Create<decimal?>(this, price => row.Price = price));
                        footer.AddComponentParameter(123, "ValueExpression", (Expression<Func<decimal?>>)(() => row.Price));
                        footer.CloseComponent();
                        footer.CloseElement();
                        footer.OpenElement(125, "td");
                        footer.OpenComponent<SfButton>(126);
                        footer.AddComponentParameter(127, "type", "button");
                        footer.AddComponentParameter(128, "CssClass", "e-flat");
                        footer.AddComponentParameter(129, "IconCss", "e-icons e-trash");
                        footer.AddComponentParameter(130, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _currencyPrices.Remove(row); }));
                        footer.CloseComponent();
                        footer.CloseElement();
                        footer.CloseElement();
                    }
                    footer.CloseElement();
                    footer.CloseElement();
                }
                // The add button appears only while some currency is still unused, which keeps
                // First in AddCurrencyPrice from running out. For example, with currencies EUR and
                // USD and rows for both, the button is hidden.
                if (_currencies.Any(c => _currencyPrices.All(p => p.Currency != c)))
                {
                    footer.OpenComponent<SfButton>(131);
                    footer.AddComponentParameter(132, "type", "button");
                    footer.AddComponentParameter(133, "CssClass", "e-flat");
                    footer.AddComponentParameter(134, "IconCss", "e-icons e-plus");
                    footer.AddComponentParameter(135, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, AddCurrencyPrice));
                    footer.AddAttribute(136, "ChildContent", (RenderFragment)(text => text.AddContent(137, L["Catalog.Product.CurrencyPrices.Add"].Value)));
                    footer.CloseComponent();
                }
                footer.OpenElement(138, "p");
                footer.AddAttribute(139, "class", "app-message");
                footer.AddContent(140, L["Catalog.Product.CurrencyPrices.Hint"].Value);
                footer.CloseElement();
            }
            // The extension slot needs an existing product id, so it is rendered only when
            // editing.
            if (section == "prices" && ProductId is { } productId)
            {
                footer.OpenComponent<ExtensionSlot>(141);
                footer.AddComponentParameter(142, "Name", "catalog.product.edit.prices");
                footer.AddComponentParameter(143, "Parameters", new Dictionary<string, object> { ["ProductId"] = productId });
                footer.CloseComponent();
            }
        }));
        builder.AddAttribute(144, "Buttons", (RenderFragment)(buttons =>
        {
            buttons.OpenComponent<SfButton>(145);
            buttons.AddComponentParameter(146, "CssClass", "e-primary");
            // Submits the form, whose OnValidSubmit is SaveAsync.
            buttons.AddComponentParameter(147, "type", "submit");
            buttons.AddAttribute(148, "ChildContent", (RenderFragment)(text => text.AddContent(149, L["Common.Save"].Value)));
            buttons.CloseComponent();
            buttons.OpenComponent<SfButton>(151);
            // A plain button, so cancelling does not submit the form.
            buttons.AddComponentParameter(152, "type", "button");
            buttons.AddComponentParameter(153, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnCancel.InvokeAsync()));
            buttons.AddAttribute(154, "ChildContent", (RenderFragment)(text => text.AddContent(155, L["Common.Cancel"].Value)));
            buttons.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Loads the data, builds the model and takes the baseline snapshot; HasChanges and _loaded
    /// depend on the order of the last three steps.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        ProductDetailDto? detail = null;
        // All three loads share one TryAsync, so a failure in any of them skips the rest and
        // detail stays null.
        await TryAsync(async () =>
        {
            _categories = await Api.GetAsync<List<CategoryDto>>("api/catalog/categories");
            _currencies = (await Api.GetAsync<List<CurrencyDto>>("api/dictionaries/currencies"))
                .Where(c => c.IsActive && !c.IsBase).OrderBy(c => c.Order).Select(c => c.Code).ToList();
            // ProductId takes precedence, so if both ids are given the product is edited rather
            // than copied.
            Guid? selected = ProductId ?? CopyFromId;
            detail = selected is null
                ? null
                : await Api.GetAsync<ProductDetailDto>($"api/catalog/products/{selected}");
        });

        // A loaded detail without a ProductId can only come from CopyFromId.
        bool copy = ProductId is null && detail is not null;
        _copiedFrom = copy ? detail!.Product : null;
        ProductDto? product = detail?.Product;
        // detail! is valid because product is non-null only when detail is. Custom fields and
        // translations are copied into new dictionaries, so edits do not change the loaded DTO.
        _model = product is null
            ? new SaveProductRequest()
            : new SaveProductRequest
            {
                Code = product.Code,
                Name = product.Name,
                Kind = product.Kind,
                UnitCode = product.UnitCode,
                NetPrice = product.NetPrice,
                VatRate = product.VatRate,
                VatCode = DictionaryRules.VatCodeOf(product.VatCode, product.VatRate),
                PurchaseVatCode = product.PurchaseVatCode,
                IsActive = product.IsActive,
                CustomFields = product.CustomFields?.ToDictionary(p => p.Key, p => p.Value) ?? [],
                ShortDescription = detail!.ShortDescription,
                Description = detail.Description,
                External = detail.External,
                Translations = detail.Translations.ToDictionary(t => t.Key, t => new Dictionary<string, string>(t.Value)),
                Gtu = product.Gtu,
                Cn = product.Cn,
                Pkwiu = product.Pkwiu,
                Annex15 = product.Annex15,
            };
        if (copy)
        {
            // The copy starts active and without a code.
            _model.Code = "";
            _model.IsActive = true;
        }
        // Edits and copies take their stored categories. Otherwise DefaultCategoryId is used if it
        // is a leaf: a group id, or one not in the list, gives an empty selection.
        _categoryIds = detail is not null
            ? detail.CategoryIds.ToArray()
            : DefaultCategoryId is { } defaultCategoryId && Leaves.Any(c => c.Id == defaultCategoryId)
                ? [defaultCategoryId]
                : [];
        // A copy starts without barcodes, while its categories and currency prices are taken over
        // from the source.
        _barcodes = copy ? [] : detail?.Barcodes
            .Select(b => new BarcodeRow { Code = b.Code, Kind = b.Kind, Quantity = b.Quantity }).ToList()
            ?? [];
        _currencyPrices = product?.CurrencyPrices
            .Select(p => new CurrencyPriceRow { Currency = p.Key, Price = p.Value }).ToList() ?? [];
        // && binds tighter than ||, so this reads as (no ProductId and no CopyFromId) or details
        // loaded.
        _loaded = ProductId is null && CopyFromId is null || detail is not null;
        // Suggested codes are applied before the snapshot, so they count as the baseline rather
        // than as an unsaved change.
        SuggestCodes();
        _snapshot = Snapshot();
    }

    /// <summary>Leaf categories only: items are filed in leaves, groups are just grouping.</summary>
    private IEnumerable<CategoryDto> Leaves => _categories.Where(c => !c.HasChildren);

    /// <summary>Default GTU/CN/PKWiU codes of a new product from the categories it belongs to —
    /// only into still empty fields, so the operator's choice always wins.</summary>
    private void SuggestCodes()
    {
        if (ProductId is not null) return;
        // Takes the first selected category in the loaded list order, not selection order, whose
        // defaults are not empty. If both A and B are selected, A has no defaults and B has some,
        // B's codes are used.
        var defaults = _categories.Where(c => _categoryIds.Contains(c.Id)).Select(c => c.DefaultCodes)
            .FirstOrDefault(d => !d.IsEmpty);
        if (defaults is null) return;
        // ??= fills only null fields, so after a first suggestion later category changes do not
        // replace it, and codes copied from a source product stay.
        _model.Gtu ??= defaults.Gtu;
        _model.Cn ??= defaults.Cn;
        _model.Pkwiu ??= defaults.Pkwiu;
    }

    /// <summary>
    /// Barcodes contribute only Code and Quantity, because Kind is derived from Code; serialization
    /// uses the API's JSON options.
    /// </summary>
    private string Snapshot()
        => System.Text.Json.JsonSerializer.Serialize(new
        {
            _model, _categoryIds, _currencyPrices,
            Barcodes = _barcodes.Select(b => new { b.Code, b.Quantity }),
        }, ApiJson.Options);

    /// <summary>
    /// Validates the categories, folds the side lists into the model, creates or updates, then
    /// resets the change baseline and reports the id.
    /// </summary>
    private async Task SaveAsync()
    {
        // At least one category is required; without one an error is shown and nothing is sent.
        if (_categoryIds.Length == 0)
        {
            Notifier.Error(L["Error.product_category_required"]);
            return;
        }
        // Only positive prices are kept. Rows EUR 12.50 and USD empty give {EUR: 12.50}, and the
        // currency dropdowns keep each currency on at most one row, so the keys are distinct.
        _model.CurrencyPrices = _currencyPrices.Where(p => p.Price is > 0).ToDictionary(p => p.Currency, p => p.Price!.Value);
        _model.CategoryIds = _categoryIds.ToList();
        // Rows with blank codes are dropped, and the stored codes are trimmed.
        _model.Barcodes = _barcodes.Where(b => !string.IsNullOrWhiteSpace(b.Code))
            .Select(b => new BarcodeDto(b.Code.Trim(), b.Kind, b.Quantity)).ToList();
        Guid? id = ProductId;
        // Existing products are sent by PUT to their own URL. New ones are sent by POST, and id is
        // taken from the created response inside the same TryAsync.
        bool saved = ProductId is { } existing
            ? await TryAsync(() => Api.PutAsync($"api/catalog/products/{existing}", _model), "Common.Saved")
            : await TryAsync(async () => id = (await Api.PostAsync<CreatedResponse>("api/catalog/products", _model)).Id, "Common.Saved");
        // After a successful save the snapshot is retaken, so HasChanges reads false, and then
        // OnSaved gets the id.
        if (saved)
        {
            _snapshot = Snapshot();
            await OnSaved.InvokeAsync(id!.Value);
        }
    }

    /// <summary>
    /// Keeps currencies unused by other rows and adds the row's own currency even if it is no
    /// longer offered. With EUR, USD and GBP and rows for EUR and USD, the EUR row gets [EUR, GBP].
    /// </summary>
    private List<string> CurrenciesFor(CurrencyPriceRow row)
        => _currencies.Where(c => _currencyPrices.All(p => p == row || p.Currency != c))
            .Union([row.Currency]).ToList();

    /// <summary>
    /// Adds a row for the first unused currency in dictionary order, leaving its price empty.
    /// </summary>
    private void AddCurrencyPrice()
        => _currencyPrices.Add(new CurrencyPriceRow
        {
            Currency = _currencies.First(c => _currencyPrices.All(p => p.Currency != c)),
        });

    /// <summary>
    /// A mutable price line; Price stays null until a value is entered.
    /// </summary>
    private sealed class CurrencyPriceRow
    {
        public decimal? Price { get; set; }
        public string Currency { get; set; } = "";
    }
    private sealed class BarcodeRow
    {
        public string Code { get; set; } = "";
        public BarcodeKind Kind { get; set; } = BarcodeKind.Ean13;
        public decimal Quantity { get; set; } = 1;
        /// <summary>
        /// Trims the code before detection; ?? guards a null code coming from the text box.
        /// </summary>
        public void Detect() => Kind = Barcodes.Detect((Code ?? "").Trim());
    }
}
