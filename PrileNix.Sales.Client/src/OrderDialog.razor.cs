/*
 * Drives a modal dialog that creates a new sales order or edits an existing one. OpenAsync loads
 * the active lookups, calculation defaults, currencies and reservation default. It then either
 * starts a blank request with one empty line or copies a fetched order into it, and only after
 * that opens the dialog. While the dialog is open, the customer, recipient, basis and currency
 * handlers change the shared _model and keep _delivery, _rate, _pricedIn and _shownBasis in step,
 * so lines are repriced from the old state to the new. SaveAsync posts or puts the request and
 * passes the order id to OnSaved.
 */
using System.Net.Http.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using PrileNix.Catalog.Contracts;
using PrileNix.Contracts.Api;
using PrileNix.Contracts.Client;
using PrileNix.Contracts.Client.Forms;
using PrileNix.Contracts.Dictionaries;
using PrileNix.Contracts.Forms;
using PrileNix.Sales.Client.Lines;
using PrileNix.Sales.Contracts;
using Syncfusion.Blazor.Buttons;
using Syncfusion.Blazor.DropDowns;
using Syncfusion.Blazor.Inputs;
using Syncfusion.Blazor.Navigations;
using Syncfusion.Blazor.Calendars;
using Syncfusion.Blazor.Popups;

namespace PrileNix.Sales.Client;

public partial class OrderDialog : PluginComponentBase
{
    /// <summary>
    /// Gives the point of sale whose id and warehouse become order defaults; EnsureLoadedAsync is
    /// awaited before Current is read.
    /// </summary>
    [Inject]
    private CurrentPointOfSale Points { get; set; } = default!;

    /// <summary>
    /// Delivery options of the current buyer. A null value also tells OnCustomerChangedCoreAsync
    /// that choosing the same customer again must still load them.
    /// </summary>
    private OrderDeliveryOptionsDto? _delivery;
    /// <summary>
    /// Taken from the calculation defaults on open, and replaced by the order's own VAT calculation
    /// when editing.
    /// </summary>
    private VatCalculation _vat;
    private bool _dialogOpen;

    private List<CustomerDto> _customers = [];
    private List<WarehouseLookup> _warehouses = [];
    private List<LineProduct> _products = [];
    private List<VatChoice> _vatRates = [];
    private List<CustomFieldDto> _lineFields = [];
    /// <summary>
    /// Bound to the EditForm and sent as it is on save. OpenAsync replaces the whole instance, so a
    /// reference kept to an older instance goes stale.
    /// </summary>
    private CreateSalesOrderRequest _model = new();
    private List<SelectOption<string>> _paymentMethods = [];
    private CalculationDefaults _defaults = CalculationDefaults.Standard;
    private List<CurrencyDto> _currencies = [];
    /// <summary>
    /// Fallback base currency, used when no active base currency is loaded.
    /// </summary>
    private string _baseCurrency = "PLN";
    /// <summary>
    /// Header reservation choice. It is sent as ReserveStock, and ApplyReserveToAll copies it onto
    /// every line.
    /// </summary>
    private bool _reserveStock = true;

    [Parameter]
    public EventCallback<Guid> OnSaved { get; set; }

    /// <summary>
    /// Shape read from the inventory warehouses endpoint; OpenAsync keeps only the active ones.
    /// </summary>
    private sealed record WarehouseLookup(Guid Id, string Code, string Name, bool IsActive);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SfDialog>(0);
        builder.AddComponentParameter(1, "IsModal", true);
        builder.AddComponentParameter(2, "Width", "min(1100px, 96vw)");
        builder.AddComponentParameter(3, "ShowCloseIcon", true);
        // Visible and VisibleChanged together bind _dialogOpen both ways, so closing with the
        // close icon also clears the flag.
        builder.AddComponentParameter(4, "Visible", _dialogOpen);
        builder.AddComponentParameter(5, "VisibleChanged", EventCallback.Factory.Create<bool>(this, open => _dialogOpen = open));
        builder.AddAttribute(6, "ChildContent", (RenderFragment)BuildDialogTemplates);
        builder.CloseComponent();
    }

    private void BuildDialogTemplates(RenderTreeBuilder builder)
    {
        builder.OpenComponent<DialogTemplates>(7);
        // The header says new or edit; when editing with no number, an empty string fills the
        // number slot.
        builder.AddAttribute(8, "Header", (RenderFragment)(header => header.AddContent(9,
            (string)(_editingId is null ? L["Sales.Order.New"] : L["Sales.Order.Edit", _editingNumber ?? ""]))));
        builder.AddAttribute(10, "Content", (RenderFragment)BuildForm);
        builder.CloseComponent();
    }

    private void BuildForm(RenderTreeBuilder builder)
    {
        builder.OpenComponent<EditForm>(11);
        builder.AddComponentParameter(12, "Model", _model);
        // SaveAsync runs only after form validation passes.
        builder.AddComponentParameter(13, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, SaveAsync));
        builder.AddComponentParameter(14, "id", "order-form");
        builder.AddAttribute(15, "ChildContent", (RenderFragment<EditContext>)(context => BuildFormContent));
        builder.CloseComponent();
    }

    private async Task OnCustomerChangedAsync(Guid customerId)
    {
        await OnCustomerChangedCoreAsync(customerId);
        // Repricing runs after the core change because the buyer can change basis, discount and
        // currency. If the editor has not rendered yet, a completed task is awaited instead.
        await (_linesEditor?.RepriceAsync() ?? Task.CompletedTask);
    }

    /// <summary>Switches the buyer. When the chosen customer has a payer, the payer becomes the buyer
    /// and the chosen customer the recipient, and the user is told why.</summary>
    private async Task OnCustomerChangedCoreAsync(Guid customerId)
    {
        // Returns early only when the same customer is chosen and its delivery options are already
        // loaded.
        if (customerId == _model.CustomerId && _delivery is not null)
            return;

        // Example: choosing B, whose PayerId is A, with A in the list, recurses with A as buyer,
        // then makes B the recipient. If A is not in the list, B becomes the buyer itself.
        var payer = _customers.FirstOrDefault(c => c.Id == customerId)?.PayerId;
        if (payer is Guid payerId && _customers.Any(c => c.Id == payerId))
        {
            await OnCustomerChangedCoreAsync(payerId);
            // Must follow the recursive call, because switching the buyer clears RecipientId and
            // the delivery address.
            OnRecipientChanged(customerId);
            Notifier.Success(L["Sales.Order.PayerApplied", _customers.First(c => c.Id == payerId).Name]);
            return;
        }

        // Read before CustomerId is overwritten; the previous buyer's currency feeds the currency
        // rule below.
        var currency = _customers.FirstOrDefault(c => c.Id == _model.CustomerId)?.Currency;
        _model.CustomerId = customerId;
        _model.RecipientId = null;
        _model.DeliveryAddressId = null;
        _model.KeepDelivery = false;
        _delivery = null;
        // Guid.Empty clears the buyer: nothing is fetched, _delivery stays null and the currency
        // is left as it is.
        if (customerId != Guid.Empty)
        {
            await TryAsync(async () => _delivery = await Api.GetAsync<OrderDeliveryOptionsDto>($"api/sales/customers/{customerId}/delivery-options"));
            // The default address is the buyer's own default one, where Owner is null.
            _model.DeliveryAddressId = _delivery?.Addresses.FirstOrDefault(a => a.Owner is null && a.IsDefault)?.AddressId;
            // Basis can depend on the new buyer's TaxId when no basis was chosen by hand, so the
            // lines are converted here.
            SyncBasis();

            // A buyer without a foreign currency only undoes the previous buyer's one, not a currency chosen by hand.
            var foreign = Foreign(_customers.FirstOrDefault(c => c.Id == customerId)?.Currency);
            // Example with base PLN. Previous buyer in EUR, order in EUR, new buyer with no
            // currency: the order's EUR equals the previous buyer's, so it switches to PLN. If USD
            // had been chosen by hand, it stays. A new EUR buyer on a base-currency order switches
            // it to EUR.
            if (_model.Currency != foreign && !(foreign is null && _model.Currency != Foreign(currency)))
                await ChangeCurrencyAsync(foreign ?? _baseCurrency);
        }
    }

    private void OnRecipientChanged(Guid? recipientId)
    {
        _model.KeepDelivery = false;
        _model.RecipientId = recipientId;
        // With no recipient, this picks the buyer's own default address. Otherwise it picks the
        // recipient's default address, then the recipient's first address, else null.
        _model.DeliveryAddressId = recipientId is null
            ? _delivery?.Addresses.FirstOrDefault(a => a.Owner is null && a.IsDefault)?.AddressId
            : _delivery?.Addresses.FirstOrDefault(a => a.Owner == recipientId && a.IsDefault)?.AddressId
              ?? _delivery?.Addresses.FirstOrDefault(a => a.Owner == recipientId)?.AddressId;
    }

    private void SetDeliveryDate(DateOnly? date)
    {
        _model.DeliveryDate = date;
        // Clearing the date also clears the time window, so no window remains without a day.
        if (date is null)
        {
            _model.DeliveryFrom = null;
            _model.DeliveryTo = null;
        }
    }

    private void ChangeBasis(PriceBasis basis)
    {
        _model.PriceBasis = basis;
        SyncBasis();
    }

    private void SyncBasis()
    {
        // _shownBasis holds the basis the line prices are expressed in, so each conversion starts
        // from there and is then recorded.
        LinePricing.ChangeBasis(_model.Lines, _shownBasis, Basis);
        _shownBasis = Basis;
    }

    private async Task SaveAsync()
    {
        await Points.EnsureLoadedAsync();
        // Filled only when still null, so an edited order keeps its own point of sale.
        _model.PointOfSaleId ??= Points.Current?.Id;
        _model.ReserveStock = _reserveStock;

        // The payload always names the currency; the dialog keeps none for the base currency.
        var shown = _model.Currency;
        // Set only for the request. It is restored below, whatever the outcome, so the dialog
        // keeps null for the base currency.
        _model.Currency ??= _baseCurrency;

        // A new order starts at Guid.Empty and takes its id from the POST response; an edit uses
        // the existing id.
        var id = _editingId ?? Guid.Empty;
        var saved = _editingId is null
            ? await TryAsync(async () => id = (await Api.PostAsync<CreatedResponse>("api/sales/orders", _model)).Id, "Common.Saved")
            : await TryAsync(() => Api.PutAsync($"api/sales/orders/{id}", _model), "Common.Saved");

        _model.Currency = shown;
        // On success the dialog closes and reports the id. Otherwise it stays open with the model
        // unchanged.
        if (saved)
        {
            _dialogOpen = false;
            await OnSaved.InvokeAsync(id);
        }
    }

#region Currency and exchange rate of the order

    /// <summary>
    /// Zero while no delivery options are loaded.
    /// </summary>
    private decimal CustomerDiscount => _delivery?.DiscountPercent ?? 0m;

    /// <summary>
    /// A percent entered by hand wins. Example: DiscountPercent null and customer discount 5 gives
    /// 5.
    /// </summary>
    private DocumentDiscount HeaderDiscount => new(_model.DiscountPercent ?? CustomerDiscount, _defaults.Discounts);

    /// <summary>
    /// A basis chosen by hand wins; otherwise defaults pick one by document type and the buyer's
    /// TaxId, which is null when there is no buyer.
    /// </summary>
    private PriceBasis Basis => _model.PriceBasis
        ?? _defaults.For(SalesDocumentType.Order, _customers.FirstOrDefault(c => c.Id == _model.CustomerId)?.TaxId);

    private sealed record OrderRate(string Currency, decimal Rate, string Table, DateOnly Date);

    /// <summary>
    /// _rate is the rate in use. _ofOrder is the rate saved on the edited order, reused when its
    /// currency is chosen again instead of fetching a new one.
    /// </summary>
    private OrderRate? _rate;
    private string? _rateError;
    private OrderRate? _ofOrder;

    /// <summary>Currency and rate the lines are priced in.</summary>
    private (string? Code, decimal? Rate) _pricedIn;
    private Guid? _editingId;
    private string? _editingNumber;
    /// <summary>
    /// Recipient name and address of the edited order, joined by a newline and skipping empty
    /// parts.
    /// </summary>
    private string? _currentDelivery;
    private PriceBasis _shownBasis;
    private LinesEditor? _linesEditor;

    /// <summary>
    /// Addresses of the current recipient, or the buyer's own addresses (Owner null) when there is
    /// no recipient.
    /// </summary>
    private IEnumerable<DeliveryOptionDto> Addresses => _delivery?.Addresses
        .Where(a => a.Owner == _model.RecipientId) ?? [];

    /// <summary>
    /// Adds the order's currency when it is not among the active codes, so an edited order in an
    /// inactive currency still shows it.
    /// </summary>
    private List<string> CurrencyCodes => _currencies.Select(c => c.Code).Union(_model.Currency is { } current ? [current] : []).ToList();

    /// <summary>Changes the document's currency, fetches its rate and reprices the lines.</summary>
    private async Task ChangeCurrencyAsync(string code)
    {
        // The base currency or an empty code is stored as null. Example: "PLN" with base PLN gives
        // null.
        _model.Currency = code == _baseCurrency || string.IsNullOrEmpty(code) ? null : code;
        _rate = _model.Currency is { } c && c == _ofOrder?.Currency ? _ofOrder : null;
        _rateError = null;

        if (_model.Currency is { } key && _rate is null)
        {
            try
            {
                // Fetches the rate published before today for the currency. On ApiException the
                // message goes to _rateError and _rate stays null.
                var rate = await Api.GetAsync<ExchangeRateDto>($"api/exchange-rates/before?currency={key}&day={DateTime.Today:yyyy-MM-dd}");
                _rate = new OrderRate(key, rate.Rate, rate.TableNumber, rate.Date);
            }
            catch (ApiException ex)
            {
                _rateError = ex.Message;
            }
        }

        // Reprices only with the base currency or a usable rate. After a failed fetch, _pricedIn
        // keeps the old state, so the next change converts from it. Example: (null, null) to EUR
        // at 4.30 converts from PLN, then records ("EUR", 4.30).
        if (_model.Currency is null || _rate is not null)
        {
            LinePricing.ChangeRate(_model.Lines, _products, Basis, _pricedIn, (_model.Currency, _rate?.Rate));
            _pricedIn = (_model.Currency, _rate?.Rate);
        }

        StateHasChanged();
    }

    /// <summary>
    /// Returns the code only for an active non-base currency; base, unknown or null input gives
    /// null.
    /// </summary>
    private string? Foreign(string? currency) => _currencies.FirstOrDefault(c => c.Code == currency && !c.IsBase)?.Code;

#endregion

#region Reservation of the goods

    /// <summary>Marks every line with the state chosen above the grid — whole order or none.</summary>
    private void ApplyReserveToAll()
    {
        foreach (var line in _model.Lines)
            line.Reserve = _reserveStock;
    }

#endregion

    public async Task OpenAsync(Guid? orderId = null, Guid? customerId = null)
    {
        // Any failure in this batch stops opening, and the dialog stays closed.
        if (!await TryAsync(async () =>
        {
            _customers = (await Api.GetAsync<List<CustomerDto>>("api/sales/customers")).Where(c => c.IsActive).ToList();
            _warehouses = (await Api.GetAsync<List<WarehouseLookup>>("api/inventory/warehouses")).Where(w => w.IsActive).ToList();
            _products = (await Api.GetAsync<List<LineProduct>>("api/catalog/products")).Where(p => p.IsActive).ToList();
            _vatRates = await VatChoice.LoadAsync(Api, L);
            _lineFields = await Api.GetAsync<List<CustomFieldDto>>("api/custom-fields/sales.order-line");
        }))
            return;

        // Of the active customers, only those with the Recipient role are kept.
        _customers = _customers.Where(c => c.Roles.HasFlag(CustomerRoles.Recipient)).ToList();
        _delivery = null;

        _editingId = null;
        _editingNumber = null;
        _currentDelivery = null;
        // Defaults and payment methods are required as well; a failure stops opening.
        if (!await TryAsync(async () =>
        {
            _defaults = await Api.GetAsync<CalculationDefaults>("api/sales/calculation");
            _paymentMethods = (await Api.GetAsync<List<FormOptionDto>>(DictionaryNames.OptionsEndpoint("payment-methods")))
                .Select(o => new SelectOption<string>(o.Value, FormText.Option(L, o))).ToList();
        }))
            return;
        _vat = _defaults.Vat;

        await TryAsync(async () =>
        {
            // Currencies are optional. Base comes first in the list; if none loads, the base falls
            // back to the field's default.
            _currencies = (await Api.GetAsync<List<CurrencyDto>>("api/dictionaries/currencies"))
                .Where(c => c.IsActive).OrderByDescending(c => c.IsBase).ToList();
        });
        _baseCurrency = _currencies.FirstOrDefault(c => c.IsBase)?.Code ?? "PLN";
        // Rate state is reset so nothing carries over from an earlier opening.
        _rate = null;
        _rateError = null;
        _ofOrder = null;
        _pricedIn = (null, null);

        await TryAsync(async () =>
        {
            try
            {
                var reservation = await Api.GetAsync<ReservationDefaultsDto>("api/sales/orders/reservation-defaults");
                _reserveStock = reservation.Reserve;
            }
            catch (ApiException)
            {
                // When the reservation defaults cannot be read, reservation is turned on.
                _reserveStock = true;
            }
        });

        await Points.EnsureLoadedAsync();
        // A blank request with one empty line. Warehouse comes from the point of sale, else the
        // first active warehouse, else Guid.Empty.
        _model = new CreateSalesOrderRequest
        {
            WarehouseId = Points.Current?.WarehouseId ?? _warehouses.FirstOrDefault()?.Id ?? Guid.Empty,
            Lines = [new SalesOrderLineRequest { CustomFields = new() }]
        };

        // A customer is preselected only for a new order and only if it survived the filters
        // above.
        if (orderId is null && customerId is not null && _customers.Any(c => c.Id == customerId.Value))
            await OnCustomerChangedAsync(customerId.Value);

        if (orderId is not null)
        {
            SalesOrderDto? o = null;
            if (!await TryAsync(async () => o = await Api.GetAsync<SalesOrderDto>($"api/sales/orders/{orderId}")) || o is null)
                return;

            _editingId = orderId;
            _editingNumber = o.Number;
            _currentDelivery = string.Join("\n", new[] { o.RecipientName, o.DeliveryAddress }.Where(x => !string.IsNullOrEmpty(x)));
            // Copied from the saved order with KeepDelivery on; a line discount of 0 becomes null.
            _model = new CreateSalesOrderRequest
            {
                CustomerId = o.CustomerId, WarehouseId = o.WarehouseId, Note = o.Note, RecipientId = o.RecipientId,
                PointOfSaleId = o.PointOfSaleId, KeepDelivery = true, CustomerOrderNumber = o.CustomerOrderNumber,
                PaymentMethod = o.PaymentMethod, PaymentTermDays = o.PaymentTermDays, DiscountPercent = o.DiscountPercent,
                PriceBasis = o.PriceBasis, DeliveryDate = o.DeliveryDate, DeliveryFrom = o.DeliveryFrom, DeliveryTo = o.DeliveryTo,
                Currency = o.Currency?.Code,
                Lines = o.Lines.Select(l => new SalesOrderLineRequest
                {
                    ProductId = l.ProductId, Quantity = l.Quantity, NetPrice = l.NetPrice, VatRate = l.VatRate,
                    VatCode = l.VatCode, Name = l.Name, Description = l.Description, ListPrice = l.ListPrice,
                    DiscountPercent = l.LineDiscountPercent == 0 ? null : l.LineDiscountPercent,
                    PriceSource = l.PriceSource, PriceSourceText = l.PriceSourceText, NoHeaderDiscount = l.NoHeaderDiscount, PriceBinding = l.PriceBinding,
                    CustomFields = new(l.CustomFields), Reserve = l.Reserve, ReserveQuantity = l.ReserveQuantity
                }).ToList()
            };
            _reserveStock = o.ReserveStock;
            _vat = o.VatCalculation;

            if (o.Currency is { } currency)
            {
                // The saved rate is reused, and _pricedIn marks the lines as already priced in it,
                // so they are not converted.
                _rate = _ofOrder = new OrderRate(currency.Code, currency.Rate, currency.RateTable, currency.RateDate);
                _pricedIn = (currency.Code, currency.Rate);
            }

            var orderCustomerId = o.CustomerId;
            // Loaded directly rather than through OnCustomerChangedCoreAsync, so recipient,
            // address, currency and KeepDelivery stay as saved.
            await TryAsync(async () => _delivery = await Api.GetAsync<OrderDeliveryOptionsDto>($"api/sales/customers/{orderCustomerId}/delivery-options"));
        }

        // Set last, once the model is final, so the first SyncBasis starts from the basis the
        // lines are shown in.
        _shownBasis = Basis;
        _dialogOpen = true;
        StateHasChanged();
    }
}
