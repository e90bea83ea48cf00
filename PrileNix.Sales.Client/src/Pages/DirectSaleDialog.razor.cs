/*
 * A modal sales window that edits one DirectSaleRequest and then either issues an invoice or
 * receipt through the API, optionally paid at once, or saves, updates or deletes it as a draft.
 * OpenAsync and OpenDraftAsync first call LoadAsync for permissions and lookup lists, then replace
 * the model, capture the shown price basis, reset exchange-rate state and set _open so
 * BuildRenderTree shows the dialog. Edits to customer, currency, rate, dates, basis and lines feed
 * three repricing paths: SyncBasis between net and gross, Reprice between currencies or rates, and
 * the LinesEditor's own RepriceAsync. A valid form submit runs IssueAsync, the other buttons run
 * the draft methods, and outcomes reach the parent through OnIssued and OnDraftChanged.
 */
using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Syncfusion.Blazor.Buttons;
using Syncfusion.Blazor.Calendars;
using Syncfusion.Blazor.DropDowns;
using Syncfusion.Blazor.Inputs;
using Syncfusion.Blazor.Popups;
using PrileNix.Contracts.Api;
using PrileNix.Contracts.Client;
using PrileNix.Contracts.Client.Forms;
using PrileNix.Contracts.Dictionaries;
using PrileNix.Contracts.Forms;
using PrileNix.Contracts.Localization;
using PrileNix.Sales.Client.Lines;
using PrileNix.Sales.Contracts;

namespace PrileNix.Sales.Client.Pages;

/// <summary>
/// Okno sprzedaży bezpośredniej: wystawienie faktury lub paragonu, z opcjonalną
/// zapłatą od razu, albo zapis sprzedaży jako szkicu.
/// </summary>
public class DirectSaleDialog : PluginComponentBase
{
    /// <summary>
    /// Supplies the current point of sale used as the default for new models and the Available list
    /// that Point searches and that picks the error shown when no point matches.
    /// </summary>
    [Inject] private CurrentPointOfSale Points { get; set; } = null!;
    /// <summary>
    /// Replaced wholesale on every open; the EditForm, the validator and the LinesEditor all work
    /// on this instance.
    /// </summary>
    private DirectSaleRequest _model = new();
    /// <summary>
    /// Holds only active customers with the Recipient role, so Customer, payer resolution and
    /// preselection ignore anyone else.
    /// </summary>
    private List<CustomerDto> _customers = new();
    /// <summary>
    /// Stays empty when the user lacks the issue permission, which hides the flag checkboxes.
    /// </summary>
    private List<SalesDocumentFlagDto> _flags = new();
    /// <summary>
    /// Holds only active products; the Annex15 check and currency repricing look products up here.
    /// </summary>
    private List<LineProduct> _products = new();
    private List<WarehouseLookup> _warehouses = new();
    private List<VatChoice> _vatRates = new();
    private List<CustomFieldDto> _lineFields = new();
    /// <summary>
    /// Holds the payment-method dropdown options, while _methods keeps the full dictionary whose
    /// Kind decides whether a method counts as cash or card.
    /// </summary>
    private List<SelectOption<string>> _paymentMethods = new();
    /// <summary>
    /// Starts as Standard until LoadAsync fetches the server settings; it supplies the VAT mode,
    /// the discount settings and the default price basis per document type and tax ID.
    /// </summary>
    private CalculationDefaults _defaults = CalculationDefaults.Standard;
    /// <summary>
    /// Reset to true on every open; it only takes effect when CanPayNow holds, and IssueAsync then
    /// sends Total as the paid amount.
    /// </summary>
    private bool _payNow = true;
    private List<PrileNix.Contracts.Dictionaries.CurrencyDto> _currencies = new();
    /// <summary>
    /// Used when no active currency is flagged as base; the base currency is stored in the model as
    /// a null Currency.
    /// </summary>
    private string _baseCurrency = "PLN";
    private List<PaymentMethodDto> _methods = new();
    /// <summary>
    /// Null for a new document and set when a draft is opened or first saved; it switches the
    /// title, the banner, the button labels and the draft endpoints.
    /// </summary>
    private Guid? _draftId;
    /// <summary>
    /// The basis the line prices are currently expressed in; SyncBasis converts from it to Basis,
    /// so it must be captured right after each model replacement.
    /// </summary>
    private PriceBasis _shownBasis;
    /// <summary>
    /// _open drives the dialog's Visible parameter both ways; _busy disables the action buttons
    /// while an issue or save request runs.
    /// </summary>
    private bool _open, _busy;
    /// <summary>
    /// Reloaded from the permission checks on every open, before the model is built.
    /// </summary>
    private bool _canIssue, _canEdit, _canEditDetails, _canDiscount, _canChangeRate;
    // Kurs pobrany z tabeli — tylko do podglądu. Poza walutą obcą zawsze null.
    private PrileNix.Contracts.Dictionaries.ExchangeRateDto? _rate;
    /// <summary>
    /// Message of the ApiException thrown by the last rate fetch; while set it is shown in place of
    /// the rate's source.
    /// </summary>
    private string? _rateError;
    // Waluta i dzień, dla których pobrano ostatni kurs, oraz waluta i kurs,
    // w których wyliczono ceny wierszy.
    private (string Currency, DateOnly Day)? _rateOf;
    /// <summary>
    /// A null Rate with a set Currency means the lines are already in that currency at an unknown
    /// rate, so the first known rate is recorded without converting prices.
    /// </summary>
    private (string? Currency, decimal? Rate) _pricedIn = (null, null);

    /// <summary>
    /// Captured from the render tree, so it is null until the LinesEditor has rendered once; it is
    /// used for focusing and repricing lines.
    /// </summary>
    private LinesEditor? _lines;
    // Przy nowym paragonie fokus od razu na produkcie pierwszego wiersza.
    private bool _focusProduct;

    /// <summary>Po wystawieniu: dokument, jego numer, czy to faktura na nabywcę z numerem podatkowym.</summary>
    [Parameter] public EventCallback<(Guid Id, string Number, bool Issue)> OnIssued { get; set; }
    /// <summary>Szkic utworzony/zaktualizowany/usunięty — listę szkiców trzeba odświeżyć.</summary>
    [Parameter] public EventCallback OnDraftChanged { get; set; }

    /// <summary>
    /// Recomputed on each access, filtering to flags the user may give that apply to the current
    /// document type.
    /// </summary>
    private List<SalesDocumentFlagDto> FlagsOfType =>
        _flags.Where(f => f.MayGive && f.Types.Contains(_model.Type)).ToList();

    /// <summary>
    /// Takes the first line whose VAT choice is of Exempt kind; lines whose code is missing from
    /// _vatRates are skipped, and null hides the exemption-basis field.
    /// </summary>
    private VatChoice? ExemptRate =>
        _model.Lines.Select(l => _vatRates.FirstOrDefault(r => r.Code == VatChoice.CodeOf(l)))
            .FirstOrDefault(r => r is not null && r.Kind == VatRateKind.Exempt);

    /// <summary>
    /// When the model names a point that is not among the available ones, this yields null and the
    /// form shows an error; only a model without a point falls back to the current one.
    /// </summary>
    private MyPointOfSaleDto? Point => _model.PointOfSaleId is { } id
        ? Points.Available.FirstOrDefault(p => p.Id == id)
        : Points.Current;

    private bool SplitPaymentRequired
    {
        get
        {
            // Totals are recomputed on each access, and the rendering reads this property up to
            // three times per render.
            var totals = LinePricing.Calculate(_model.Lines, Basis, _defaults.Vat, HeaderDiscount);
            // Amounts are turned into base currency by multiplying by the rate, with 1 for base
            // currency or a rate not yet known; for example, a gross 10,000 EUR at 4.30 is passed
            // as 43,000.
            var rate = Rate ?? 1m;
            // A line whose product is not among the active products counts as not Annex15.
            var annex15 = _model.Lines.Any(l => _products.FirstOrDefault(p => p.Id == l.ProductId)?.Annex15 ?? false);
            return SplitPaymentRule.Required(_model.Type, Customer?.TaxId, totals.VatTotal * rate, totals.GrossTotal * rate, annex15);
        }
    }

    /// <summary>
    /// Paying at once needs a point of sale on the model, base currency, and a selected method
    /// whose Kind is Cash or Card; an unknown method code gives false.
    /// </summary>
    private bool CanPayNow =>
        _model.PointOfSaleId.HasValue && _model.Currency == null
        && _methods.FirstOrDefault(m => m.Code == _model.PaymentMethod)?.Kind is PaymentKind.Cash or PaymentKind.Card;

    /// <summary>
    /// Null when no customer is chosen or the chosen id is not in the filtered list.
    /// </summary>
    private CustomerDto? Customer => _customers.FirstOrDefault(c => c.Id == _model.CustomerId);

    private decimal CustomerDiscount => Customer?.DiscountPercent ?? 0m;

    /// <summary>
    /// An explicit choice in the model wins; otherwise the defaults pick by document type and
    /// customer tax ID, so changing the customer can change the basis.
    /// </summary>
    private PriceBasis Basis => _model.PriceBasis ?? _defaults.For(_model.Type, Customer?.TaxId);

    /// <summary>
    /// Gross total in the document's currency, after the header discount.
    /// </summary>
    private decimal Total => LinePricing.Calculate(_model.Lines, Basis, _defaults.Vat, HeaderDiscount).GrossTotal;

    private string Title => _draftId.HasValue
        ? L["Sales.Draft.Title", L.Enum(_model.Type)]
        : _model.Type == SalesDocumentType.Receipt ? L["Sales.Document.NewReceipt"] : L["Sales.Document.NewInvoice"];

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The dialog's ChildContent holds both the Opened event hook that focuses the product
        // field and the form content.
        builder.OpenComponent<SfDialog>(0);
        builder.AddComponentParameter(1, "IsModal", true);
        builder.AddComponentParameter(2, "Width", "1060px");
        builder.AddComponentParameter(3, "ShowCloseIcon", true);
        builder.AddComponentParameter(4, "Visible", _open);
        builder.AddComponentParameter(5, "VisibleChanged", EventCallback.Factory.Create<bool>(this, value => _open = value));
        builder.AddComponentParameter(6, "ChildContent", (RenderFragment)(dialog =>
        {
            dialog.OpenComponent<DialogEvents>(7);
            dialog.AddComponentParameter(8, "Opened", EventCallback.Factory.Create<OpenEventArgs>(this, OnOpenedAsync));
            dialog.CloseComponent();
            dialog.OpenComponent<DialogTemplates>(9);
            dialog.AddComponentParameter(10, "Header", (RenderFragment)(header => header.AddContent(11, Title)));
            dialog.AddComponentParameter(12, "Content", (RenderFragment)(content =>
            {
                content.OpenComponent<EditForm>(13);
                content.AddComponentParameter(14, "Model", _model);
                // IssueAsync runs only after the validators accept the model; the draft buttons
                // bypass validation because they are plain buttons, not submit buttons.
                content.AddComponentParameter(15, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, IssueAsync));
                // The EditContext argument is ignored because each part reads _model directly.
                content.AddComponentParameter(16, "ChildContent", (RenderFragment<EditContext>)(_ => RenderForm));
                content.CloseComponent();
            }));
            dialog.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private void RenderForm(RenderTreeBuilder builder)
    {
        // Registers the DirectSaleRequest validation rules with the surrounding EditForm so
        // ValidationMessage and ValidationSummary have messages to show.
        builder.OpenComponent<FluentValidator<DirectSaleRequest>>(0);
        builder.CloseComponent();
        if (_draftId.HasValue)
        {
            builder.OpenElement(1, "p");
            builder.AddAttribute(2, "class", "app-message");
            builder.OpenElement(3, "span");
            builder.AddAttribute(4, "class", "app-badge app-badge-warning");
            builder.AddContent(5, L["Sales.Draft.Open"].Value);
            builder.CloseElement();
            builder.AddContent(6, " ");
            builder.AddContent(7, L["Sales.Draft.Info"].Value);
            builder.CloseElement();
        }

        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "app-form-grid");
        // Each part is wrapped in its own region so its sequence numbers can restart at zero
        // without clashing with the others.
        builder.OpenRegion(10);
        RenderCustomer(builder);
        builder.CloseRegion();
        builder.OpenRegion(11);
        RenderDocumentFields(builder);
        builder.CloseRegion();
        builder.CloseElement();

        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "app-form-grid");
        builder.OpenRegion(14);
        RenderTerms(builder);
        builder.CloseRegion();
        builder.CloseElement();

        builder.OpenRegion(15);
        RenderLinesAndActions(builder);
        builder.CloseRegion();
    }

    private void RenderCustomer(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "app-field");
        builder.OpenElement(2, "label");
        builder.AddContent(3, L["Sales.Customer"].Value);
        builder.CloseElement();
        // The list has no two-way binding; the selection reaches the model only through
        // OnCustomerChangedAsync, which may replace the chosen id with its payer.
        builder.OpenComponent<SfDropDownList<Guid?, CustomerDto>>(4);
        builder.AddComponentParameter(5, "DataSource", _customers);
        builder.AddComponentParameter(6, "Value", _model.CustomerId);
        builder.AddComponentParameter(7, "AllowFiltering", true);
        builder.AddComponentParameter(8, "FilterType", Syncfusion.Blazor.DropDowns.FilterType.Contains);
        // Only receipts may drop the customer, and an empty receipt customer is labelled as a
        // walk-in customer.
        builder.AddComponentParameter(9, "ShowClearButton", _model.Type == SalesDocumentType.Receipt);
        builder.AddComponentParameter(10, "Placeholder", _model.Type == SalesDocumentType.Receipt ? L["Sales.Document.WalkInCustomer"].Value : null);
        builder.AddComponentParameter(11, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenComponent<DropDownListFieldSettings>(12);
            content.AddComponentParameter(13, "Value", "Id");
            content.AddComponentParameter(14, "Text", "Label");
            content.CloseComponent();
            content.OpenComponent<DropDownListEvents<Guid?, CustomerDto>>(15);
            content.AddComponentParameter(16, "ValueChange",
                EventCallback.Factory.Create<Syncfusion.Blazor.DropDowns.ChangeEventArgs<Guid?, CustomerDto>>(this, args => OnCustomerChangedAsync(args.Value)));
            content.CloseComponent();
        }));
        builder.CloseComponent();
        builder.OpenComponent<ValidationMessage<Guid?>>(17);
        builder.AddComponentParameter(18, "For", (Expression<Func<Guid?>>)(() => _model.CustomerId));
        builder.CloseComponent();

        // Set only when the chosen customer had a payer; the name is empty if the recipient is not
        // in the loaded list.
        if (_model.RecipientId is { } recipientId)
        {
            builder.OpenElement(19, "p");
            builder.AddAttribute(20, "class", "app-message");
            builder.AddContent(21, L["Sales.Document.RecipientOfPayer", _customers.FirstOrDefault(c => c.Id == recipientId)?.Name ?? ""].Value);
            builder.CloseElement();
        }

        builder.OpenComponent<ExtensionSlot>(22);
        builder.AddComponentParameter(23, "Name", "sales.directsale.customer");
        builder.AddComponentParameter(24, "Parameters", new Dictionary<string, object?>
        {
            ["Flags"] = _model.Flags,
            ["DocumentType"] = _model.Type,
            ["CustomerId"] = _model.CustomerId,
            ["OnCustomerChosen"] = EventCallback.Factory.Create<Guid>(this, ChooseCustomerAsync),
            ["Extensions"] = _model.Extensions,
        });
        builder.CloseComponent();

        var customer = Customer;
        // The VAT-status warning is shown only on invoices whose customer is NotRegistered or
        // Removed.
        if (_model.Type == SalesDocumentType.Invoice
            && customer?.VatStatus is CustomerVatStatus.NotRegistered or CustomerVatStatus.Removed)
        {
            builder.OpenElement(25, "p");
            builder.AddAttribute(26, "class", "app-error");
            builder.AddAttribute(27, "role", "alert");
            builder.AddContent(28, L["Sales.Customer.VatWarning", L["Enum.CustomerVatStatus." + customer!.VatStatus]].Value);
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    private void RenderDocumentFields(RenderTreeBuilder builder)
    {
        // Flags can be set only on new documents; a draft never shows them.
        if (!_draftId.HasValue && FlagsOfType.Count > 0)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "app-field");
            builder.OpenElement(2, "label");
            builder.AddContent(3, L["Sales.Document.Flags"].Value);
            builder.CloseElement();
            foreach (var flag in FlagsOfType)
            {
                builder.OpenComponent<SfCheckBox<bool>>(4);
                builder.AddComponentParameter(5, "Checked", _model.Flags.Contains(flag.Key));
                // SetFlag removes and then re-adds the key, so checking a flag twice cannot
                // duplicate it.
                builder.AddComponentParameter(6, "CheckedChanged", EventCallback.Factory.Create<bool>(this, on => SetFlag(flag.Key, on)));
                builder.AddComponentParameter(7, "Label", L[flag.LabelKey].Value);
                builder.CloseComponent();
            }
            builder.CloseElement();
        }

        builder.OpenComponent<ExtensionSlot>(8);
        builder.AddComponentParameter(9, "Name", "sales.directsale.receipt");
        builder.AddComponentParameter(10, "Parameters", new Dictionary<string, object?>
        {
            ["PointOfSaleId"] = Point?.Id,
            ["DocumentType"] = _model.Type,
            ["CustomerTaxId"] = Customer?.TaxId,
            ["ReceiptPrinterId"] = _model.ReceiptPrinterId,
            ["OnReceiptPrinterChosen"] = EventCallback.Factory.Create<Guid?>(this, id => _model.ReceiptPrinterId = id),
        });
        builder.CloseComponent();

        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "app-field");
        builder.OpenElement(13, "label");
        builder.AddContent(14, L["Sales.Customer.PaymentMethod"].Value);
        builder.CloseElement();
        builder.OpenComponent<SfDropDownList<string, SelectOption<string>>>(15);
        builder.AddComponentParameter(16, "DataSource", _paymentMethods);
        builder.AddComponentParameter(17, "Value", _model.PaymentMethod);
        // Changing the method does not reprice, but the next render uses it for CanPayNow and the
        // split-payment cash warning.
        builder.AddComponentParameter(18, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _model.PaymentMethod = value));
        builder.AddComponentParameter(19, "ValueExpression", (Expression<Func<string>>)(() => _model.PaymentMethod));
        builder.AddComponentParameter(20, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenComponent<DropDownListFieldSettings>(21);
            content.AddComponentParameter(22, "Value", "Value");
            content.AddComponentParameter(23, "Text", "Text");
            content.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(24, "div");
        builder.AddAttribute(25, "class", "app-field");
        builder.OpenElement(26, "label");
        builder.AddContent(27, L["Sales.Document.IssuedAt"].Value);
        builder.CloseElement();
        builder.OpenComponent<SfDatePicker<DateOnly?>>(28);
        // Future issue dates cannot be picked; a cleared date leaves the default described by the
        // placeholder.
        builder.AddComponentParameter(29, "Max", DateTime.Today);
        builder.AddComponentParameter(30, "Placeholder", L["Sales.Draft.IssueDateDefault"].Value);
        builder.AddComponentParameter(31, "ShowClearButton", true);
        builder.AddComponentParameter(32, "Value", _model.IssueDate);
        builder.AddComponentParameter(33, "ValueChanged", EventCallback.Factory.Create<DateOnly?>(this, value =>
        {
            _model.IssueDate = value;
            // The model is updated before the rate refresh, because the rate day is derived from
            // the issue date.
            return IssueDateChangedAsync();
        }));
        builder.AddComponentParameter(34, "ValueExpression", (Expression<Func<DateOnly?>>)(() => _model.IssueDate));
        builder.CloseComponent();
        builder.CloseElement();

        if (_model.Type == SalesDocumentType.Invoice)
        {
            builder.OpenElement(35, "div");
            builder.AddAttribute(36, "class", "app-field");
            builder.OpenElement(37, "label");
            builder.AddContent(38, L["Sales.Document.SoldOn"].Value);
            builder.CloseElement();
            builder.OpenComponent<SfDatePicker<DateOnly?>>(39);
            builder.AddComponentParameter(40, "ShowClearButton", true);
            builder.AddComponentParameter(41, "Placeholder", L["Sales.Document.SoldOnDefault"].Value);
            builder.AddComponentParameter(42, "Value", _model.SoldOn);
            builder.AddComponentParameter(43, "ValueChanged", EventCallback.Factory.Create<DateOnly?>(this, value =>
            {
                _model.SoldOn = value;
                // The sale date also takes part in choosing the rate day, hence the refresh.
                return RefreshRateAsync();
            }));
            builder.AddComponentParameter(44, "ValueExpression", (Expression<Func<DateOnly?>>)(() => _model.SoldOn));
            builder.CloseComponent();
            builder.CloseElement();

            builder.OpenComponent<SalePeriodFields>(45);
            // Falls back from sale date to issue date to today, so the period fields always have a
            // day to work with.
            builder.AddComponentParameter(46, "SaleDay", _model.SoldOn ?? _model.IssueDate ?? DateOnly.FromDateTime(DateTime.Today));
            builder.AddComponentParameter(47, "From", _model.PeriodFrom);
            builder.AddComponentParameter(48, "FromChanged", EventCallback.Factory.Create<DateOnly?>(this, value => _model.PeriodFrom = value));
            builder.AddComponentParameter(49, "To", _model.PeriodTo);
            builder.AddComponentParameter(50, "ToChanged", EventCallback.Factory.Create<DateOnly?>(this, value => _model.PeriodTo = value));
            builder.CloseComponent();
        }

        builder.OpenElement(51, "div");
        builder.AddAttribute(52, "class", "app-field");
        builder.OpenElement(53, "label");
        builder.AddContent(54, L["Sales.PointOfSale"].Value);
        builder.CloseElement();
        if (Point is { } point)
        {
            builder.OpenElement(55, "div");
            builder.AddContent(56, point.Name);
            builder.CloseElement();
            // A warehouse choice appears only when the point has more than one warehouse, and it
            // lists only the active ones assigned to that point.
            if (point.WarehouseIds.Count > 1)
            {
                builder.OpenComponent<SfDropDownList<Guid?, WarehouseLookup>>(57);
                builder.AddComponentParameter(58, "DataSource", _warehouses.Where(w => point.WarehouseIds.Contains(w.Id)));
                // A null model warehouse shows the point's default warehouse.
                builder.AddComponentParameter(59, "Value", (Guid?)(_model.WarehouseId ?? point.WarehouseId));
                builder.AddComponentParameter(60, "ValueChanged", EventCallback.Factory.Create<Guid?>(this, id => _model.WarehouseId = id));
                builder.AddComponentParameter(61, "ChildContent", (RenderFragment)(content =>
                {
                    content.OpenComponent<DropDownListFieldSettings>(62);
                    content.AddComponentParameter(63, "Value", "Id");
                    content.AddComponentParameter(64, "Text", "Name");
                    content.CloseComponent();
                }));
                builder.CloseComponent();
            }
        }
        else
        {
            builder.OpenElement(65, "div");
            builder.AddAttribute(66, "class", "app-error");
            builder.AddAttribute(67, "role", "alert");
            // Distinguishes having no point of sale at all from having a model point that is not
            // among the available ones.
            builder.AddContent(68, (Points.Available.Count == 0 ? L["Sales.Document.NoPointOfSale"] : L["Sales.Document.OtherPointOfSale"]).Value);
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    private void RenderTerms(RenderTreeBuilder builder)
    {
        // Receipts never offer a basis choice; OpenDraftAsync returns a draft receipt to its
        // default basis.
        if (_model.Type != SalesDocumentType.Receipt)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "app-field");
            builder.OpenElement(2, "label");
            builder.AddContent(3, L["Sales.PriceBasis"].Value);
            builder.CloseElement();
            builder.OpenComponent<EnumDropDown<PriceBasis>>(4);
            builder.AddComponentParameter(5, "Value", Basis);
            builder.AddComponentParameter(6, "ValueChanged", EventCallback.Factory.Create<PriceBasis>(this, ChangeBasis));
            builder.CloseComponent();
            builder.CloseElement();
        }

        if (_canDiscount)
        {
            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "app-field");
            builder.OpenElement(9, "label");
            builder.AddContent(10, L["Sales.Document.HeaderDiscount"].Value);
            builder.CloseElement();
            builder.OpenComponent<SfNumericTextBox<decimal?>>(11);
            // Accepts values from -1000 to 100; an empty value makes HeaderDiscount use the
            // customer's discount, which the placeholder shows.
            builder.AddComponentParameter(12, "Min", (decimal?)-1000m);
            builder.AddComponentParameter(13, "Max", (decimal?)100m);
            builder.AddComponentParameter(14, "Format", "0.##");
            builder.AddComponentParameter(15, "ShowSpinButton", false);
            builder.AddComponentParameter(16, "Placeholder", L["Sales.Document.CustomerDiscount", CustomerDiscount.ToString("0.##")].Value);
            builder.AddComponentParameter(17, "Value", _model.DiscountPercent);
            builder.AddComponentParameter(18, "ValueChanged", EventCallback.Factory.Create<decimal?>(this, value => _model.DiscountPercent = value));
            builder.AddComponentParameter(19, "ValueExpression", (Expression<Func<decimal?>>)(() => _model.DiscountPercent));
            builder.CloseComponent();
            builder.CloseElement();
        }

        if (_model.Type == SalesDocumentType.Invoice)
        {
            builder.OpenElement(20, "div");
            builder.AddAttribute(21, "class", "app-field");
            builder.OpenElement(22, "label");
            builder.AddContent(23, L["Sales.Document.DueDate"].Value);
            builder.CloseElement();
            builder.OpenComponent<SfDatePicker<DateOnly?>>(24);
            builder.AddComponentParameter(25, "ShowClearButton", true);
            // The placeholder shows the customer's payment term in days, 0 when no customer is
            // chosen.
            builder.AddComponentParameter(26, "Placeholder", L["Sales.Document.DueDateDefault", Customer?.PaymentTermDays ?? 0].Value);
            builder.AddComponentParameter(27, "Value", _model.DueDate);
            builder.AddComponentParameter(28, "ValueChanged", EventCallback.Factory.Create<DateOnly?>(this, value => _model.DueDate = value));
            builder.AddComponentParameter(29, "ValueExpression", (Expression<Func<DateOnly?>>)(() => _model.DueDate));
            builder.CloseComponent();
            builder.CloseElement();
        }

        builder.OpenElement(30, "div");
        builder.AddAttribute(31, "class", "app-field");
        builder.OpenElement(32, "label");
        builder.AddContent(33, L["Sales.Order.CustomerOrderNumber"].Value);
        builder.CloseElement();
        builder.OpenComponent<SfTextBox>(34);
        builder.AddComponentParameter(35, "Value", _model.CustomerOrderNumber);
        builder.AddComponentParameter(36, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _model.CustomerOrderNumber = value));
        builder.AddComponentParameter(37, "ValueExpression", (Expression<Func<string>>)(() => _model.CustomerOrderNumber));
        builder.CloseComponent();
        builder.CloseElement();

        if (_model.Type == SalesDocumentType.Invoice)
        {
            builder.OpenElement(38, "div");
            builder.AddAttribute(39, "class", "app-field");
            builder.OpenComponent<SfCheckBox<bool>>(40);
            // When the rule requires split payment, the box is shown checked and disabled whatever
            // _model.SplitPayment holds, and the model value stays as the user last set it.
            builder.AddComponentParameter(41, "Checked", _model.SplitPayment || SplitPaymentRequired);
            builder.AddComponentParameter(42, "CheckedChanged", EventCallback.Factory.Create<bool>(this, value => _model.SplitPayment = value));
            builder.AddComponentParameter(43, "Disabled", SplitPaymentRequired);
            builder.AddComponentParameter(44, "Label", L["Sales.Document.SplitPayment"].Value);
            builder.CloseComponent();
            if (SplitPaymentRequired)
            {
                builder.OpenElement(45, "div");
                builder.AddAttribute(46, "class", "app-message");
                builder.AddContent(47, L["Sales.Document.SplitPaymentRequired"].Value);
                builder.CloseElement();
                // Cash or card together with required split payment gets an extra warning.
                if (_methods.FirstOrDefault(m => m.Code == _model.PaymentMethod)?.Kind is PaymentKind.Cash or PaymentKind.Card)
                {
                    builder.OpenElement(48, "div");
                    builder.AddAttribute(49, "class", "app-warning-text");
                    builder.AddAttribute(50, "role", "alert");
                    builder.AddContent(51, L["Sales.Document.SplitPaymentCash"].Value);
                    builder.CloseElement();
                }
            }
            builder.CloseElement();
        }

        // The currency choice appears only on invoices and only when more than one active currency
        // exists.
        if (_model.Type == SalesDocumentType.Invoice && _currencies.Count > 1)
        {
            builder.OpenElement(52, "div");
            builder.AddAttribute(53, "class", "app-field");
            builder.OpenElement(54, "label");
            builder.AddContent(55, L["Sales.Document.Currency"].Value);
            builder.CloseElement();
            builder.OpenComponent<SfDropDownList<string, PrileNix.Contracts.Dictionaries.CurrencyDto>>(56);
            builder.AddComponentParameter(57, "DataSource", _currencies);
            // A null model currency is shown as the base code.
            builder.AddComponentParameter(58, "Value", _model.Currency ?? _baseCurrency);
            builder.AddComponentParameter(59, "ValueChanged", EventCallback.Factory.Create<string>(this, ChangeCurrencyAsync));
            builder.AddComponentParameter(60, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenComponent<DropDownListFieldSettings>(61);
                content.AddComponentParameter(62, "Value", "Code");
                content.AddComponentParameter(63, "Text", "Code");
                content.CloseComponent();
            }));
            builder.CloseComponent();
            builder.CloseElement();

            if (_model.Currency != null)
            {
                builder.OpenElement(64, "div");
                builder.AddAttribute(65, "class", "app-field");
                builder.OpenElement(66, "label");
                builder.AddContent(67, L["Sales.Document.ExchangeRate"].Value);
                builder.CloseElement();
                if (_canChangeRate)
                {
                    builder.OpenComponent<SfNumericTextBox<decimal?>>(68);
                    builder.AddComponentParameter(69, "Value", _model.ExchangeRate);
                    // ChangeRate turns zero, negative or cleared input into null, which falls back
                    // to the fetched table rate shown here as placeholder.
                    builder.AddComponentParameter(70, "ValueChanged", EventCallback.Factory.Create<decimal?>(this, ChangeRate));
                    builder.AddComponentParameter(71, "Min", (decimal?)0m);
                    builder.AddComponentParameter(72, "Decimals", (int?)6);
                    builder.AddComponentParameter(73, "Format", "0.0000##");
                    builder.AddComponentParameter(74, "ShowSpinButton", false);
                    builder.AddComponentParameter(75, "ShowClearButton", true);
                    builder.AddComponentParameter(76, "Placeholder", _rate?.Rate.ToString("0.0000##") ?? "");
                    builder.CloseComponent();
                }
                else
                {
                    builder.OpenElement(77, "div");
                    builder.AddContent(78, Rate?.ToString("0.0000##"));
                    builder.CloseElement();
                }

                // Messages take precedence in order: a fetch error, then a manual rate, then the
                // table the fetched rate came from.
                if (_rateError is { } error)
                {
                    builder.OpenElement(79, "div");
                    builder.AddAttribute(80, "class", "app-error");
                    builder.AddAttribute(81, "role", "alert");
                    builder.AddContent(82, error);
                    builder.CloseElement();
                }
                else if (_model.ExchangeRate.HasValue)
                {
                    builder.OpenElement(83, "div");
                    builder.AddAttribute(84, "class", "app-message");
                    builder.AddContent(85, L["Sales.Document.RateByHand"].Value);
                    builder.CloseElement();
                }
                else if (_rate is { } rate)
                {
                    builder.OpenElement(86, "div");
                    builder.AddAttribute(87, "class", "app-message");
                    // Uses the table number when present and otherwise the rate's source name.
                    builder.AddContent(88, L["Sales.Document.RateOfTable", rate.TableNumber ?? L.Enum(rate.Source), rate.Date.ToString("d")].Value);
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
        }

        // Shown as long as any line uses an exempt VAT rate; the placeholder is that rate's own
        // exemption basis, or a missing-basis notice.
        if (ExemptRate is { } exempt)
        {
            builder.OpenElement(89, "div");
            builder.AddAttribute(90, "class", "app-field");
            builder.OpenElement(91, "label");
            builder.AddContent(92, L["Dictionaries.ExemptionBasis"].Value);
            builder.CloseElement();
            builder.OpenComponent<SfTextBox>(93);
            builder.AddComponentParameter(94, "Placeholder", exempt.ExemptionBasis ?? L["Sales.Document.ExemptionBasisMissing"].Value);
            builder.AddComponentParameter(95, "Value", _model.ExemptionBasis);
            builder.AddComponentParameter(96, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _model.ExemptionBasis = value));
            builder.AddComponentParameter(97, "ValueExpression", (Expression<Func<string>>)(() => _model.ExemptionBasis));
            builder.CloseComponent();
            builder.CloseElement();
        }
    }

    private void RenderLinesAndActions(RenderTreeBuilder builder)
    {
        builder.OpenComponent<LinesEditor>(0);
        builder.AddComponentParameter(1, "CustomerId", _model.CustomerId);
        builder.AddComponentParameter(2, "PriceDate", _model.IssueDate);
        builder.AddComponentParameter(3, "Sale", true);
        builder.AddComponentParameter(4, "EditDetails", _canEditDetails);
        builder.AddComponentParameter(5, "ShowDiscount", _canDiscount);
        // The editor receives the model's own list, so its edits change _model.Lines directly.
        builder.AddComponentParameter(6, "Lines", _model.Lines);
        builder.AddComponentParameter(7, "Products", (IReadOnlyList<LineProduct>)_products);
        builder.AddComponentParameter(8, "VatRates", (IReadOnlyList<VatChoice>)_vatRates);
        builder.AddComponentParameter(9, "Fields", (IReadOnlyList<CustomFieldDto>)_lineFields);
        builder.AddComponentParameter(10, "Basis", Basis);
        builder.AddComponentParameter(11, "Vat", _defaults.Vat);
        builder.AddComponentParameter(12, "HeaderDiscount", HeaderDiscount);
        builder.AddComponentParameter(13, "Rate", Rate);
        builder.AddComponentParameter(14, "Currency", _model.Currency);
        // Line changes can alter whether any line is intra-community zero-rated, which shifts the
        // rate day, so each change refreshes the rate and reprices.
        builder.AddComponentParameter(15, "OnChanged", EventCallback.Factory.Create(this, RefreshRateAsync));
        // Keeps a reference to the editor for focusing and RepriceAsync calls.
        builder.AddComponentReferenceCapture(16, value => _lines = (LinesEditor)value);
        builder.CloseComponent();

        builder.OpenComponent<NotesField>(17);
        builder.AddComponentParameter(18, "Type", _model.Type);
        builder.AddComponentParameter(19, "Value", _model.Notes);
        builder.AddComponentParameter(20, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _model.Notes = value));
        builder.CloseComponent();

        builder.OpenElement(21, "p");
        builder.AddAttribute(22, "class", "app-kpi");
        builder.OpenElement(23, "span");
        builder.AddContent(24, L["Print.ToPay"].Value);
        builder.AddContent(25, ":");
        builder.CloseElement();
        builder.AddContent(26, " ");
        builder.OpenElement(27, "span");
        builder.AddAttribute(28, "class", "app-kpi-value");
        builder.AddContent(29, Total.ToString("N2"));
        builder.AddContent(30, " ");
        builder.AddContent(31, _model.Currency ?? L["Print.Currency"].Value);
        builder.CloseElement();
        // In a foreign currency the base equivalent is shown too; Rate is null in base currency,
        // so this part is skipped there.
        if (Rate is { } rate)
        {
            builder.OpenElement(32, "span");
            builder.AddAttribute(33, "class", "app-message");
            builder.AddContent(34, " ≈ ");
            builder.AddContent(35, CurrencyCalculator.ToBase(Total, rate).ToString("N2"));
            builder.AddContent(36, " ");
            builder.AddContent(37, L["Print.Currency"].Value);
            builder.CloseElement();
        }
        builder.CloseElement();

        // The pay-now option needs both the conditions of CanPayNow and the issue permission.
        if (CanPayNow && _canIssue)
        {
            builder.OpenComponent<SfCheckBox<bool>>(38);
            builder.AddComponentParameter(39, "Label", L["Sales.Document.PaidNow"].Value);
            builder.AddComponentParameter(40, "Checked", _payNow);
            builder.AddComponentParameter(41, "CheckedChanged", EventCallback.Factory.Create<bool>(this, value => _payNow = value));
            builder.AddComponentParameter(42, "CheckedExpression", (Expression<Func<bool>>)(() => _payNow));
            builder.CloseComponent();
        }

        builder.OpenComponent<ValidationSummary>(43);
        builder.CloseComponent();

        builder.OpenElement(44, "div");
        builder.AddAttribute(45, "class", "app-actions");
        if (_canIssue)
        {
            builder.OpenComponent<SfButton>(46);
            builder.AddComponentParameter(47, "CssClass", "e-primary");
            // Submitting goes through the EditForm, so it triggers validation and then IssueAsync.
            builder.AddComponentParameter(48, "type", "submit");
            builder.AddComponentParameter(49, "Disabled", _busy);
            builder.AddComponentParameter(50, "ChildContent", (RenderFragment)(content =>
                content.AddContent(51, L[_draftId.HasValue ? "Sales.Draft.Approve" : "Sales.Document.Issue"].Value)));
            builder.CloseComponent();
        }
        if (_canEdit)
        {
            builder.OpenComponent<SfButton>(52);
            builder.AddComponentParameter(53, "type", "button");
            builder.AddComponentParameter(54, "Disabled", _busy);
            builder.AddComponentParameter(55, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveDraftAsync));
            builder.AddComponentParameter(56, "ChildContent", (RenderFragment)(content =>
                content.AddContent(57, L[_draftId.HasValue ? "Common.Save" : "Sales.Draft.SaveOpen"].Value)));
            builder.CloseComponent();
        }
        // Deletion is offered only for a saved draft and only with the edit permission.
        if (_canEdit && _draftId.HasValue)
        {
            builder.OpenComponent<SfButton>(58);
            builder.AddComponentParameter(59, "type", "button");
            builder.AddComponentParameter(60, "CssClass", "e-flat");
            builder.AddComponentParameter(61, "Disabled", _busy);
            builder.AddComponentParameter(62, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, DeleteDraftAsync));
            builder.AddComponentParameter(63, "ChildContent", (RenderFragment)(content =>
                content.AddContent(64, L["Common.Delete"].Value)));
            builder.CloseComponent();
        }
        builder.OpenComponent<SfButton>(65);
        builder.AddComponentParameter(66, "type", "button");
        // Cancel only hides the dialog; the model keeps its state until the next open replaces it.
        builder.AddComponentParameter(67, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _open = false));
        builder.AddComponentParameter(68, "ChildContent", (RenderFragment)(content =>
            content.AddContent(69, L["Common.Cancel"].Value)));
        builder.CloseComponent();
        builder.CloseElement();
    }

    /// <summary>
    /// Otwiera okno nowego dokumentu danego typu, opcjonalnie od razu z wybranym kontrahentem.
    /// </summary>
    public async Task OpenAsync(SalesDocumentType type, Guid? customerId = null)
    {
        // Lists, defaults and permissions must be loaded first, because the basis, the customer
        // lookup and the payer resolution below read them.
        await LoadAsync();
        _draftId = null;
        _payNow = true;
        // A new document starts with the current point, cash payment and one empty line.
        _model = new DirectSaleRequest
        {
            Type = type,
            PointOfSaleId = Points.Current?.Id,
            PaymentMethod = "Cash",
            Lines = [new SalesOrderLineRequest { CustomFields = [] }],
        };
        // Captures the basis the empty line is in, so later SyncBasis calls convert from the right
        // basis.
        _shownBasis = Basis;
        ResetRate();
        // Preselection happens only when the customer is in the filtered list; it also sets the
        // payment method, basis and, for invoices, a foreign currency.
        if (customerId is { } customer && _customers.Any(c => c.Id == customer))
            await OnCustomerChangedAsync(customer);
        // Only receipts jump straight to the first line's product; OnOpenedAsync consumes this
        // after the dialog opens.
        _focusProduct = type == SalesDocumentType.Receipt;
        _open = true;
        StateHasChanged();
    }

    /// <summary>
    /// Otwiera zapisany szkic; brakujący punkt sprzedaży uzupełnia bieżącym.
    /// </summary>
    public async Task OpenDraftAsync(Guid draftId)
    {
        await LoadAsync();
        DocumentDraftDto? draft = null;
        // A failed or empty fetch leaves the dialog closed and the previous state untouched.
        if (!await TryAsync(async () => draft = await Api.GetAsync<DocumentDraftDto>($"api/sales/drafts/{draftId}")) || draft is null)
            return;

        _draftId = draftId;
        _model = draft.Request;
        _model.PointOfSaleId ??= Points.Current?.Id;
        // Older drafts may carry null custom fields; they are normalised to empty before the
        // editor sees them.
        foreach (var line in _model.Lines) line.CustomFields ??= [];
        _shownBasis = Basis;
        // After the reset _pricedIn holds the draft's currency with no rate, so the first fetched
        // rate is recorded without converting the saved prices.
        ResetRate();
        await RefreshRateAsync();
        // Paragon ze szkicu zapisany w innej podstawie cen wraca do domyślnej.
        if (_model.Type == SalesDocumentType.Receipt && _shownBasis != PriceBasis.Net)
        {
            // Clearing the explicit basis makes Basis fall back to the default, and SyncBasis
            // converts the lines from the shown basis to it.
            _model.PriceBasis = null;
            SyncBasis();
        }
        _payNow = true;
        _focusProduct = false;
        _open = true;
        StateHasChanged();
    }

    // Fokus na produkt dopiero po otwarciu okna — inaczej zabrałby go dialog.
    private async Task OnOpenedAsync(OpenEventArgs args)
    {
        // Runs once per open: the flag is cleared before focusing, and PreventFocus stops the
        // dialog from taking the focus back.
        if (!_focusProduct || _lines is null) return;
        _focusProduct = false;
        args.PreventFocus = true;
        await _lines.FocusProductAsync();
    }

    private async Task LoadAsync()
    {
        await Points.EnsureLoadedAsync();
        // Permissions are checked on every open, so changes take effect without reloading the
        // page.
        _canIssue = await HasPermissionAsync("sales.documents.issue");
        _canEdit = await HasPermissionAsync("sales.documents.edit");
        _canEditDetails = await HasPermissionAsync("sales.documents.line_details");
        _canDiscount = await HasPermissionAsync("sales.documents.discounts");
        _canChangeRate = await HasPermissionAsync("sales.documents.exchange_rate");
        // The requests run in order inside one lambda, so a request that throws skips all those
        // after it and the earlier values stay in place.
        await TryAsync(async () =>
        {
            var all = await Api.GetAsync<List<CustomerDto>>("api/sales/customers");
            _customers = all.Where(c => c.IsActive && c.Roles.HasFlag(CustomerRoles.Recipient)).ToList();
            var products = await Api.GetAsync<List<LineProduct>>("api/catalog/products");
            _products = products.Where(p => p.IsActive).ToList();
            var warehouses = await Api.GetAsync<List<WarehouseLookup>>("api/inventory/warehouses");
            _warehouses = warehouses.Where(w => w.IsActive).ToList();
            _vatRates = await VatChoice.LoadAsync(Api, L);
            _lineFields = await Api.GetAsync<List<CustomFieldDto>>("api/custom-fields/sales.document-line");
            var methods = await Api.GetAsync<List<FormOptionDto>>(
                DictionaryNames.OptionsEndpoint("payment-methods"));
            // Dropdown texts come from FormText, while the values stay the option codes stored on
            // the model.
            _paymentMethods = methods.Select(o => new SelectOption<string>(o.Value, FormText.Option(L, o))).ToList();
            var allMethods = await Api.GetAsync<List<PaymentMethodDto>>("api/dictionaries/payment-methods");
            _methods = allMethods;
            _defaults = await Api.GetAsync<CalculationDefaults>("api/sales/calculation");
            _flags = _canIssue ? await Api.GetAsync<List<SalesDocumentFlagDto>>("api/sales/documents/flags") : [];
            var currencies = await Api.GetAsync<List<PrileNix.Contracts.Dictionaries.CurrencyDto>>("api/dictionaries/currencies");
            // Only active currencies are kept, the base one first.
            _currencies = [.. currencies.Where(c => c.IsActive).OrderByDescending(c => c.IsBase)];
            _baseCurrency = _currencies.FirstOrDefault(c => c.IsBase)?.Code ?? "PLN";
        });
    }

    /// <summary>Kurs — z modelu (ręczny) albo wzięty z tabeli (podgląd).</summary>
    private decimal? Rate => _model.Currency is null ? null : _model.ExchangeRate ?? _rate?.Rate;

    /// <summary>
    /// Clearing _rateOf forces the next RefreshRateAsync to fetch again, even for an unchanged
    /// currency and day.
    /// </summary>
    private void ResetRate()
    {
        _rate = null;
        _rateError = null;
        _rateOf = null;
        _pricedIn = (_model.Currency, null);
    }

    private async Task ChangeCurrencyAsync(string code)
    {
        // Picking the base currency, or an empty code, stores null, the model's marker for base
        // currency.
        _model.Currency = code == _baseCurrency || string.IsNullOrEmpty(code) ? null : code;
        // A manual rate belongs to the previous currency, so it is dropped and the table rate is
        // fetched instead.
        _model.ExchangeRate = null;
        await RefreshRateAsync();
    }

    private void ChangeRate(decimal? rate)
    {
        // Zero, negative or cleared input becomes null, which falls back to the fetched table
        // rate.
        _model.ExchangeRate = rate is > 0 ? rate : null;
        Reprice();
    }

    // Pobiera kurs z ostatniej tabeli przed dniem kursu; ten sam kurs nie jest pobierany ponownie.
    private async Task RefreshRateAsync()
    {
        if (_model.Currency is not { } currency)
        {
            _rate = null;
            _rateError = null;
            _rateOf = null;
        }
        else
        {
            // The rate day depends on the issue date, the sale date and whether any line is
            // intra-community zero-rated.
            var issued = _model.IssueDate ?? DateOnly.FromDateTime(DateTime.Today);
            var zeroRated = _model.Lines.Any(IsZeroRated);
            var day = SaleDates.RateDay(issued, SaleDates.VatDay(issued, _model.SoldOn ?? issued, zeroRated));
            // Fetches only when the currency or rate day changed; editing lines that keep the same
            // key reuses the cached rate.
            if (_rateOf != (currency, day))
            {
                _rate = null;
                _rateError = null;
                // The key is stored before the request, so a failed fetch for the same currency
                // and day is not retried until one of them changes.
                _rateOf = (currency, day);
                try
                {
                    _rate = await Api.GetAsync<PrileNix.Contracts.Dictionaries.ExchangeRateDto>(
                        $"api/exchange-rates/before?currency={currency}&day={day:yyyy-MM-dd}");
                }
                catch (ApiException ex)
                {
                    _rateError = ex.Message;
                }
            }
        }
        // Repricing runs in both branches, so switching back to base currency also converts the
        // line prices.
        Reprice();
    }

    /// <summary>
    /// Lines without a product are ignored, so an empty row cannot change the rate day.
    /// </summary>
    private bool IsZeroRated(SalesOrderLineRequest line) =>
        line.ProductId != Guid.Empty
        && _vatRates.FirstOrDefault(r => r.Code == VatChoice.CodeOf(line)) is { } rate
        && rate.Kind == VatRateKind.IntraCommunity0;

    /// <summary>
    /// An empty header discount uses the customer's discount; for example, no value and a customer
    /// at 5 gives 5.
    /// </summary>
    private DocumentDiscount HeaderDiscount => new DocumentDiscount(_model.DiscountPercent ?? CustomerDiscount, _defaults.Discounts);

    // Po zmianie waluty lub kursu ceny wierszy są przeliczane z poprzedniej waluty na nową.
    private void Reprice()
    {
        // In a foreign currency with no rate yet, nothing is converted and _pricedIn is kept, so
        // conversion happens once a rate arrives.
        if (_model.Currency is not null && Rate is null) return;
        // For example, base prices switched to EUR at 4.0 compare (null, null) with (EUR, 4.0) and
        // are converted; a draft in EUR whose _pricedIn is (EUR, null) gets 4.0 only recorded,
        // since its prices are already in EUR.
        if (_pricedIn != (_model.Currency, Rate) && !(_pricedIn.Currency == _model.Currency && _pricedIn.Rate is null && _model.Currency is not null))
            LinePricing.ChangeRate(_model.Lines, _products, Basis, _pricedIn, (_model.Currency, Rate));
        _pricedIn = (_model.Currency, Rate);
        // Called from event handlers and after awaits, so the new prices and rate are rendered.
        StateHasChanged();
    }

    // Data wystawienia wpływa na dzień kursu i na ceny wierszy.
    private async Task IssueDateChangedAsync()
    {
        // The rate comes first so that line repricing sees the rate for the new day.
        await RefreshRateAsync();
        // The editor may not exist yet, in which case there is nothing to reprice.
        await (_lines?.RepriceAsync() ?? Task.CompletedTask);
    }

    private void SetFlag(string key, bool on)
    {
        _model.Flags.Remove(key);
        if (on) _model.Flags.Add(key);
    }

    // Kontrahent wybrany w rozszerzeniu może być nowy — wtedy lista jest odświeżana.
    private async Task ChooseCustomerAsync(Guid customerId)
    {
        // An id unknown to the list is taken as a customer just created in the extension, so the
        // list is reloaded before the selection.
        if (_customers.All(c => c.Id != customerId))
        {
            await TryAsync(async () =>
            {
                var all = await Api.GetAsync<List<CustomerDto>>("api/sales/customers");
                _customers = all.Where(c => c.IsActive && c.Roles.HasFlag(CustomerRoles.Recipient)).ToList();
            });
        }
        await OnCustomerChangedAsync(customerId);
        StateHasChanged();
    }

    private async Task OnCustomerChangedAsync(Guid? customerId)
    {
        await OnCustomerChangedCoreAsync(customerId);
        // Ceny zależą od kontrahenta — wiersze są przeliczane.
        await (_lines?.RepriceAsync() ?? Task.CompletedTask);
    }

    private async Task OnCustomerChangedCoreAsync(Guid? customerId)
    {
        // Captured before the customer changes, to tell whether the current currency came from the
        // previous customer.
        var previousCurrency = Customer?.Currency;
        // Kontrahent z płatnikiem: dokument idzie na płatnika, a wybrany zostaje odbiorcą.
        var billTo = _customers.FirstOrDefault(c => c.Id == customerId)?.PayerId;
        _model.RecipientId = null;
        // The payer is used only if it is itself in the filtered list; otherwise the chosen
        // customer stays the buyer.
        if (billTo is { } payer && _customers.Any(c => c.Id == payer))
        {
            _model.RecipientId = customerId;
            customerId = payer;
        }
        // Without the discount permission, discounts set for one customer are cleared when the
        // customer changes, so they cannot carry over.
        if (!_canDiscount && _model.CustomerId != customerId)
        {
            _model.DiscountPercent = null;
            _model.Lines.ForEach(l => l.DiscountPercent = null);
        }
        _model.CustomerId = customerId;
        // Falls back to cash when the customer has no method or was cleared.
        _model.PaymentMethod = Customer?.PaymentMethod ?? "Cash";
        // Basis can depend on the customer's tax ID, so line prices are converted to the new
        // basis.
        SyncBasis();
        // Faktura do zagranicznego nabywcy idzie w jego walucie — kontrahent
        // wybrany w trakcie wystawiania nie wymaga ręcznego przełączania.
        if (_model.Type == SalesDocumentType.Invoice)
        {
            var foreign = Foreign(Customer?.Currency);
            // For example, after a EUR customer is replaced by one without a foreign currency, an
            // invoice still in EUR goes back to base; a currency the user picked by hand stays.
            if (_model.Currency != foreign && (foreign is not null || _model.Currency == Foreign(previousCurrency)))
                await ChangeCurrencyAsync(foreign ?? _baseCurrency);
        }
    }

    /// <summary>
    /// Returns null for the base currency and for codes not among the active currencies.
    /// </summary>
    private string? Foreign(string? currency) =>
        _currencies.FirstOrDefault(c => c.Code == currency && !c.IsBase)?.Code;

    private void ChangeBasis(PriceBasis basis)
    {
        // Stores the explicit choice, so later customer changes no longer alter the basis.
        _model.PriceBasis = basis;
        SyncBasis();
    }

    /// <summary>
    /// Przelicza ceny wierszy z poprzednio pokazanej podstawy cen na bieżącą.
    /// </summary>
    private void SyncBasis()
    {
        // The conversion must precede updating _shownBasis; the reverse order would convert from
        // the new basis to itself.
        LinePricing.ChangeBasis(_model.Lines, _shownBasis, Basis);
        _shownBasis = Basis;
    }

    private async Task IssueAsync()
    {
        // CanPayNow requires base currency, so the paid amount is the gross total in base
        // currency.
        decimal? paid = CanPayNow && _payNow ? Total : null;
        CreatedResponse? created = null;
        _busy = true;
        try
        {
            var issued = _draftId is { } draftId
                ? await TryAsync(async () =>
                {
                    // The current edits are saved to the draft before approval, so the approved
                    // document matches the form.
                    await Api.PutAsync($"api/sales/drafts/{draftId}", _model);
                    created = await Api.PostAsync<CreatedResponse>($"api/sales/drafts/{draftId}/approve",
                        new ApproveDraftRequest { PaidAmount = paid, ReceiptPrinterId = _model.ReceiptPrinterId });
                }, "Sales.Document.Issued")
                : await TryAsync(async () =>
                {
                    // The paid amount travels inside the request for a new document, and
                    // separately for a draft approval.
                    _model.PaidAmount = paid;
                    created = await Api.PostAsync<CreatedResponse>("api/sales/documents", _model);
                }, "Sales.Document.Issued");
            // Requires both a successful call and a response; the dialog stays open otherwise.
            if (issued && created != null)
            {
                _open = false;
                // Wystawiony szkic znika z listy szkiców.
                if (_draftId is not null) await OnDraftChanged.InvokeAsync();
                // The number is fetched separately and is empty if that fetch fails; the third
                // value is true only for an invoice to a customer with a tax ID.
                await OnIssued.InvokeAsync((created.Id, await TryNumberAsync(created.Id), _model.Type == SalesDocumentType.Invoice && !string.IsNullOrWhiteSpace(Customer?.TaxId)));
            }
        }
        finally
        {
            // Re-enables the buttons whether the calls succeeded, failed or threw.
            _busy = false;
        }
    }

    private async Task SaveDraftAsync()
    {
        _busy = true;
        try
        {
            var saved = _draftId is { } draftId
                ? await TryAsync(() => Api.PutAsync($"api/sales/drafts/{draftId}", _model), "Sales.Draft.Saved")
                : await TryAsync(async () =>
                {
                    var response = await Api.PostAsync<CreatedResponse>("api/sales/drafts", _model);
                    // Keeps the new draft id in case the same model is saved again.
                    _draftId = response.Id;
                }, "Sales.Draft.Saved");
            if (saved)
            {
                _open = false;
                // Fires after both creation and update so the parent reloads its draft list.
                await OnDraftChanged.InvokeAsync();
            }
        }
        finally
        {
            _busy = false;
        }
    }

    private async Task DeleteDraftAsync()
    {
        // Nothing to delete while the document has never been saved as a draft.
        if (_draftId is not { } draftId) return;
        if (await TryAsync(() => Api.DeleteAsync($"api/sales/drafts/{draftId}"), "Sales.Draft.Deleted"))
        {
            _open = false;
            await OnDraftChanged.InvokeAsync();
        }
    }

    private async Task<string> TryNumberAsync(Guid id)
    {
        // An ApiException yields an empty number, which still lets OnIssued fire for an issued
        // document.
        try { return (await Api.GetAsync<SalesDocumentDetailDto>($"api/sales/documents/{id}")).Number; }
        catch (ApiException) { return ""; }
    }

    /// <summary>
    /// Lightweight view of a warehouse used for the point-of-sale warehouse choice.
    /// </summary>
    private sealed record WarehouseLookup(Guid Id, string Code, string Name, bool IsActive);
}
