/*
 * Renders an admin page, built in C# rather than markup, with one tab per system dictionary and
 * two modal dialogs for adding and editing entries. On start-up the page builds each tab's inline
 * Edit action, then fetches all six lists from the API. The tab helpers render each list through a
 * shared SimpleList wrapper. Edit actions and Add buttons fill the dialog state (the request
 * object, the edited key and the open flag), and the dialog renders from that state. Saving posts
 * a new entry or puts a changed one, then reloads every list. Saving through the entry dialog also
 * clears the DictionaryCache for that dictionary.
 */
using System.Linq.Expressions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using PrileNix.Contracts.Client;
using PrileNix.Contracts.Client.Forms;
using PrileNix.Contracts.Client.Lists;
using PrileNix.Contracts.Dictionaries;
using PrileNix.Contracts.Localization;
using DialogTemplates = Syncfusion.Blazor.Popups.DialogTemplates;
using DropDownListFieldSettings = Syncfusion.Blazor.DropDowns.DropDownListFieldSettings;
using GridColumn = Syncfusion.Blazor.Grids.GridColumn;
using ListActionPlacement = PrileNix.Contracts.Lists.ListActionPlacement;
using SfButton = Syncfusion.Blazor.Buttons.SfButton;
using SfDialog = Syncfusion.Blazor.Popups.SfDialog;
using SfTab = Syncfusion.Blazor.Navigations.SfTab;
using SfTextBox = Syncfusion.Blazor.Inputs.SfTextBox;
using TabHeader = Syncfusion.Blazor.Navigations.TabHeader;
using TabItem = Syncfusion.Blazor.Navigations.TabItem;
using TabItems = Syncfusion.Blazor.Navigations.TabItems;
using TextAlign = Syncfusion.Blazor.Grids.TextAlign;

namespace PrileNix.Client.Pages.Admin;

/// <summary>
/// Administration of system dictionaries - the small catalogs other screens pick from.
/// Every dictionary sits in its own tab; payment methods, currencies, units, VAT rates and countries
/// share one add/edit dialog whose extra fields follow the entry type, while EU membership periods
/// have a dialog of their own.
/// </summary>
[Authorize(Policy = "Permission:core.dictionaries.manage")]
[Route("/admin/dictionaries")]
public class Dictionaries : PluginComponentBase
{
    /// <summary>
    /// Cache entries are keyed by the same URL segment that SaveAsync sends, so after a successful
    /// entry save the cache drops exactly that dictionary.
    /// </summary>
    [Inject] private DictionaryCache Cache { get; set; } = default!;

    /// <summary>
    /// The lists start empty so the first render, before LoadAsync finishes, shows empty grids
    /// instead of failing on null. LoadAsync replaces each list whole rather than changing it in
    /// place.
    /// </summary>
    private List<PaymentMethodDto> _paymentMethods = [];
    private List<CurrencyDto> _currencies = [];
    private List<UnitDto> _units = [];
    private List<VatRateDto> _vatRates = [];

    // URL segment of the dictionary being edited - it doubles as the API path, so the dialog code
    // does not have to relearn it for every tab.
    private string _dictionary = "";
    /// <summary>
    /// The localized dialog header is resolved once in Open, not on every render.
    /// </summary>
    private string _title = "";
    /// <summary>
    /// This is the request being added or edited, and its runtime subtype decides which extra
    /// fields EntryDialogContent shows. It stays null until the first Open, and while it is null
    /// the dialog content renders nothing.
    /// </summary>
    private SaveDictionaryEntryRequest? _entry;
    /// <summary>
    /// Null means adding, which uses POST and leaves the code box editable. A value means editing
    /// the entry with that code, which uses PUT to that code and locks the code box and the VAT
    /// kind.
    /// </summary>
    private string? _editedCode;
    /// <summary>
    /// This flag controls whether the entry dialog is visible. A successful save, the Cancel button
    /// and the dialog's own VisibleChanged callback each set it to false.
    /// </summary>
    private bool _open;
    /// <summary>
    /// Besides filling its tab, this list feeds CountryName and _countryOptions.
    /// </summary>
    private List<CountryDto> _countries = [];
    private List<EuCountryDto> _euCountries = [];
    /// <summary>
    /// LoadAsync rebuilds these options from _countries each time, so the EU dialog dropdown always
    /// matches the current country list. Each option pairs the code with a label of code, dash and
    /// localized name.
    /// </summary>
    private List<SelectOption<string>> _countryOptions = [];
    /// <summary>
    /// This list and the other action lists below are built once in OnInitialized. LoadAsync never
    /// touches them.
    /// </summary>
    private IReadOnlyList<ListAction<CountryDto>> _countryActions = [];
    private IReadOnlyList<ListAction<EuCountryDto>> _euActions = [];
    /// <summary>
    /// This is the working copy bound to the EU dialog fields. EditEuCountry replaces it each time
    /// the dialog opens, so unsaved edits from an earlier opening are dropped.
    /// </summary>
    private SaveEuCountryRequest _eu = new();

    /// <summary>
    /// Each of these lists holds a single inline Edit action that is bound to the matching Edit
    /// method.
    /// </summary>
    private IReadOnlyList<ListAction<PaymentMethodDto>> _paymentActions = [];
    private IReadOnlyList<ListAction<CurrencyDto>> _currencyActions = [];
    private IReadOnlyList<ListAction<UnitDto>> _unitActions = [];
    private IReadOnlyList<ListAction<VatRateDto>> _vatRateActions = [];

    /// <summary>
    /// Blazor runs OnInitialized before this method, so the action lists already exist when the
    /// first data arrives.
    /// </summary>
    protected override async Task OnInitializedAsync() => await LoadAsync();

    /// <summary>
    /// The six GETs run one after another, each awaited before the next. If one throws, the
    /// assignments after it in the lambda are skipped, so the earlier lists are already new and the
    /// later ones keep their old content. The grids' refresh button and both save paths call this
    /// method too.
    /// </summary>
    private Task LoadAsync() => TryAsync(async () =>
    {
        _paymentMethods = await Api.GetAsync<List<PaymentMethodDto>>("api/dictionaries/payment-methods");
        _currencies = await Api.GetAsync<List<CurrencyDto>>("api/dictionaries/currencies");
        _units = await Api.GetAsync<List<UnitDto>>("api/dictionaries/units");
        _vatRates = await Api.GetAsync<List<VatRateDto>>("api/dictionaries/vat-rates");
        _countries = await Api.GetAsync<List<CountryDto>>("api/dictionaries/countries");
        _euCountries = await Api.GetAsync<List<EuCountryDto>>("api/dictionaries/eu-countries");
        // The options are built from the list assigned just above, so they always match the
        // countries fetched in the same load.
        _countryOptions = [.. _countries.Select(c => new SelectOption<string>(c.Code, c.Code + " – " + Name(c.Names, c.Code)))];
    });

    // "Is the country in the EU" is evaluated here rather than stored on the country, so a country
    // that joins tomorrow shows as a member tomorrow without touching a single row.
    private bool IsEuToday(string country) => _euCountries.Any(e => e.Country == country && e.IsMemberOn(DateOnly.FromDateTime(DateTime.Today)));

    /// <summary>
    /// This resolves a country code to its localized name, using the loaded countries.
    /// </summary>
    private string CountryName(string code)
    {
        // A code with no loaded country, for example before loading finishes, falls through to
        // return the code itself.
        var country = _countries.FirstOrDefault(c => c.Code == code);
        return country is null ? code : Name(country.Names, code);
    }

    /// <summary>
    /// A null row means a new country, which starts with only an Order from NextOrder. For an
    /// existing row the names are copied, so typing in the dialog does not change the DTO the grid
    /// shows until the next reload.
    /// </summary>
    private void EditCountry(CountryDto? c) => Open("countries", "Dictionaries.Countries", c?.Code,
        c is null ? new SaveCountryRequest { Order = NextOrder(_countries, x => x.Order) } : new SaveCountryRequest
        {
            Code = c.Code, Names = Names(c.Names), Alpha3 = c.Alpha3, IsActive = c.IsActive, Order = c.Order,
        });

    // Membership periods are edited in their own dialog.
    private Guid? _euEdited;
    private bool _euOpen;

    /// <summary>
    /// The period id is stored so that save and delete know which record to address. It is null for
    /// a new period, which starts today with no end date.
    /// </summary>
    private void EditEuCountry(EuCountryDto? e)
    {
        // The footer and DeleteEuCountryAsync both check this id to decide whether a delete is
        // possible.
        _euEdited = e?.Id;
        _eu = e is null ? new SaveEuCountryRequest { From = DateOnly.FromDateTime(DateTime.Today) }
            : new SaveEuCountryRequest { Country = e.Country, From = e.From, To = e.To };
        _euOpen = true;
    }

    private async Task SaveEuCountryAsync()
    {
        // This base path is used as-is for POST, and with the period id appended for PUT and
        // DELETE.
        const string url = "api/admin/dictionaries/eu-countries";
        // "Common.Saved" is passed to TryAsync together with the call. The dialog state is changed
        // only when TryAsync returns true.
        var ok = await TryAsync(() => _euEdited is { } id ? Api.PutAsync($"{url}/{id}", _eu) : Api.PostAsync(url, _eu), "Common.Saved");
        // If the save fails, the dialog stays open with the values already entered, so the user
        // can correct them and try again.
        if (ok)
        {
            _euOpen = false;
            await LoadAsync();
        }
    }

    /// <summary>
    /// Deleting needs an existing period id. For a new period this method does nothing, even if it
    /// is called.
    /// </summary>
    private async Task DeleteEuCountryAsync()
    {
        if (_euEdited is { } id && await TryAsync(() => Api.DeleteAsync($"api/admin/dictionaries/eu-countries/{id}"), "Common.Deleted"))
        {
            _euOpen = false;
            await LoadAsync();
        }
    }

    /// <summary>
    /// This thin wrapper around FormText.Pick passes the page's localizer and the entry code. Every
    /// name cell and every search text goes through it.
    /// </summary>
    private string Name(IReadOnlyDictionary<string, string>? names, string code) => FormText.Pick(L, names, code: code);

    /// <summary>
    /// The base initialization runs first, and then each tab's action list is bound to its Edit
    /// method.
    /// </summary>
    protected override void OnInitialized()
    {
        base.OnInitialized();
        _paymentActions = [EditAction<PaymentMethodDto>("dictionaries.payment-method.edit", EditPaymentMethod)];
        _currencyActions = [EditAction<CurrencyDto>("dictionaries.currency.edit", EditCurrency)];
        _unitActions = [EditAction<UnitDto>("dictionaries.unit.edit", EditUnit)];
        _vatRateActions = [EditAction<VatRateDto>("dictionaries.vat-rate.edit", EditVatRate)];
        _countryActions = [EditAction<CountryDto>("dictionaries.country.edit", EditCountry)];
        _euActions = [EditAction<EuCountryDto>("dictionaries.eu-country.edit", EditEuCountry)];
    }

    /// <summary>
    /// This adapts a synchronous edit method to the list's asynchronous Run by returning an
    /// already-completed task. Every action made here is an inline Edit button with the shared
    /// label and icon.
    /// </summary>
    private static ListAction<T> EditAction<T>(string key, Action<T> edit) => new()
    {
        Key = key, LabelKey = "Common.Edit", Icon = "e-icons e-edit", Placement = ListActionPlacement.Inline,
        Run = row => { edit(row); return Task.CompletedTask; },
    };

    /// <summary>
    /// This builds the single-item ribbon for a tab, an Add button under the given key that calls
    /// the open action.
    /// </summary>
    private static IReadOnlyList<RibbonAction> New(string key, Action open) =>
        [RibbonAction.Create(key, "Common.Add", open)];

    /// <summary>
    /// This copies the names into a new Dictionary. The dialog then writes into the copy, and the
    /// DTO's own names are left alone.
    /// </summary>
    private static Dictionary<string, string> Names(IReadOnlyDictionary<string, string> names) =>
        names.ToDictionary(n => n.Key, n => n.Value);

    /// <summary>
    /// The next order is the highest existing order plus ten. An empty list gives 0 + 10 = 10, and
    /// orders 10, 20 and 35 give 45.
    /// </summary>
    private int NextOrder<T>(IEnumerable<T> entries, Func<T, int> order) => entries.Select(order).DefaultIfEmpty(0).Max() + 10;

    /// <summary>
    /// Opens the add/edit dialog for one of the dictionaries.
    /// </summary>
    private void Open(string dictionary, string titleKey, string? code, SaveDictionaryEntryRequest entry)
    {
        // Open is only called from the Edit methods, which always pass a non-null entry. From then
        // on the footer's Save can rely on _entry being set.
        _dictionary = dictionary;
        _editedCode = code;
        _entry = entry;
        _title = L[titleKey];
        _open = true;
    }

    /// <summary>
    /// This follows the same pattern as EditCountry, and also carries over the payment Kind.
    /// </summary>
    private void EditPaymentMethod(PaymentMethodDto? m) => Open("payment-methods", "Dictionaries.PaymentMethods", m?.Code,
        m is null ? new SavePaymentMethodRequest { Order = NextOrder(_paymentMethods, x => x.Order) }
        : new SavePaymentMethodRequest
        {
            Code = m.Code, Names = Names(m.Names), Kind = m.Kind, IsActive = m.IsActive, Order = m.Order,
        });

    /// <summary>
    /// Symbol, DecimalPlaces and IsBase are copied along with the shared fields.
    /// </summary>
    private void EditCurrency(CurrencyDto? c) => Open("currencies", "Dictionaries.Currencies", c?.Code,
        c is null ? new SaveCurrencyRequest { Order = NextOrder(_currencies, x => x.Order) }
        : new SaveCurrencyRequest
        {
            Code = c.Code, Names = Names(c.Names), Symbol = c.Symbol, DecimalPlaces = c.DecimalPlaces, IsBase = c.IsBase,
            IsActive = c.IsActive, Order = c.Order,
        });

    /// <summary>
    /// For units, Precision is the only field beyond the shared ones.
    /// </summary>
    private void EditUnit(UnitDto? u) => Open("units", "Dictionaries.Units", u?.Code,
        u is null ? new SaveUnitRequest { Order = NextOrder(_units, x => x.Order) }
        : new SaveUnitRequest { Code = u.Code, Names = Names(u.Names), Precision = u.Precision, IsActive = u.IsActive, Order = u.Order });

    /// <summary>
    /// A new VAT rate also defaults ValidFrom to today. An existing rate keeps its ValidTo, which
    /// may be null.
    /// </summary>
    private void EditVatRate(VatRateDto? r) => Open("vat-rates", "Dictionaries.VatRates", r?.Code,
        r is null ? new SaveVatRateRequest { Order = NextOrder(_vatRates, x => x.Order), ValidFrom = DateOnly.FromDateTime(DateTime.Today) }
        : new SaveVatRateRequest
        {
            Code = r.Code, Names = Names(r.Names), Rate = r.Rate, Kind = r.Kind, ExemptionBasis = r.ExemptionBasis,
            ValidFrom = r.ValidFrom, ValidTo = r.ValidTo, IsActive = r.IsActive, Order = r.Order,
        });

    /// <summary>
    /// Only the entry dialog footer reaches this method, and that footer renders after Open has set
    /// _entry, so the null-forgiving operator holds.
    /// </summary>
    private async Task SaveAsync()
    {
        object body = _entry!;
        var url = "api/admin/dictionaries/" + _dictionary;
        // The code is escaped because it comes from user input. For example, "A/B" becomes "A%2FB"
        // instead of adding an extra path segment.
        var ok = await TryAsync(() => _editedCode is null
            ? Api.PostAsync(url, body) : Api.PutAsync(url + "/" + Uri.EscapeDataString(_editedCode), body), "Common.Saved");
        if (ok)
        {
            // The cache is cleared before the reload, using the same segment that was just saved
            // to.
            Cache.Invalidate(_dictionary);
            _open = false;
            await LoadAsync();
        }
    }

    /// <summary>
    /// Sequence numbers here are fixed literals. Each helper opens a region, so the numbering
    /// inside a helper can start again at 0 without clashing with the caller's numbers.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(0, Loc("Dictionaries.Title"))));
        builder.CloseComponent();

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "app-page-header");
        builder.OpenElement(4, "h1");
        builder.AddContent(5, Loc("Dictionaries.Title"));
        builder.CloseElement();
        builder.CloseElement();
        // The page hint uses sequence 6, which sits between the header block and the tabs.
        Hint(builder, 6, "Dictionaries.Hint");

        // The tabs are rendered in a fixed order. Each TabItem gets its own region index from 0 to
        // 5.
        builder.OpenComponent<SfTab>(7);
        builder.AddAttribute(8, "ChildContent", (RenderFragment)(tab =>
        {
            tab.OpenComponent<TabItems>(0);
            tab.AddAttribute(1, "ChildContent", (RenderFragment)(items =>
            {
                Tab(items, 0, "Dictionaries.PaymentMethods", PaymentMethodsTab);
                Tab(items, 1, "Dictionaries.Currencies", CurrenciesTab);
                Tab(items, 2, "Dictionaries.Units", UnitsTab);
                Tab(items, 3, "Dictionaries.VatRates", VatRatesTab);
                Tab(items, 4, "Dictionaries.Countries", CountriesTab);
                Tab(items, 5, "Dictionaries.EuCountries", EuCountriesTab);
            }));
            tab.CloseComponent();
        }));
        builder.CloseComponent();

        // Both dialogs are always rendered, and their flags decide which one is visible. The
        // setter lambdas keep each flag in step when the user closes a dialog with its close icon.
        Dialog(builder, 9, "440px", _euOpen, value => _euOpen = value, Loc("Dictionaries.EuCountries"), EuDialogContent, EuDialogFooter);
        Dialog(builder, 10, "480px", _open, value => _open = value, _title, EntryDialogContent, EntryDialogFooter);
    }

    /// <summary>
    /// A payment method is shown as inactive only through its IsActive flag. A search matches
    /// either the code or the localized name.
    /// </summary>
    private void PaymentMethodsTab(RenderTreeBuilder builder) =>
        DictionaryList(builder, 0, _paymentMethods, m => !m.IsActive, m => m.Code + " " + Name(m.Names, m.Code),
            _paymentActions, "dictionaries.payment-method.new", () => EditPaymentMethod(null), columns =>
            {
                Column(columns, 0, "Code", "Common.Code", "140");
                Column(columns, 1, null, "Common.Name", template: Cell<PaymentMethodDto>((b, m) => b.AddContent(0, Name(m.Names, m.Code))));
                // The payment kind cell shows the localized enum text rather than the raw value.
                Column(columns, 2, null, "Dictionaries.PaymentKind", "200",
                    Cell<PaymentMethodDto>((b, m) => b.AddContent(0, LocalizationExtensions.Enum(L, m.Kind))));
                Column(columns, 3, "IsActive", "Common.Active", "100", Cell<PaymentMethodDto>((b, m) => Badge(b, 0, m.IsActive)));
            });

    private void CurrenciesTab(RenderTreeBuilder builder)
    {
        // The hint takes region 0 and the list takes region 1, so the two frames never share a
        // sequence.
        Hint(builder, 0, "Dictionaries.CurrenciesHint");
        DictionaryList(builder, 1, _currencies, c => !c.IsActive, c => c.Code + " " + Name(c.Names, c.Code),
            _currencyActions, "dictionaries.currency.new", () => EditCurrency(null), columns =>
            {
                // A base currency gets a success badge after its code, inside the same cell.
                Column(columns, 0, "Code", "Common.Code", "170", Cell<CurrencyDto>((b, c) =>
                {
                    b.AddContent(0, c.Code);
                    if (c.IsBase)
                    {
                        b.OpenElement(1, "span");
                        b.AddAttribute(2, "class", "app-badge app-badge-success");
                        b.AddContent(3, Loc("Dictionaries.BaseCurrency"));
                        b.CloseElement();
                    }
                }));
                Column(columns, 1, null, "Common.Name", template: Cell<CurrencyDto>((b, c) => b.AddContent(0, Name(c.Names, c.Code))));
                // Symbol and DecimalPlaces are bound by field name only, so the grid renders them
                // without a template.
                Column(columns, 2, "Symbol", "Dictionaries.Symbol", "110");
                Column(columns, 3, "DecimalPlaces", "Dictionaries.DecimalPlaces", "150", align: TextAlign.Center);
                Column(columns, 4, "IsActive", "Common.Active", "100", Cell<CurrencyDto>((b, c) => Badge(b, 0, c.IsActive)));
            });
    }

    private void UnitsTab(RenderTreeBuilder builder) =>
        DictionaryList(builder, 0, _units, u => !u.IsActive, u => u.Code + " " + Name(u.Names, u.Code),
            _unitActions, "dictionaries.unit.new", () => EditUnit(null), columns =>
            {
                Column(columns, 0, "Code", "Common.Code", "140");
                Column(columns, 1, null, "Common.Name", template: Cell<UnitDto>((b, u) => b.AddContent(0, Name(u.Names, u.Code))));
                Column(columns, 2, "Precision", "Dictionaries.Precision", "200",
                    Cell<UnitDto>((b, u) => b.AddContent(0, (string)L["Dictionaries.PrecisionValue", u.Precision])));
                Column(columns, 3, "IsActive", "Common.Active", "100", Cell<UnitDto>((b, u) => Badge(b, 0, u.IsActive)));
            });

    private void VatRatesTab(RenderTreeBuilder builder)
    {
        Hint(builder, 0, "Dictionaries.VatRatesHint");
        // Here "inactive" means not valid today, judged by IsValidOn, rather than the IsActive
        // flag. A rate with IsActive true but a ValidTo of yesterday still appears inactive.
        DictionaryList(builder, 1, _vatRates, r => !r.IsValidOn(DateOnly.FromDateTime(DateTime.Today)), r => r.Code + " " + Name(r.Names, r.Code),
            _vatRateActions, "dictionaries.vat-rate.new", () => EditVatRate(null), columns =>
            {
                Column(columns, 0, "Code", "Common.Code", "120");
                Column(columns, 1, null, "Common.Name", template: Cell<VatRateDto>((b, r) => b.AddContent(0, Name(r.Names, r.Code))));
                Column(columns, 2, null, "Dictionaries.VatKind", "220", Cell<VatRateDto>((b, r) =>
                {
                    b.AddContent(0, LocalizationExtensions.Enum(L, r.Kind));
                    // An exemption basis is appended after a dash only when there is one.
                    // Otherwise the cell adds an empty string.
                    b.AddContent(1, r.ExemptionBasis is { } basis ? " – " + basis : "");
                }));
                Column(columns, 3, "Rate", "Dictionaries.Rate", "100", Cell<VatRateDto>((b, r) =>
                {
                    // The format "0.##" drops zero decimals, so 23.00 shows as "23%" and 8.5 shows
                    // as "8.5%".
                    b.AddContent(0, r.Rate.ToString("0.##"));
                    b.AddContent(1, "%");
                }), TextAlign.Center);
                // A missing date leaves the cell empty because the null-conditional call yields
                // null content.
                Column(columns, 4, "ValidFrom", "Dictionaries.ValidFrom", "130", Cell<VatRateDto>((b, r) => b.AddContent(0, r.ValidFrom?.ToString("d"))));
                Column(columns, 5, "ValidTo", "Dictionaries.ValidTo", "130", Cell<VatRateDto>((b, r) => b.AddContent(0, r.ValidTo?.ToString("d"))));
                Column(columns, 6, "IsActive", "Common.Active", "100", Cell<VatRateDto>((b, r) => Badge(b, 0, r.IsActive)));
            });
    }

    private void CountriesTab(RenderTreeBuilder builder) =>
        DictionaryList(builder, 0, _countries, c => !c.IsActive, c => c.Code + " " + c.Alpha3 + " " + Name(c.Names, c.Code),
            _countryActions, "dictionaries.country.new", () => EditCountry(null), columns =>
            {
                Column(columns, 0, "Code", "Common.Code", "100");
                Column(columns, 1, "Alpha3", "Dictionaries.Alpha3", "110");
                Column(columns, 2, null, "Common.Name", template: Cell<CountryDto>((b, c) => b.AddContent(0, Name(c.Names, c.Code))));
                // Each row runs IsEuToday, which scans every EU period, so this column always
                // reflects today's date rather than a stored flag.
                Column(columns, 3, null, "Dictionaries.EuMember", "140", Cell<CountryDto>((b, c) => Badge(b, 0, IsEuToday(c.Code))));
                Column(columns, 4, "IsActive", "Common.Active", "100", Cell<CountryDto>((b, c) => Badge(b, 0, c.IsActive)));
            });

    private void EuCountriesTab(RenderTreeBuilder builder)
    {
        Hint(builder, 0, "Dictionaries.EuCountriesHint");
        // A period counts as inactive when it does not cover today, whether it has already ended
        // or has not yet started.
        DictionaryList(builder, 1, _euCountries, e => !e.IsMemberOn(DateOnly.FromDateTime(DateTime.Today)), e => e.Country + " " + CountryName(e.Country),
            _euActions, "dictionaries.eu-country.new", () => EditEuCountry(null), columns =>
            {
                // The country code is bound by field name, while the name column resolves it
                // through CountryName.
                Column(columns, 0, "Country", "Common.Code", "100");
                Column(columns, 1, null, "Common.Name", template: Cell<EuCountryDto>((b, e) => b.AddContent(0, CountryName(e.Country))));
                Column(columns, 2, "From", "Dictionaries.MemberFrom", "150", Cell<EuCountryDto>((b, e) => b.AddContent(0, e.From.ToString("d"))));
                Column(columns, 3, "To", "Dictionaries.MemberTo", "150", Cell<EuCountryDto>((b, e) => b.AddContent(0, e.To?.ToString("d"))));
            });
    }

    private void EuDialogContent(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "app-field");
        // The asterisk only marks the field as required. This method does not check that a country
        // has been chosen.
        FieldLabel(builder, 2, "Dictionaries.Country", required: true);
        builder.OpenComponent<Syncfusion.Blazor.DropDowns.SfDropDownList<string, SelectOption<string>>>(3);
        builder.AddComponentParameter(4, "DataSource", _countryOptions);
        builder.AddComponentParameter(5, "AllowFiltering", true);
        builder.AddComponentParameter(6, "Value", _eu.Country);
        // Choosing a country writes straight into _eu, so the next render passes the chosen value
        // back in.
        builder.AddComponentParameter(7, "ValueChanged", EventCallback.Factory.Create<string>(this, v => _eu.Country = v));
        // ValueExpression accompanies Value and ValueChanged, which mirrors what @bind-Value would
        // generate.
        builder.AddComponentParameter(8, "ValueExpression", (Expression<Func<string>>)(() => _eu.Country));
        builder.AddAttribute(9, "ChildContent", (RenderFragment)(fields =>
        {
            fields.OpenComponent<DropDownListFieldSettings>(0);
            // These names point the dropdown at the SelectOption members that hold the code and
            // its label.
            fields.AddComponentParameter(1, "Value", "Value");
            fields.AddComponentParameter(2, "Text", "Text");
            fields.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "app-form-columns");
        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "app-field");
        FieldLabel(builder, 14, "Dictionaries.MemberFrom", required: true);
        // The start date is a plain DateOnly, so the picker is bound to a non-nullable value that
        // EditEuCountry always fills.
        DatePicker<DateOnly>(builder, 15, _eu.From, v => _eu.From = v, () => _eu.From);
        builder.CloseElement();
        builder.OpenElement(16, "div");
        builder.AddAttribute(17, "class", "app-field");
        FieldLabel(builder, 18, "Dictionaries.MemberTo");
        // The end date is nullable. Leaving it empty makes the membership open-ended.
        DatePicker<DateOnly?>(builder, 19, _eu.To, v => _eu.To = v, () => _eu.To);
        builder.CloseElement();
        builder.CloseElement();
        Hint(builder, 20, "Dictionaries.MemberToHint");
    }

    /// <summary>
    /// Each button has its own fixed sequence, so showing or hiding Delete does not renumber
    /// Cancel.
    /// </summary>
    private void EuDialogFooter(RenderTreeBuilder builder)
    {
        DialogButton(builder, 0, "Common.Save", SaveEuCountryAsync, "e-primary");
        // Delete appears only when an existing period is being edited.
        if (_euEdited.HasValue)
            DialogButton(builder, 1, "Common.Delete", DeleteEuCountryAsync, "e-danger");
        DialogButton(builder, 2, "Common.Cancel", () => { _euOpen = false; return Task.CompletedTask; });
    }

    /// <summary>
    /// The shared fields are code, names, order and active. Type-specific fields sit between the
    /// names and the order.
    /// </summary>
    private void EntryDialogContent(RenderTreeBuilder builder)
    {
        // This guard covers renders before the first Open, when the dialog is hidden but its
        // content is still built.
        if (_entry is null)
            return;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "app-field");
        FieldLabel(builder, 2, "Common.Code");
        // The code can only be typed for a new entry. When editing, it names the entry in the PUT
        // URL.
        TextBox(builder, 3, _entry.Code, v => _entry!.Code = v, () => _entry!.Code, enabled: _editedCode is null);
        if (_editedCode is null)
            Hint(builder, 4, "Dictionaries.CodeHint", "div");
        builder.CloseElement();

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "app-form-columns");
        // One name box is rendered per supported culture. Each box writes into the entry's Names
        // under that culture's key, adding the key if it is missing.
        foreach (var language in SupportedCultures.All)
        {
            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "app-field");
            builder.OpenElement(9, "label");
            builder.AddAttribute(10, "class", "app-label");
            builder.AddContent(11, Loc("Common.Name"));
            builder.AddContent(12, " (" + language + ")");
            builder.CloseElement();
            // The cast selects the read-only GetValueOrDefault, which returns null for a culture
            // that has no name yet, so its box starts empty.
            TextBox(builder, 13, ((IReadOnlyDictionary<string, string>)_entry.Names).GetValueOrDefault(language),
                v => _entry!.Names[language] = v);
            builder.CloseElement();
        }
        builder.CloseElement();

        // The runtime type of _entry picks one case. Each case uses its own sequence range (20s,
        // 30s, 40s and so on), so frames from different types never share numbers.
        switch (_entry)
        {
            case SavePaymentMethodRequest payment:
                builder.OpenElement(20, "div");
                builder.AddAttribute(21, "class", "app-field");
                FieldLabel(builder, 22, "Dictionaries.PaymentKind");
                builder.OpenComponent<EnumDropDown<PaymentKind>>(23);
                builder.AddComponentParameter(24, "Value", payment.Kind);
                // The change handler writes to the pattern variable, which refers to the same
                // object as _entry.
                builder.AddComponentParameter(25, "ValueChanged", EventCallback.Factory.Create<PaymentKind>(this, kind => payment.Kind = kind));
                builder.CloseComponent();
                Hint(builder, 26, "Dictionaries.PaymentKindHint", "div");
                builder.CloseElement();
                break;

            case SaveCurrencyRequest currency:
                builder.OpenElement(30, "div");
                builder.AddAttribute(31, "class", "app-form-columns");
                builder.OpenElement(32, "div");
                builder.AddAttribute(33, "class", "app-field");
                FieldLabel(builder, 34, "Dictionaries.Symbol");
                TextBox(builder, 35, currency.Symbol, v => currency.Symbol = v, () => currency.Symbol);
                builder.CloseElement();
                builder.OpenElement(36, "div");
                builder.AddAttribute(37, "class", "app-field");
                FieldLabel(builder, 38, "Dictionaries.DecimalPlaces");
                // Decimal places are limited to the range 0 to 4.
                IntBox(builder, 39, currency.DecimalPlaces, v => currency.DecimalPlaces = v, () => currency.DecimalPlaces, 0, 4);
                builder.CloseElement();
                builder.CloseElement();
                // This checkbox only sets IsBase on the request.
                CheckBox(builder, 40, "Dictionaries.BaseCurrency", currency.IsBase, v => currency.IsBase = v, () => currency.IsBase);
                break;

            case SaveUnitRequest unit:
                builder.OpenElement(45, "div");
                builder.AddAttribute(46, "class", "app-field");
                FieldLabel(builder, 47, "Dictionaries.Precision");
                // Unit precision uses the same range of 0 to 4 as currency decimal places.
                IntBox(builder, 48, unit.Precision, v => unit.Precision = v, () => unit.Precision, 0, 4);
                Hint(builder, 49, "Dictionaries.PrecisionHint", "div");
                builder.CloseElement();
                break;

            case SaveCountryRequest country:
                builder.OpenElement(50, "div");
                builder.AddAttribute(51, "class", "app-field");
                FieldLabel(builder, 52, "Dictionaries.Alpha3");
                // Alpha3 is a free text box, and nothing on this page checks its length.
                TextBox(builder, 53, country.Alpha3, v => country.Alpha3 = v, () => country.Alpha3);
                Hint(builder, 54, "Dictionaries.Alpha3Hint", "div");
                builder.CloseElement();
                break;

            case SaveVatRateRequest vat:
                builder.OpenElement(60, "div");
                builder.AddAttribute(61, "class", "app-field");
                FieldLabel(builder, 62, "Dictionaries.VatKind");
                builder.OpenComponent<EnumDropDown<VatRateKind>>(63);
                // The VAT kind can only be chosen for a new rate. When editing, it is locked along
                // with the code.
                builder.AddComponentParameter(64, "Enabled", _editedCode is null);
                builder.AddComponentParameter(65, "Value", vat.Kind);
                builder.AddComponentParameter(66, "ValueChanged", EventCallback.Factory.Create<VatRateKind>(this, kind =>
                {
                    vat.Kind = kind;
                    // Choosing a kind for which VatRateKinds.HasValue is false sets the rate to 0,
                    // and the rate box below is then disabled, so that kind is saved with a rate
                    // of 0.
                    if (!VatRateKinds.HasValue(kind))
                        vat.Rate = 0;
                }));
                builder.CloseComponent();
                Hint(builder, 67, "Dictionaries.VatKindHint", "div");
                builder.CloseElement();

                builder.OpenElement(68, "div");
                builder.AddAttribute(69, "class", "app-field");
                FieldLabel(builder, 70, "Dictionaries.Rate");
                builder.OpenComponent<Syncfusion.Blazor.Inputs.SfNumericTextBox<decimal>>(71);
                builder.AddComponentParameter(72, "ShowSpinButton", false);
                builder.AddComponentParameter(73, "Min", 0m);
                // The rate is limited to 0 to 100 and uses the same "0.##" format as the grid.
                builder.AddComponentParameter(74, "Max", 100m);
                builder.AddComponentParameter(75, "Format", "0.##");
                builder.AddComponentParameter(76, "Enabled", VatRateKinds.HasValue(vat.Kind));
                builder.AddComponentParameter(77, "Value", vat.Rate);
                builder.AddComponentParameter(78, "ValueChanged", EventCallback.Factory.Create<decimal>(this, v => vat.Rate = v));
                builder.AddComponentParameter(79, "ValueExpression", (Expression<Func<decimal>>)(() => vat.Rate));
                builder.CloseComponent();
                builder.CloseElement();

                // The basis field is shown only for the Exempt kind. Switching to another kind
                // hides the field but keeps any text already in ExemptionBasis.
                if (vat.Kind == VatRateKind.Exempt)
                {
                    builder.OpenElement(80, "div");
                    builder.AddAttribute(81, "class", "app-field");
                    FieldLabel(builder, 82, "Dictionaries.ExemptionBasis");
                    TextBox(builder, 83, vat.ExemptionBasis, v => vat.ExemptionBasis = v, () => vat.ExemptionBasis,
                        placeholderKey: "Dictionaries.ExemptionBasisHint");
                    builder.CloseElement();
                }

                builder.OpenElement(84, "div");
                builder.AddAttribute(85, "class", "app-form-columns");
                builder.OpenElement(86, "div");
                builder.AddAttribute(87, "class", "app-field");
                FieldLabel(builder, 88, "Dictionaries.ValidFrom");
                // Both validity dates are nullable here, even though a new rate starts with
                // ValidFrom set to today.
                DatePicker<DateOnly?>(builder, 89, vat.ValidFrom, v => vat.ValidFrom = v, () => vat.ValidFrom);
                builder.CloseElement();
                builder.OpenElement(90, "div");
                builder.AddAttribute(91, "class", "app-field");
                FieldLabel(builder, 92, "Dictionaries.ValidTo");
                DatePicker<DateOnly?>(builder, 93, vat.ValidTo, v => vat.ValidTo = v, () => vat.ValidTo);
                builder.CloseElement();
                builder.CloseElement();
                break;
        }

        // Order and Active are rendered for every entry type after the type-specific block, so
        // they always sit at the bottom.
        builder.OpenElement(100, "div");
        builder.AddAttribute(101, "class", "app-form-columns");
        builder.OpenElement(102, "div");
        builder.AddAttribute(103, "class", "app-field");
        FieldLabel(builder, 104, "Company.Order");
        // Unlike the other integer boxes, Order has no minimum or maximum.
        IntBox(builder, 105, _entry.Order, v => _entry!.Order = v, () => _entry!.Order);
        builder.CloseElement();
        builder.OpenElement(106, "div");
        builder.AddAttribute(107, "class", "app-field");
        // An empty label keeps the checkbox level with the Order field beside it.
        builder.AddMarkupContent(108, "<label class=\"app-label\">&nbsp;</label>");
        CheckBox(builder, 109, "Common.Active", _entry.IsActive, v => _entry!.IsActive = v, () => _entry!.IsActive);
        builder.CloseElement();
        builder.CloseElement();
        // The inactive hint follows the checkbox as it is toggled, because each change re-renders
        // the dialog.
        if (!_entry.IsActive)
            Hint(builder, 110, "Dictionaries.InactiveHint");
    }

    private void EntryDialogFooter(RenderTreeBuilder builder)
    {
        DialogButton(builder, 0, "Common.Save", SaveAsync, "e-primary");
        builder.AddContent(1, " ");
        // Cancel only closes the dialog. The next Open replaces _entry, so the abandoned edits are
        // discarded.
        DialogButton(builder, 2, "Common.Cancel", () => { _open = false; return Task.CompletedTask; });
    }

    /// <summary>
    /// This resolves a localization key to a plain string for content and parameters.
    /// </summary>
    private string Loc(string key) => L[key];

    /// <summary>
    /// The hint is wrapped in a region so that it takes a single sequence slot in the caller. It
    /// defaults to a paragraph, and callers inside field blocks pass "div" instead.
    /// </summary>
    private void Hint(RenderTreeBuilder builder, int sequence, string key, string element = "p")
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, element);
        builder.AddAttribute(1, "class", "app-message");
        builder.AddContent(2, Loc(key));
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// The label gets a trailing " *" when required is true. Nothing else changes.
    /// </summary>
    private void FieldLabel(RenderTreeBuilder builder, int sequence, string key, bool required = false)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "label");
        builder.AddAttribute(1, "class", "app-label");
        builder.AddContent(2, Loc(key));
        if (required)
            builder.AddContent(3, " *");
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// This builds one TabItem with a localized TabHeader, and passes the tab's render method as
    /// its ContentTemplate.
    /// </summary>
    private void Tab(RenderTreeBuilder builder, int sequence, string headerKey, RenderFragment content)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<TabItem>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(header =>
        {
            header.OpenComponent<TabHeader>(0);
            header.AddComponentParameter(1, "Text", Loc(headerKey));
            header.CloseComponent();
        }));
        builder.AddAttribute(2, "ContentTemplate", content);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Every dictionary tab uses this one SimpleList setup. Its refresh is LoadAsync, which reloads
    /// all six dictionaries, not just the one on screen.
    /// </summary>
    private void DictionaryList<T>(RenderTreeBuilder builder, int sequence, IEnumerable<T> items, Func<T, bool> inactive,
        Func<T, string> searchText, IReadOnlyList<ListAction<T>> actions, string newKey, Action add, RenderFragment columns)
        where T : class
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<SimpleList<T>>(0);
        builder.AddComponentParameter(1, "Items", items);
        builder.AddComponentParameter(2, "Inactive", inactive);
        builder.AddComponentParameter(3, "OnRefresh", (Func<Task>)LoadAsync);
        builder.AddComponentParameter(4, "SearchText", searchText);
        builder.AddComponentParameter(5, "Actions", actions);
        // Each list gets a new one-button ribbon on every render.
        builder.AddComponentParameter(6, "RibbonActions", New(newKey, add));
        builder.AddAttribute(7, "Columns", columns);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// A null field means the column is not bound by name and draws only through its template.
    /// Width, alignment and template are added only when given, so the grid's defaults apply
    /// otherwise.
    /// </summary>
    private void Column(RenderTreeBuilder builder, int sequence, string? field, string headerKey, string? width = null,
        RenderFragment<object>? template = null, TextAlign? align = null)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<GridColumn>(0);
        if (field is not null)
            builder.AddComponentParameter(1, "Field", field);
        builder.AddComponentParameter(2, "HeaderText", Loc(headerKey));
        if (width is not null)
            builder.AddComponentParameter(3, "Width", width);
        if (align is { } textAlign)
            builder.AddComponentParameter(4, "TextAlign", textAlign);
        if (template is not null)
            builder.AddAttribute(5, "Template", template);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// This adapts a typed cell renderer to the grid's untyped context. The context is cast to T,
    /// so each Cell's T must match the row type of its list.
    /// </summary>
    private static RenderFragment<object> Cell<T>(Action<RenderTreeBuilder, T> render) =>
        context => builder => render(builder, (T)context);

    /// <summary>
    /// This renders a YesNoBadge for a boolean. It is used for the active flag and for EU
    /// membership.
    /// </summary>
    private static void Badge(RenderTreeBuilder builder, int sequence, bool value)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<YesNoBadge>(0);
        builder.AddComponentParameter(1, "Value", value);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Every dialog is modal and has a close icon. VisibleChanged calls setVisible, so a dialog
    /// closed by its icon also clears the page's flag.
    /// </summary>
    private void Dialog(RenderTreeBuilder builder, int sequence, string width, bool visible, Action<bool> setVisible,
        string header, RenderFragment content, RenderFragment footer)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<SfDialog>(0);
        builder.AddComponentParameter(1, "IsModal", true);
        builder.AddComponentParameter(2, "Width", width);
        builder.AddComponentParameter(3, "ShowCloseIcon", true);
        builder.AddComponentParameter(4, "Visible", visible);
        builder.AddComponentParameter(5, "VisibleChanged", EventCallback.Factory.Create<bool>(this, setVisible));
        builder.AddAttribute(6, "ChildContent", (RenderFragment)(dialog =>
        {
            dialog.OpenComponent<DialogTemplates>(0);
            // The header is captured as a string when the dialog renders and then shown as text.
            dialog.AddAttribute(1, "Header", (RenderFragment)(b => b.AddContent(0, header)));
            dialog.AddAttribute(2, "Content", content);
            dialog.AddAttribute(3, "FooterTemplate", footer);
            dialog.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// The click callback is created with this component as its receiver, so the page re-renders
    /// once an async handler such as SaveAsync finishes.
    /// </summary>
    private void DialogButton(RenderTreeBuilder builder, int sequence, string textKey, Func<Task> onClick, string? cssClass = null)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<SfButton>(0);
        if (cssClass is not null)
            builder.AddComponentParameter(1, "CssClass", cssClass);
        builder.AddComponentParameter(2, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(b => b.AddContent(0, Loc(textKey))));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Enabled and Placeholder are set only when given, and otherwise the component's own defaults
    /// apply. The name boxes pass no expression, so ValueExpression is set only when an expression
    /// is given.
    /// </summary>
    private void TextBox(RenderTreeBuilder builder, int sequence, string? value, Action<string> changed,
        Expression<Func<string>>? expression = null, bool? enabled = null, string? placeholderKey = null)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<SfTextBox>(0);
        if (enabled is { } isEnabled)
            builder.AddComponentParameter(1, "Enabled", isEnabled);
        if (placeholderKey is not null)
            builder.AddComponentParameter(2, "Placeholder", Loc(placeholderKey));
        builder.AddComponentParameter(3, "Value", value);
        builder.AddComponentParameter(4, "ValueChanged", EventCallback.Factory.Create<string>(this, changed));
        if (expression is not null)
            builder.AddComponentParameter(5, "ValueExpression", expression);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// The "n0" format shows whole numbers. Min and Max are added only when given, which is why
    /// Order has no limits.
    /// </summary>
    private void IntBox(RenderTreeBuilder builder, int sequence, int value, Action<int> changed, Expression<Func<int>> expression,
        int? min = null, int? max = null)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<Syncfusion.Blazor.Inputs.SfNumericTextBox<int>>(0);
        if (min is { } low)
            builder.AddComponentParameter(1, "Min", low);
        if (max is { } high)
            builder.AddComponentParameter(2, "Max", high);
        builder.AddComponentParameter(3, "Format", "n0");
        builder.AddComponentParameter(4, "Value", value);
        builder.AddComponentParameter(5, "ValueChanged", EventCallback.Factory.Create<int>(this, changed));
        builder.AddComponentParameter(6, "ValueExpression", expression);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// T is DateOnly for the EU start date and DateOnly? for the other dates, so the picker accepts
    /// an empty value only where the field is nullable.
    /// </summary>
    private void DatePicker<T>(RenderTreeBuilder builder, int sequence, T value, Action<T> changed, Expression<Func<T>> expression)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<Syncfusion.Blazor.Calendars.SfDatePicker<T>>(0);
        builder.AddComponentParameter(1, "Value", value);
        builder.AddComponentParameter(2, "ValueChanged", EventCallback.Factory.Create<T>(this, changed));
        builder.AddComponentParameter(3, "ValueExpression", expression);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// The checkbox label comes from a localization key. Checked, CheckedChanged and
    /// CheckedExpression follow the same binding pattern as the other inputs.
    /// </summary>
    private void CheckBox(RenderTreeBuilder builder, int sequence, string labelKey, bool value, Action<bool> changed,
        Expression<Func<bool>> expression)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<Syncfusion.Blazor.Buttons.SfCheckBox<bool>>(0);
        builder.AddComponentParameter(1, "Label", Loc(labelKey));
        builder.AddComponentParameter(2, "Checked", value);
        builder.AddComponentParameter(3, "CheckedChanged", EventCallback.Factory.Create<bool>(this, changed));
        builder.AddComponentParameter(4, "CheckedExpression", expression);
        builder.CloseComponent();
        builder.CloseRegion();
    }
}
