/*
 * Blazor page that shows one customer by Id and lets users with the sales.customers.manage
 * permission edit it: the main form, payer and recipient links, delivery addresses, contacts, and
 * tabs that host order, document, bank-account and extension-slot content. OnParametersSetAsync
 * works out the permission and which extension slots exist, picks the tab from the tab query
 * value, and calls LoadAsync only when Id changes. LoadAsync fills _customer, _model, _card and
 * the candidate list that the render tree reads. Each edit made directly on this page goes through
 * TryAsync to an endpoint under Base and, when it succeeds, calls LoadAsync again so the page
 * redraws from fresh server data. A JSON snapshot of _model, taken after each load and save, is
 * what HasChanges compares against.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Syncfusion.Blazor.Buttons;
using Syncfusion.Blazor.DropDowns;
using Syncfusion.Blazor.Inputs;
using Syncfusion.Blazor.Navigations;
using Syncfusion.Blazor.Popups;
using System.Text.Json;
using PrileNix.Contracts;
using PrileNix.Contracts.Api;
using PrileNix.Contracts.Client;
using PrileNix.Contracts.Client.Forms;
using PrileNix.Contracts.Client.Navigation;
using PrileNix.Contracts.Localization;
using PrileNix.Sales.Contracts;

namespace PrileNix.Sales.Client.Pages;

[Authorize(Policy = "Permission:sales.orders.view")]
[Route("/sales/customers/{Id:guid}")]
public partial class CustomerDetail : PluginComponentBase
{
    /// <summary>
    /// Per-user UI preference store. Only OpenInWindowsAsync uses it on this page, to record how
    /// sales.customer records should open.
    /// </summary>
    [Inject] private IUiState UiState { get; set; } = null!;

    /// <summary>
    /// Set by the component reference capture on the EditPageFrame in the data tab. It stays null
    /// until that frame has rendered, which is why SaveAsync calls MarkSaved through a
    /// null-conditional.
    /// </summary>
    private EditPageFrame? _frame;
    /// <summary>
    /// JSON of _model as last loaded or saved. It starts empty, and HasChanges treats an empty
    /// snapshot as nothing to compare against yet, so the form never reports changes before the
    /// first load finishes.
    /// </summary>
    private string _snapshot = "";

    /// <summary>
    /// Detects unsaved edits by serializing the bound model with the same ApiJson options as the
    /// snapshot and comparing the two strings. Users without manage permission always get false.
    /// Example: after a load the snapshot holds the customer as JSON; typing a new value into a
    /// form field changes _model, its serialization no longer matches, and the result stays true
    /// until SaveAsync or LoadAsync takes a new snapshot.
    /// </summary>
    private bool HasChanges() =>
        _canManage && _snapshot.Length > 0 &&
        JsonSerializer.Serialize(_model, ApiJson.Options) != _snapshot;

    /// <summary>
    /// Must run right after _model is replaced or successfully saved. Otherwise HasChanges would
    /// compare against stale JSON and report edits that are already on the server.
    /// </summary>
    private void TakeSnapshot() =>
        _snapshot = JsonSerializer.Serialize(_model, ApiJson.Options);

    /// <summary>
    /// Stores the value window under the open-as key for sales.customer in UI state, then shows a
    /// success notice. The customer record is untouched and the page does not reload.
    /// </summary>
    private async Task OpenInWindowsAsync()
    {
        await UiState.SetAsync(UiStateKeys.OpenAs("sales.customer"), "window");
        Notifier.Success(L["Common.Saved"]);
    }

    /// <summary>
    /// Route value from /sales/customers/{Id:guid}. The guid constraint keeps non-guid segments off
    /// this route. When Id changes while the page is open, _loadedId is what detects it.
    /// </summary>
    [Parameter]
    public Guid Id { get; set; }

    /// <summary>
    /// Customer as last returned by GET Base. It is null until the first load, which keeps the
    /// render on the loading message.
    /// </summary>
    private CustomerDto? _customer;
    /// <summary>
    /// Card data from GET Base/card: payer and recipient links, addresses, contacts, bank accounts,
    /// the open order total and the registry result. The render branch and the candidate filters
    /// dereference it, and both are reached only after it is set.
    /// </summary>
    private CustomerCardDto? _card;
    /// <summary>
    /// Editable copy of the customer, bound to the configurable form. LoadAsync rebuilds it from
    /// _customer every time, so any unsaved edits are dropped whenever the page reloads.
    /// </summary>
    private SaveCustomerRequest _model = new();
    /// <summary>
    /// Full customer list, fetched once for users who can manage. It is the source for
    /// PayerCandidates and RecipientCandidates. For other users it stays empty, and the dropdowns
    /// that read it are not rendered for them.
    /// </summary>
    private List<CustomerDto> _customers = new();
    /// <summary>
    /// Current dropdown choices for the add-recipient and set-payer controls. A null value disables
    /// the matching button, and each is reset to null after its save succeeds.
    /// </summary>
    private Guid? _newRecipient;
    private Guid? _newPayer;
    /// <summary>
    /// Result of the sales.customers.manage permission check, refreshed on every parameter set. It
    /// gates every edit button, the dialog triggers, HasChanges and the customer-list fetch.
    /// </summary>
    private bool _canManage;
    /// <summary>
    /// True when any registration targets the purchases slot name. It chooses between that slot and
    /// a no-purchases message inside the purchases tab, which is always present.
    /// </summary>
    private bool _hasPurchases;
    /// <summary>
    /// Full slot names of extension tabs, prefix included, sorted by Order and de-duplicated.
    /// TabKeys and the loop of extra TabItems both read this list, so the two stay in the same
    /// order.
    /// </summary>
    private List<string> _tabs = new();
    /// <summary>
    /// Turns on the optional settlements tab. It also shifts every later tab index in TabKeys up by
    /// one.
    /// </summary>
    private bool _hasSettlements;
    /// <summary>
    /// Zero-based index into TabKeys of the tab that SfTab shows.
    /// </summary>
    private int _selectedTab;
    /// <summary>
    /// Id the data was last loaded for. It lets OnParametersSetAsync skip a reload when only the
    /// tab query value changed.
    /// </summary>
    private Guid? _loadedId;

    /// <summary>
    /// Query value naming the selected tab by key, for example ?tab=contacts. A missing or unknown
    /// value falls back to the data tab, and OnTabChanged rewrites it as the user switches tabs.
    /// </summary>
    [SupplyParameterFromQuery(Name = "tab")]
    public string? Tab { get; set; }

    /// <summary>
    /// Keys in the exact order the TabItems are rendered, so an index from SfTab maps straight to a
    /// key; the list is rebuilt on every access. Extension tabs use their slot name minus the
    /// 19-character prefix. Example: with no settlements slot and one slot named
    /// sales.customer.tab.notes, the list is data, recipients, addresses, contacts, orders, sales,
    /// bank-accounts, notes, purchases. Index 7 is then notes and 8 is purchases, and adding a
    /// settlements slot moves them to 8 and 9.
    /// </summary>
    private List<string> TabKeys =>
    [
        "data", "recipients", "addresses", "contacts", "orders", "sales",
        "bank-accounts",
        .. _hasSettlements ? new[] { "settlements" } : Array.Empty<string>(),
        .. _tabs.Select(t => t["sales.customer.tab.".Length..]),
        "purchases"
    ];

    /// <summary>
    /// Keeps the URL in step with the selected tab. The index is stored first so the view follows
    /// even when no navigation happens. Navigation is skipped for an out-of-range index or when the
    /// query already names this key, and replace: true swaps the current history entry instead of
    /// adding one per click. The new query value re-runs OnParametersSetAsync, which finds the same
    /// index and, with Id unchanged, does not reload data.
    /// </summary>
    private void OnTabChanged(int index)
    {
        _selectedTab = index;
        // TabKeys builds a new list on each read, so it is read once here and reused for the
        // bounds check and the lookup.
        var keys = TabKeys;
        if (index >= 0 && index < keys.Count && keys[index] != Tab)
            Navigation.NavigateTo(Navigation.GetUriWithQueryParameter("tab", keys[index]), replace: true);
    }

    /// <summary>
    /// Extension slot registrations. OnParametersSetAsync reads their Slot names to decide which
    /// optional tabs exist. The default empty sequence leaves only the built-in tabs, with the
    /// purchases tab showing its fallback message.
    /// </summary>
    [Inject] private IEnumerable<SlotComponentDefinition> Slots { get; set; } = [];

    /// <summary>
    /// Root of every customer endpoint this page calls. Sub-resources such as /card, /payer,
    /// /recipients, /verify, /addresses and /contacts are appended to it.
    /// </summary>
    private string Base => $"api/sales/customers/{Id}";

    /// <summary>
    /// Parameters handed to the settlements, extension-tab and purchases slots. A new dictionary is
    /// built on each access, so each slot receives its own instance carrying the current Id.
    /// </summary>
    private Dictionary<string, object?> SlotParameters => new()
    {
        ["CustomerId"] = Id
    };

    /// <summary>
    /// Parameters for the registry slot beside the VAT status. Besides the customer Id it passes an
    /// OnChanged callback bound to LoadAsync, so the slot's component can make this page fetch the
    /// customer and card again after it changes something.
    /// </summary>
    private Dictionary<string, object?> RegistryParameters => new()
    {
        ["CustomerId"] = Id,
        ["OnChanged"] = EventCallback.Factory.Create(this, LoadAsync)
    };

    /// <summary>
    /// Customers offered as payer. A candidate must not be this customer, must be active, must
    /// carry the Recipient role flag, must have no payer of its own, and must not be one this
    /// customer already pays for. The last two tests mean a chosen payer never has a payer itself,
    /// and two customers cannot each pay for the other. Example: if this customer pays for B, B is
    /// left out even when it passes every other test. The null-forgiving read of _card requires a
    /// completed load.
    /// </summary>
    private IEnumerable<CustomerDto> PayerCandidates =>
        _customers.Where(c => c.Id != Id && c.IsActive
            && c.Roles.HasFlag(CustomerRoles.Recipient)
            && !c.PayerId.HasValue
            && _card!.PayerOf.All(p => p.Id != c.Id));

    /// <summary>
    /// Customers that can be added as recipients: active, carrying the Recipient role flag, not
    /// this customer, and not already in the card's recipient list. The last test keeps an existing
    /// recipient out of the picker, so it cannot be added twice from here.
    /// </summary>
    private IEnumerable<CustomerDto> RecipientCandidates =>
        _customers.Where(c => c.Id != Id && c.IsActive && c.Roles.HasFlag(CustomerRoles.Recipient)
            && _card!.Recipients.All(r => r.Id != c.Id));

    /// <summary>
    /// Sets or clears the payer with a single PUT; passing null removes the payer, which is what
    /// the remove button does. The dropdown choice is cleared and the page reloaded only when
    /// TryAsync reports success. On failure the choice stays, so the user can try again.
    /// </summary>
    private async Task SetPayerAsync(Guid? payerId)
    {
        if (await TryAsync(() => Api.PutAsync($"{Base}/payer", new SetPayerRequest { PayerId = payerId }), "Common.Saved"))
        {
            _newPayer = null;
            await LoadAsync();
        }
    }

    /// <summary>
    /// Runs on first render and again whenever Id or the tab query value changes, and recomputes
    /// permission and slot state each time. The order matters: _hasSettlements and _tabs must be
    /// set before TabKeys is read, and _canManage before LoadAsync, which uses it to decide whether
    /// to fetch the customer list.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        _canManage = await HasPermissionAsync("sales.customers.manage");
        // Slot presence is checked by exact name, and any number of registrations for a name
        // counts as present.
        _hasPurchases = Slots.Any(s => s.Slot == "sales.customer.purchases");
        _hasSettlements = Slots.Any(s => s.Slot == "sales.customer.settlements");
        // The prefix match is ordinal, so case must match exactly. Distinct runs on slot names, so
        // a name registered more than once still yields one tab.
        _tabs = Slots.Where(s => s.Slot.StartsWith("sales.customer.tab.", StringComparison.Ordinal))
            .OrderBy(s => s.Order).Select(s => s.Slot).Distinct().ToList();
        // Example: Tab = contacts gives index 3. A missing Tab becomes an empty string, and
        // IndexOf returns -1 for it just as for an unknown key; both map to 0, the data tab.
        var index = TabKeys.IndexOf(Tab ?? "");
        _selectedTab = index < 0 ? 0 : index;
        // Reload only for a new Id. Links to a payer, recipient or paid-for customer point back at
        // this route, so the component can be reused with a different Id, and this check is what
        // makes it fetch the new customer.
        if (_loadedId != Id)
        {
            _loadedId = Id;
            await LoadAsync();
        }
    }

    /// <summary>
    /// Fetches everything the page shows, wrapped in TryAsync, the helper the edit methods also
    /// use. _model and its snapshot are rebuilt from the fresh customer before the card is
    /// requested, so every reload discards unsaved form edits. The customer list is fetched only
    /// for managers and only while it is still empty, so later reloads reuse the first copy.
    /// </summary>
    private Task LoadAsync() => TryAsync(async () =>
    {
        _customer = await Api.GetAsync<CustomerDto>(Base);
        // SaveCustomerRequest.From builds the editable request from the DTO. The null-forgiving
        // operator assumes GET returned a customer.
        _model = SaveCustomerRequest.From(_customer!);
        TakeSnapshot();
        // The card is a separate request. It is what the related lists, tab counts, open order
        // total and registry block are drawn from.
        _card = await Api.GetAsync<CustomerCardDto>($"{Base}/card");
        // Count == 0 doubles as the not-yet-loaded check. If the server returns an empty list, the
        // next reload asks again.
        if (_canManage && _customers.Count == 0)
            _customers = await Api.GetAsync<List<CustomerDto>>("api/sales/customers");
    });

    /// <summary>
    /// Posts an empty JSON object to the verify endpoint. On success the page reloads, so the
    /// verification badge and Verify button reflect the server's new state.
    /// </summary>
    private async Task VerifyAsync()
    {
        if (await TryAsync(() => Api.PostAsync($"{Base}/verify", new object()), "Common.Saved"))
            await LoadAsync();
    }

    /// <summary>
    /// Sends the whole _model with PUT. On success the snapshot is taken and the frame marked saved
    /// before the reload, so HasChanges is already false while LoadAsync awaits; LoadAsync then
    /// rebuilds _model from the server copy and snapshots it again. On failure nothing is reset,
    /// and the edits stay in the form.
    /// </summary>
    private async Task SaveAsync()
    {
        if (await TryAsync(() => Api.PutAsync(Base, _model), "Common.Saved"))
        {
            TakeSnapshot();
            _frame?.MarkSaved();
            await LoadAsync();
        }
    }

    /// <summary>
    /// Replaces the whole recipient list with one PUT. Callers pass the current ids plus one new id
    /// to add, or all but one id to remove. ToList runs inside the request lambda, so a deferred
    /// query over _card.Recipients is read when the request is built, before the reload replaces
    /// _card.
    /// </summary>
    private async Task SetRecipientsAsync(IEnumerable<Guid> ids)
    {
        if (await TryAsync(() => Api.PutAsync($"{Base}/recipients",
            new SetRecipientsRequest { RecipientIds = ids.ToList() }), "Common.Saved"))
        {
            _newRecipient = null;
            await LoadAsync();
        }
    }

    /// <summary>
    /// Id of the address being edited, or null for a new one. SaveAddressAsync picks PUT or POST
    /// from it.
    /// </summary>
    private Guid? _addressId;
    /// <summary>
    /// Bound two-way to the address dialog's Visible, so the close icon and Cancel both reset it.
    /// </summary>
    private bool _addressOpen;
    /// <summary>
    /// Working copy bound to the address form. Each EditAddress call replaces it with a new object.
    /// </summary>
    private SaveDeliveryAddressRequest _address = new();

    /// <summary>
    /// Prepares the address dialog and opens it. A new address starts with the customer's name and
    /// is marked default only when the customer has no addresses yet: 0 addresses gives true, 2
    /// gives false. An existing address is copied field by field into a fresh request, so typing in
    /// the dialog does not change the row in the table, and Cancel leaves that row as it was. It
    /// reads _customer and _card, which the buttons that call it only exist after.
    /// </summary>
    private void EditAddress(DeliveryAddressDto? address)
    {
        _addressId = address?.Id;
        _address = address is null
            ? new SaveDeliveryAddressRequest
            {
                Name = _customer!.Name,
                IsDefault = _card!.DeliveryAddresses.Count == 0
            }
            : new SaveDeliveryAddressRequest
            {
                Name = address.Name,
                Street = address.Street,
                PostalCode = address.PostalCode,
                City = address.City,
                Country = address.Country,
                Note = address.Note,
                IsDefault = address.IsDefault
            };
        _addressOpen = true;
    }

    private async Task SaveAddressAsync()
    {
        // The create-or-update choice is made inside the lambda, so it uses _addressId as it is at
        // the moment the user submits.
        if (await TryAsync(() => _addressId is { } id
            ? Api.PutAsync($"{Base}/addresses/{id}", _address)
            : Api.PostAsync($"{Base}/addresses", _address), "Common.Saved"))
        {
            // The dialog closes only after a successful save. A rejected save keeps the user's
            // input in the open dialog for correction.
            _addressOpen = false;
            await LoadAsync();
        }
    }

    /// <summary>
    /// Contact dialog state, in the same pattern as the address fields: a null id means create, the
    /// flag is bound to the dialog's visibility, and _contact is the form's working copy.
    /// </summary>
    private Guid? _contactId;
    private bool _contactOpen;
    private SaveCustomerContactRequest _contact = new();

    /// <summary>
    /// Opens the contact dialog. A new contact starts blank; an existing one is copied into a fresh
    /// request, so edits stay off the displayed row until saved.
    /// </summary>
    private void EditContact(CustomerContactDto? contact)
    {
        _contactId = contact?.Id;
        _contact = contact is null
            ? new SaveCustomerContactRequest()
            : new SaveCustomerContactRequest
            {
                Name = contact.Name,
                Position = contact.Position,
                Email = contact.Email,
                Phone = contact.Phone,
                Note = contact.Note
            };
        _contactOpen = true;
    }

    /// <summary>
    /// Same create-or-update choice as SaveAddressAsync, keyed on _contactId. The dialog closes and
    /// the page reloads only after a successful call.
    /// </summary>
    private async Task SaveContactAsync()
    {
        if (await TryAsync(() => _contactId is { } id
            ? Api.PutAsync($"{Base}/contacts/{id}", _contact)
            : Api.PostAsync($"{Base}/contacts", _contact), "Common.Saved"))
        {
            _contactOpen = false;
            await LoadAsync();
        }
    }

    /// <summary>
    /// Deletes a sub-resource given by its path relative to Base, such as addresses/{id} or
    /// contacts/{id}, and reloads on success. It passes a different message key from the save
    /// methods.
    /// </summary>
    private async Task DeleteAsync(string path)
    {
        if (await TryAsync(() => Api.DeleteAsync($"{Base}/{path}"), "Common.Deleted"))
            await LoadAsync();
    }

    /// <summary>
    /// Used by OnTabChanged to rewrite the tab query value in the current URI.
    /// </summary>
    [Inject] private NavigationManager Navigation { get; set; } = null!;

    /// <summary>
    /// Builds the page markup. The integer passed with each frame is its sequence number; Blazor's
    /// diff matches frames by these numbers, so each must stay fixed for its position, and a loop
    /// reuses the same numbers on every pass. Until both _customer and _card are set, only the page
    /// title and a loading message are drawn, which is why the rest of the tree can dereference
    /// them directly.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // Browser title: the customer's name once loaded, otherwise the text for the
        // Sales.Customer key.
        __builder.OpenComponent<Microsoft.AspNetCore.Components.Web.PageTitle>(0);
        __builder.AddAttribute(1, "ChildContent", (RenderFragment)((__builder2) => {
            __builder2.AddContent(2, _customer?.Name ?? (string)L["Sales.Customer"]);
        }));
        __builder.CloseComponent();
        if (_customer is null || _card is null)
        {
            __builder.OpenElement(3, "p");
            __builder.AddAttribute(4, "class", "app-message");
            __builder.AddContent(5, (string)L["Common.Loading"]);
            __builder.CloseElement();
        }
        else
        {
            // Header: back link, name, type badge, one badge per role, and the inactive and
            // verification badges when they apply.
            __builder.OpenElement(6, "div");
            __builder.AddAttribute(7, "class", "app-page-header");
            __builder.OpenElement(8, "div");
            // BackLink receives the customer list route and its title as the fallback target and
            // text.
            __builder.OpenComponent<BackLink>(9);
            __builder.AddComponentParameter(10, "FallbackHref", "sales/customers");
            __builder.AddComponentParameter(11, "FallbackText", (string)L["Sales.Customers"]);
            __builder.CloseComponent();
            __builder.AddMarkupContent(12, "\n        ");
            __builder.OpenElement(13, "h1");
            __builder.AddContent(14, _customer.Name);
            __builder.CloseElement();
            __builder.AddMarkupContent(15, "\n        ");
            __builder.OpenElement(16, "span");
            __builder.AddAttribute(17, "class", "app-badge");
            __builder.AddContent(18, L.Enum(_customer.Type));
            __builder.CloseElement();
            // Roles splits the flags value into single roles and leaves out None and All, so a
            // customer holding two role flags gets two green badges.
            foreach (var role in Roles(_customer.Roles))
            {
                __builder.OpenElement(19, "span");
                __builder.AddAttribute(20, "class", "app-badge app-badge-success");
                __builder.AddContent(21, L.Enum(role));
                __builder.CloseElement();
            }
            if (!_customer.IsActive)
            {
                __builder.OpenElement(22, "span");
                __builder.AddAttribute(23, "class", "app-badge app-badge-danger");
                __builder.AddContent(24, (string)L["Common.Inactive"]);
                __builder.CloseElement();
            }
            // The verification badge carries a hover hint from the ToVerify key in its title
            // attribute.
            if (_customer.RequiresVerification)
            {
                __builder.OpenElement(25, "span");
                __builder.AddAttribute(26, "class", "app-badge app-badge-warning");
                __builder.AddAttribute(27, "title", (string)L["Sales.Customer.ToVerify"]);
                __builder.AddContent(28, (string)L["Sales.Customer.RequiresVerification"]);
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.AddMarkupContent(29, "\n    ");
            __builder.OpenElement(30, "div");
            __builder.AddAttribute(31, "class", "app-actions");
            // Verify appears only when the customer needs verification and the user can manage.
            // The second button, shown to managers, stores the open-as-window preference.
            if (_customer.RequiresVerification && _canManage)
            {
                __builder.OpenComponent<SfButton>(32);
                __builder.AddComponentParameter(33, "CssClass", "e-small");
                __builder.AddComponentParameter(34, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, VerifyAsync));
                __builder.AddAttribute(35, "ChildContent", (RenderFragment)((__builder2) => {
                    __builder2.AddContent(36, (string)L["Sales.Customer.Verify"]);
                }));
                __builder.CloseComponent();
            }
            if (_canManage)
            {
                __builder.OpenComponent<SfButton>(37);
                __builder.AddComponentParameter(38, "CssClass", "e-flat e-small");
                __builder.AddComponentParameter(39, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenInWindowsAsync));
                __builder.AddAttribute(40, "ChildContent", (RenderFragment)((__builder2) => {
                    __builder2.AddContent(41, (string)L["Dialog.OpenAsWindow"]);
                }));
                __builder.CloseComponent();
            }
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(42, "\n\n");
            // Summary of the commercial terms from _customer, plus the open order total and VAT
            // result from _card.
            __builder.OpenElement(43, "div");
            __builder.AddAttribute(44, "class", "app-summary");
            __builder.OpenElement(45, "div");
            __builder.OpenElement(46, "span");
            __builder.AddAttribute(47, "class", "app-label");
            __builder.AddContent(48, (string)L["Sales.Customer.PaymentMethod"]);
            __builder.CloseElement();
            // The payment method code is shown through DictionaryName, looked up in the
            // payment-methods dictionary, instead of as the raw code.
            __builder.OpenComponent<DictionaryName>(49);
            __builder.AddComponentParameter(50, "Dictionary", "payment-methods");
            __builder.AddComponentParameter(51, "Code", _customer.PaymentMethod);
            __builder.CloseComponent();
            __builder.CloseElement();
            __builder.AddMarkupContent(52, "\n    ");
            __builder.OpenElement(53, "div");
            __builder.OpenElement(54, "span");
            __builder.AddAttribute(55, "class", "app-label");
            __builder.AddContent(56, (string)L["Sales.Customer.PaymentTermDays"]);
            __builder.CloseElement();
            // Payment term days are rendered as the plain number next to their label.
            __builder.AddContent(57, _customer.PaymentTermDays);
            __builder.CloseElement();
            __builder.AddMarkupContent(58, "\n    ");
            __builder.OpenElement(59, "div");
            __builder.OpenElement(60, "span");
            __builder.AddAttribute(61, "class", "app-label");
            __builder.AddContent(62, (string)L["Sales.Customer.DiscountPercent"]);
            __builder.CloseElement();
            // The format 0.## drops trailing zeros, so 12.5 shows as 12.5% and 10 shows as 10%.
            __builder.AddContent(63, _customer.DiscountPercent.ToString("0.##"));
            __builder.AddContent(64, "%");
            __builder.CloseElement();
            __builder.AddMarkupContent(65, "\n    ");
            __builder.OpenElement(66, "div");
            __builder.OpenElement(67, "span");
            __builder.AddAttribute(68, "class", "app-label");
            __builder.AddContent(69, (string)L["Sales.Customer.CreditLimit"]);
            __builder.CloseElement();
            // N2 gives two decimals with group separators in the current culture, for example
            // 15000 as 15,000.00 under en-US. A null limit shows the no-limit text instead.
            __builder.AddContent(70, _customer.CreditLimit?.ToString("N2") ?? (string)L["Sales.Customer.NoLimit"]);
            __builder.CloseElement();
            // The currency row appears only when the customer has a currency set.
            if (_customer.Currency is { } c)
            {
                __builder.OpenElement(71, "div");
                __builder.OpenElement(72, "span");
                __builder.AddAttribute(73, "class", "app-label");
                __builder.AddContent(74, (string)L["Sales.Customer.Currency"]);
                __builder.CloseElement();
                __builder.AddContent(75, c);
                __builder.CloseElement();
            }
            __builder.OpenElement(76, "div");
            __builder.OpenElement(77, "span");
            __builder.AddAttribute(78, "class", "app-label");
            __builder.AddContent(79, (string)L["Sales.Customer.OpenOrders"]);
            __builder.CloseElement();
            __builder.AddMarkupContent(80, "\n        ");
            __builder.OpenElement(81, "span");
            // The open order total gets app-error only when a limit exists and the total is
            // strictly above it. A limit of 10,000 with a total of 12,500.00 is flagged, a total
            // equal to the limit is not, and a customer with no limit is never flagged.
            __builder.AddAttribute(82, "class", _customer.CreditLimit is { } limit && _card.OpenOrdersGross > limit ? "app-error" : "");
            __builder.AddContent(83, _card.OpenOrdersGross.ToString("N2"));
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(84, "\n    ");
            __builder.OpenElement(85, "div");
            __builder.OpenElement(86, "span");
            __builder.AddAttribute(87, "class", "app-label");
            __builder.AddContent(88, (string)L["Sales.Customer.VatStatus"]);
            __builder.CloseElement();
            // VAT block. A status badge is drawn only when a registry result exists and its status
            // is not NotChecked; otherwise the not-checked message takes its place.
            var registry = _card.Registry;
            if (registry is not null && registry.VatStatus != CustomerVatStatus.NotChecked)
            {
                __builder.OpenElement(89, "span");
                // Active and Exempt get the success style, and every other checked status gets the
                // danger style. The registry request id goes into the title attribute as a hover
                // hint.
                __builder.AddAttribute(90, "class", registry.VatStatus is CustomerVatStatus.Active or CustomerVatStatus.Exempt ? "app-badge app-badge-success" : "app-badge app-badge-danger");
                __builder.AddAttribute(91, "title", registry.RequestId);
                // The text key is built from the enum member name; for example Active gives
                // Enum.CustomerVatStatus.Active, so renaming a member needs a matching text entry.
                __builder.AddContent(92, (string)L["Enum.CustomerVatStatus." + registry.VatStatus.ToString() + ""]);
                __builder.CloseElement();
                __builder.AddMarkupContent(93, "\n            ");
                __builder.OpenElement(94, "span");
                __builder.AddAttribute(95, "class", "app-message");
                // The check time is converted to local time and shown as a short date. A null
                // CheckedAt leaves the span empty.
                __builder.AddContent(96, registry.CheckedAt?.ToLocalTime().ToString("d"));
                __builder.CloseElement();
                // Each registry identifier is added only when present, with a separator dot in
                // front of its label.
                if (registry.Regon is { } rg)
                {
                    __builder.OpenElement(97, "span");
                    __builder.AddMarkupContent(98, " · REGON ");
                    __builder.AddContent(99, rg);
                    __builder.CloseElement();
                }
                if (registry.Krs is { } krs)
                {
                    __builder.OpenElement(100, "span");
                    __builder.AddMarkupContent(101, " · KRS ");
                    __builder.AddContent(102, krs);
                    __builder.CloseElement();
                }
            }
            else
            {
                __builder.OpenElement(103, "span");
                __builder.AddAttribute(104, "class", "app-message");
                __builder.AddContent(105, (string)L["Sales.Customer.VatNotChecked"]);
                __builder.CloseElement();
            }
            // The registry slot is rendered in the VAT row whatever the status, with
            // RegistryParameters, so it can trigger LoadAsync.
            __builder.OpenComponent<ExtensionSlot>(106);
            __builder.AddComponentParameter(107, "Name", "sales.customer.registry");
            __builder.AddComponentParameter(108, "Parameters", (object)RegistryParameters);
            __builder.CloseComponent();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(109, "\n\n");
            // Tab strip. SelectedItem comes from _selectedTab and changes go to OnTabChanged. The
            // TabItems below must keep the order of TabKeys, or the key in the URL and the visible
            // tab drift apart.
            __builder.OpenComponent<SfTab>(110);
            __builder.AddComponentParameter(111, "SelectedItem", _selectedTab);
            __builder.AddComponentParameter(112, "SelectedItemChanged", EventCallback.Factory.Create<int>(this, OnTabChanged));
            __builder.AddAttribute(113, "ChildContent", (RenderFragment)((__builder2) => {
                __builder2.OpenComponent<TabItems>(114);
                __builder2.AddAttribute(115, "ChildContent", (RenderFragment)((__builder3) => {
                    __builder3.OpenComponent<TabItem>(116);
                    __builder3.AddAttribute(117, "ChildContent", (RenderFragment)((__builder4) => {
                        __builder4.OpenComponent<TabHeader>(118);
                        __builder4.AddComponentParameter(119, "Text", (string)L["Sales.Card.Data"]);
                        __builder4.CloseComponent();
                    }));
                    __builder3.AddAttribute(120, "ContentTemplate", (RenderFragment)((__builder4) => {
                        // Data tab. The frame receives HasChanges as a callback and is captured
                        // into _frame so SaveAsync can call MarkSaved.
                        __builder4.OpenComponent<EditPageFrame>(121);
                        __builder4.AddComponentParameter(122, "HasChanges", (Func<bool>)HasChanges);
                        __builder4.AddAttribute(123, "ChildContent", (RenderFragment)((__builder5) => {
                            // ConfigurableForm edits _model under the form key sales.customer, and
                            // a valid submit calls SaveAsync. The submit button is rendered only
                            // for managers.
                            __builder5.OpenComponent<ConfigurableForm<SaveCustomerRequest>>(124);
                            __builder5.AddComponentParameter(125, "FormKey", "sales.customer");
                            __builder5.AddComponentParameter(126, "Model", _model);
                            __builder5.AddComponentParameter(127, "OnValidSubmit", EventCallback.Factory.Create(this, SaveAsync));
                            __builder5.AddAttribute(128, "Buttons", (RenderFragment)((__builder6) => {
                                if (_canManage)
                                {
                                    __builder6.OpenComponent<SfButton>(129);
                                    __builder6.AddComponentParameter(130, "CssClass", "e-primary");
                                    __builder6.AddComponentParameter(131, "type", "submit");
                                    __builder6.AddAttribute(132, "ChildContent", (RenderFragment)((__builder7) => {
                                        __builder7.AddContent(133, (string)L["Common.Save"]);
                                    }));
                                    __builder6.CloseComponent();
                                }
                            }));
                            __builder5.CloseComponent();
                        }));
                        __builder4.AddComponentReferenceCapture(134, (__value) => {
                            _frame = (EditPageFrame)__value;
                        }
                        );
                        __builder4.CloseComponent();
                    }));
                    __builder3.CloseComponent();
                    __builder3.AddMarkupContent(135, "\n\n        ");
                    __builder3.OpenComponent<TabItem>(136);
                    __builder3.AddAttribute(137, "ChildContent", (RenderFragment)((__builder4) => {
                        __builder4.OpenComponent<TabHeader>(138);
                        // The header shows the recipient count from the card, which every reload
                        // refreshes.
                        __builder4.AddComponentParameter(139, "Text", $"{L["Sales.Card.RecipientsAndPayer"]} ({_card.Recipients.Count})");
                        __builder4.CloseComponent();
                    }));
                    __builder3.AddAttribute(140, "ContentTemplate", (RenderFragment)((__builder4) => {
                        __builder4.OpenElement(141, "h3");
                        __builder4.AddContent(142, (string)L["Sales.Card.Payer"]);
                        __builder4.CloseElement();
                        __builder4.AddMarkupContent(143, "\n                ");
                        __builder4.OpenElement(144, "p");
                        __builder4.AddAttribute(145, "class", "app-message");
                        __builder4.AddContent(146, (string)L["Sales.Card.PayerHint"]);
                        __builder4.CloseElement();
                        __builder4.AddMarkupContent(147, "\n                ");
                        __builder4.OpenElement(148, "div");
                        __builder4.AddAttribute(149, "class", "app-toolbar");
                        // The payer link points to this page's own route, so clicking it reuses
                        // this component with a new Id and OnParametersSetAsync reloads.
                        if (_card.Payer is var payer && (payer is not null))
                        {
                            __builder4.OpenComponent<InternalLink>(150);
                            __builder4.AddComponentParameter(151, "Href", $"sales/customers/{payer.Id}");
                            __builder4.AddAttribute(152, "ChildContent", (RenderFragment)((__builder5) => {
                                __builder5.AddContent(153, payer.Name);
                            }));
                            __builder4.CloseComponent();
                            __builder4.AddMarkupContent(154, "\n                        ");
                            __builder4.OpenElement(155, "span");
                            __builder4.AddAttribute(156, "class", "app-message");
                            __builder4.AddContent(157, payer.City);
                            __builder4.CloseElement();
                        }
                        else
                        {
                            __builder4.OpenElement(158, "span");
                            __builder4.AddAttribute(159, "class", "app-message");
                            __builder4.AddContent(160, (string)L["Sales.Card.NoPayer"]);
                            __builder4.CloseElement();
                        }
                        if (_canManage)
                        {
                            // Payer picker over PayerCandidates, showing Label and using Id as its
                            // value, with contains filtering. Its value is bound two-way to
                            // _newPayer, and the clear button puts it back to null, which disables
                            // Save.
                            __builder4.OpenComponent<SfDropDownList<Guid?, CustomerDto>>(161);
                            __builder4.AddComponentParameter(162, "DataSource", PayerCandidates);
                            __builder4.AddComponentParameter(163, "AllowFiltering", true);
                            __builder4.AddComponentParameter(164, "FilterType", (Syncfusion.Blazor.DropDowns.FilterType?)Syncfusion.Blazor.DropDowns.FilterType.Contains);
                            __builder4.AddComponentParameter(165, "Placeholder", L["Sales.Card.ChoosePayer"].Value);
                            __builder4.AddComponentParameter(166, "Width", "320px");
                            __builder4.AddComponentParameter(167, "ShowClearButton", true);
                            __builder4.AddComponentParameter(168, "Value", _newPayer);
                            __builder4.AddComponentParameter(169, "ValueChanged", EventCallback.Factory.Create<Guid?>(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => _newPayer = __value, _newPayer)));
                            __builder4.AddComponentParameter(170, "ValueExpression", (System.Linq.Expressions.Expression<Func<System.Guid?>>)(() => _newPayer));
                            __builder4.AddAttribute(171, "ChildContent", (RenderFragment)((__builder5) => {
                                __builder5.OpenComponent<DropDownListFieldSettings>(172);
                                __builder5.AddComponentParameter(173, "Value", "Id");
                                __builder5.AddComponentParameter(174, "Text", "Label");
                                __builder5.CloseComponent();
                            }));
                            __builder4.CloseComponent();
                            __builder4.AddMarkupContent(175, "\n                        ");
                            __builder4.OpenComponent<SfButton>(176);
                            // Save stays disabled until a payer is picked, so SetPayerAsync never
                            // receives null from this button; only the remove button sends null.
                            __builder4.AddComponentParameter(177, "Disabled", !_newPayer.HasValue);
                            __builder4.AddComponentParameter(178, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetPayerAsync(_newPayer)));
                            __builder4.AddAttribute(179, "ChildContent", (RenderFragment)((__builder5) => {
                                __builder5.AddContent(180, (string)L["Common.Save"]);
                            }));
                            __builder4.CloseComponent();
                            // Remove payer sends null and is shown only while a payer is set.
                            if (_card.Payer is not null)
                            {
                                __builder4.OpenComponent<SfButton>(181);
                                __builder4.AddComponentParameter(182, "CssClass", "e-flat");
                                __builder4.AddComponentParameter(183, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetPayerAsync(null)));
                                __builder4.AddAttribute(184, "ChildContent", (RenderFragment)((__builder5) => {
                                    __builder5.AddContent(185, (string)L["Sales.Card.RemovePayer"]);
                                }));
                                __builder4.CloseComponent();
                            }
                        }
                        __builder4.CloseElement();
                        // Lists the customers this one pays for, each linking to its own page; the
                        // paragraph is omitted when there are none.
                        if (_card.PayerOf.Count > 0)
                        {
                            __builder4.OpenElement(186, "p");
                            __builder4.AddAttribute(187, "class", "app-message");
                            __builder4.AddContent(188, (string)L["Sales.Card.PayerOf"]);
                            __builder4.AddMarkupContent(189, ":\n");
                            foreach (var paid in _card.PayerOf)
                            {
                                __builder4.OpenComponent<InternalLink>(190);
                                __builder4.AddComponentParameter(191, "Href", $"sales/customers/{paid.Id}");
                                __builder4.AddAttribute(192, "ChildContent", (RenderFragment)((__builder5) => {
                                    __builder5.AddContent(193, paid.Name);
                                }));
                                __builder4.CloseComponent();
                            }
                            __builder4.CloseElement();
                        }
                        __builder4.OpenElement(194, "h3");
                        __builder4.AddContent(195, (string)L["Sales.Card.Recipients"]);
                        __builder4.CloseElement();
                        __builder4.AddMarkupContent(196, "\n                ");
                        __builder4.OpenElement(197, "p");
                        __builder4.AddAttribute(198, "class", "app-message");
                        __builder4.AddContent(199, (string)L["Sales.Card.RecipientsHint"]);
                        __builder4.CloseElement();
                        __builder4.AddMarkupContent(200, "\n                ");
                        __builder4.OpenElement(201, "table");
                        __builder4.AddAttribute(202, "class", "app-lines");
                        __builder4.OpenElement(203, "tbody");
                        // One row per recipient. The delete button sends every current recipient
                        // id except this row's. The lambda captures the loop variable, which C#
                        // makes a fresh variable on each iteration, so each button removes its own
                        // row.
                        foreach (var recipient in _card.Recipients)
                        {
                            __builder4.OpenElement(204, "tr");
                            __builder4.OpenElement(205, "td");
                            __builder4.OpenElement(206, "a");
                            __builder4.AddAttribute(207, "href", $"sales/customers/{recipient.Id}");
                            __builder4.AddContent(208, recipient.Name);
                            __builder4.CloseElement();
                            __builder4.CloseElement();
                            __builder4.AddMarkupContent(209, "\n                                ");
                            __builder4.OpenElement(210, "td");
                            __builder4.AddContent(211, recipient.City);
                            __builder4.CloseElement();
                            __builder4.AddMarkupContent(212, "\n                                ");
                            __builder4.OpenElement(213, "td");
                            __builder4.AddAttribute(214, "class", "app-actions");
                            if (_canManage)
                            {
                                __builder4.OpenComponent<SfButton>(215);
                                __builder4.AddComponentParameter(216, "CssClass", "e-small e-flat");
                                __builder4.AddComponentParameter(217, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetRecipientsAsync(_card!.Recipients.Where(r => r.Id != recipient.Id).Select(r => r.Id))));
                                __builder4.AddAttribute(218, "ChildContent", (RenderFragment)((__builder5) => {
                                    __builder5.AddContent(219, (string)L["Common.Delete"]);
                                }));
                                __builder4.CloseComponent();
                            }
                            __builder4.CloseElement();
                            __builder4.CloseElement();
                        }
                        __builder4.CloseElement();
                        __builder4.CloseElement();
                        // Add-recipient controls, for managers only. The picker uses
                        // RecipientCandidates and binds to _newRecipient the same way the payer
                        // picker binds to _newPayer.
                        if (_canManage)
                        {
                            __builder4.OpenElement(220, "div");
                            __builder4.AddAttribute(221, "class", "app-toolbar");
                            __builder4.OpenComponent<SfDropDownList<Guid?, CustomerDto>>(222);
                            __builder4.AddComponentParameter(223, "DataSource", RecipientCandidates);
                            __builder4.AddComponentParameter(224, "AllowFiltering", true);
                            __builder4.AddComponentParameter(225, "FilterType", (Syncfusion.Blazor.DropDowns.FilterType?)Syncfusion.Blazor.DropDowns.FilterType.Contains);
                            __builder4.AddComponentParameter(226, "Placeholder", L["Sales.Card.ChooseRecipient"].Value);
                            __builder4.AddComponentParameter(227, "Width", "320px");
                            __builder4.AddComponentParameter(228, "Value", _newRecipient);
                            __builder4.AddComponentParameter(229, "ValueChanged", EventCallback.Factory.Create<Guid?>(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => _newRecipient = __value, _newRecipient)));
                            __builder4.AddComponentParameter(230, "ValueExpression", (System.Linq.Expressions.Expression<Func<System.Guid?>>)(() => _newRecipient));
                            __builder4.AddAttribute(231, "ChildContent", (RenderFragment)((__builder5) => {
                                __builder5.OpenComponent<DropDownListFieldSettings>(232);
                                __builder5.AddComponentParameter(233, "Value", "Id");
                                __builder5.AddComponentParameter(234, "Text", "Label");
                                __builder5.CloseComponent();
                            }));
                            __builder4.CloseComponent();
                            __builder4.AddMarkupContent(235, "\n                        ");
                            __builder4.OpenComponent<SfButton>(236);
                            __builder4.AddComponentParameter(237, "Disabled", !_newRecipient.HasValue);
                            // The chosen id is appended to the current ids. Add stays disabled
                            // while _newRecipient is null, so the .Value read here runs only after
                            // a customer has been picked.
                            __builder4.AddComponentParameter(238, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetRecipientsAsync(_card.Recipients.Select(r => r.Id).Append(_newRecipient!.Value))));
                            __builder4.AddAttribute(239, "ChildContent", (RenderFragment)((__builder5) => {
                                __builder5.AddContent(240, (string)L["Common.Add"]);
                            }));
                            __builder4.CloseComponent();
                            __builder4.CloseElement();
                        }
                    }));
                    __builder3.CloseComponent();
                    __builder3.AddMarkupContent(241, "\n\n        ");
                    __builder3.OpenComponent<TabItem>(242);
                    __builder3.AddAttribute(243, "ChildContent", (RenderFragment)((__builder4) => {
                        __builder4.OpenComponent<TabHeader>(244);
                        __builder4.AddComponentParameter(245, "Text", $"{L["Sales.Card.Addresses"]} ({_card.DeliveryAddresses.Count})");
                        __builder4.CloseComponent();
                    }));
                    __builder3.AddAttribute(246, "ContentTemplate", (RenderFragment)((__builder4) => {
                        // Addresses table. The default address gets a badge, and postal code, city
                        // and country are joined with spaces in one cell.
                        __builder4.OpenElement(247, "table");
                        __builder4.AddAttribute(248, "class", "app-lines");
                        __builder4.OpenElement(249, "thead");
                        __builder4.OpenElement(250, "tr");
                        __builder4.OpenElement(251, "th");
                        __builder4.AddContent(252, (string)L["Common.Name"]);
                        __builder4.CloseElement();
                        __builder4.OpenElement(253, "th");
                        __builder4.AddContent(254, (string)L["Sales.Customer.Street"]);
                        __builder4.CloseElement();
                        __builder4.OpenElement(255, "th");
                        __builder4.AddContent(256, (string)L["Sales.Customer.City"]);
                        __builder4.CloseElement();
                        __builder4.OpenElement(257, "th");
                        __builder4.AddContent(258, (string)L["Sales.Card.Note"]);
                        __builder4.CloseElement();
                        __builder4.AddMarkupContent(259, "<th></th>");
                        __builder4.CloseElement();
                        __builder4.CloseElement();
                        __builder4.AddMarkupContent(260, "\n                    ");
                        __builder4.OpenElement(261, "tbody");
                        foreach (var address in _card.DeliveryAddresses)
                        {
                            __builder4.OpenElement(262, "tr");
                            __builder4.OpenElement(263, "td");
                            __builder4.AddContent(264, address.Name);
                            if (address.IsDefault)
                            {
                                __builder4.OpenElement(265, "span");
                                __builder4.AddAttribute(266, "class", "app-badge app-badge-success");
                                __builder4.AddContent(267, (string)L["Sales.Card.Default"]);
                                __builder4.CloseElement();
                            }
                            __builder4.CloseElement();
                            __builder4.AddMarkupContent(268, "\n                                ");
                            __builder4.OpenElement(269, "td");
                            __builder4.AddContent(270, address.Street);
                            __builder4.CloseElement();
                            __builder4.AddMarkupContent(271, "\n                                ");
                            __builder4.OpenElement(272, "td");
                            __builder4.AddContent(273, address.PostalCode);
                            __builder4.AddContent(274, " ");
                            __builder4.AddContent(275, address.City);
                            __builder4.AddContent(276, " ");
                            __builder4.AddContent(277, address.Country);
                            __builder4.CloseElement();
                            __builder4.AddMarkupContent(278, "\n                                ");
                            __builder4.OpenElement(279, "td");
                            __builder4.AddContent(280, address.Note);
                            __builder4.CloseElement();
                            __builder4.AddMarkupContent(281, "\n                                ");
                            __builder4.OpenElement(282, "td");
                            __builder4.AddAttribute(283, "class", "app-actions");
                            if (_canManage)
                            {
                                __builder4.OpenComponent<SfButton>(284);
                                __builder4.AddComponentParameter(285, "CssClass", "e-small e-flat");
                                // Edit opens the dialog prefilled from this row. Delete calls
                                // DeleteAsync with the address path, and the page then reloads.
                                __builder4.AddComponentParameter(286, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => EditAddress(address)));
                                __builder4.AddAttribute(287, "ChildContent", (RenderFragment)((__builder5) => {
                                    __builder5.AddContent(288, (string)L["Common.Edit"]);
                                }));
                                __builder4.CloseComponent();
                                __builder4.AddMarkupContent(289, "\n                                        ");
                                __builder4.OpenComponent<SfButton>(290);
                                __builder4.AddComponentParameter(291, "CssClass", "e-small e-flat");
                                __builder4.AddComponentParameter(292, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteAsync($"addresses/{address.Id}")));
                                __builder4.AddAttribute(293, "ChildContent", (RenderFragment)((__builder5) => {
                                    __builder5.AddContent(294, (string)L["Common.Delete"]);
                                }));
                                __builder4.CloseComponent();
                            }
                            __builder4.CloseElement();
                            __builder4.CloseElement();
                        }
                        __builder4.CloseElement();
                        __builder4.CloseElement();
                        if (_canManage)
                        {
                            __builder4.OpenElement(295, "div");
                            __builder4.AddAttribute(296, "class", "app-toolbar");
                            __builder4.OpenComponent<SfButton>(297);
                            // Passing null opens the dialog for a new address, prefilled with the
                            // customer's name and a default flag that depends on the current
                            // address count.
                            __builder4.AddComponentParameter(298, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => EditAddress(null)));
                            __builder4.AddAttribute(299, "ChildContent", (RenderFragment)((__builder5) => {
                                __builder5.AddContent(300, (string)L["Sales.Card.AddAddress"]);
                            }));
                            __builder4.CloseComponent();
                            __builder4.CloseElement();
                        }
                    }));
                    __builder3.CloseComponent();
                    __builder3.AddMarkupContent(301, "\n\n        ");
                    __builder3.OpenComponent<TabItem>(302);
                    __builder3.AddAttribute(303, "ChildContent", (RenderFragment)((__builder4) => {
                        __builder4.OpenComponent<TabHeader>(304);
                        __builder4.AddComponentParameter(305, "Text", $"{L["Sales.Card.Contacts"]} ({_card.Contacts.Count})");
                        __builder4.CloseComponent();
                    }));
                    __builder3.AddAttribute(306, "ContentTemplate", (RenderFragment)((__builder4) => {
                        // Contacts table, built like the addresses table, with edit and delete
                        // buttons per row for managers.
                        __builder4.OpenElement(307, "table");
                        __builder4.AddAttribute(308, "class", "app-lines");
                        __builder4.OpenElement(309, "thead");
                        __builder4.OpenElement(310, "tr");
                        __builder4.OpenElement(311, "th");
                        __builder4.AddContent(312, (string)L["Common.Name"]);
                        __builder4.CloseElement();
                        __builder4.OpenElement(313, "th");
                        __builder4.AddContent(314, (string)L["Sales.Card.Position"]);
                        __builder4.CloseElement();
                        __builder4.OpenElement(315, "th");
                        __builder4.AddContent(316, (string)L["Sales.Customer.Email"]);
                        __builder4.CloseElement();
                        __builder4.OpenElement(317, "th");
                        __builder4.AddContent(318, (string)L["Sales.Card.Phone"]);
                        __builder4.CloseElement();
                        __builder4.OpenElement(319, "th");
                        __builder4.AddContent(320, (string)L["Sales.Card.Note"]);
                        __builder4.CloseElement();
                        __builder4.AddMarkupContent(321, "<th></th>");
                        __builder4.CloseElement();
                        __builder4.CloseElement();
                        __builder4.AddMarkupContent(322, "\n                    ");
                        __builder4.OpenElement(323, "tbody");
                        foreach (var contact in _card.Contacts)
                        {
                            __builder4.OpenElement(324, "tr");
                            __builder4.OpenElement(325, "td");
                            __builder4.AddContent(326, contact.Name);
                            __builder4.CloseElement();
                            __builder4.AddMarkupContent(327, "\n                                ");
                            __builder4.OpenElement(328, "td");
                            __builder4.AddContent(329, contact.Position);
                            __builder4.CloseElement();
                            __builder4.AddMarkupContent(330, "\n                                ");
                            __builder4.OpenElement(331, "td");
                            // The e-mail cell becomes a mailto link when an address is set and
                            // stays empty when it is null.
                            if (contact.Email is var em && (em is not null))
                            {
                                __builder4.OpenElement(332, "a");
                                __builder4.AddAttribute(333, "href", "mailto:" + em);
                                __builder4.AddContent(334, em);
                                __builder4.CloseElement();
                            }
                            __builder4.CloseElement();
                            __builder4.AddMarkupContent(335, "\n                                ");
                            __builder4.OpenElement(336, "td");
                            __builder4.AddContent(337, contact.Phone);
                            __builder4.CloseElement();
                            __builder4.AddMarkupContent(338, "\n                                ");
                            __builder4.OpenElement(339, "td");
                            __builder4.AddContent(340, contact.Note);
                            __builder4.CloseElement();
                            __builder4.AddMarkupContent(341, "\n                                ");
                            __builder4.OpenElement(342, "td");
                            __builder4.AddAttribute(343, "class", "app-actions");
                            if (_canManage)
                            {
                                __builder4.OpenComponent<SfButton>(344);
                                __builder4.AddComponentParameter(345, "CssClass", "e-small e-flat");
                                __builder4.AddComponentParameter(346, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => EditContact(contact)));
                                __builder4.AddAttribute(347, "ChildContent", (RenderFragment)((__builder5) => {
                                    __builder5.AddContent(348, (string)L["Common.Edit"]);
                                }));
                                __builder4.CloseComponent();
                                __builder4.AddMarkupContent(349, "\n                                        ");
                                __builder4.OpenComponent<SfButton>(350);
                                __builder4.AddComponentParameter(351, "CssClass", "e-small e-flat");
                                __builder4.AddComponentParameter(352, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteAsync($"contacts/{contact.Id}")));
                                __builder4.AddAttribute(353, "ChildContent", (RenderFragment)((__builder5) => {
                                    __builder5.AddContent(354, (string)L["Common.Delete"]);
                                }));
                                __builder4.CloseComponent();
                            }
                            __builder4.CloseElement();
                            __builder4.CloseElement();
                        }
                        __builder4.CloseElement();
                        __builder4.CloseElement();
                        if (_canManage)
                        {
                            __builder4.OpenElement(355, "div");
                            __builder4.AddAttribute(356, "class", "app-toolbar");
                            __builder4.OpenComponent<SfButton>(357);
                            // Passing null opens the contact dialog with a blank draft.
                            __builder4.AddComponentParameter(358, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => EditContact(null)));
                            __builder4.AddAttribute(359, "ChildContent", (RenderFragment)((__builder5) => {
                                __builder5.AddContent(360, (string)L["Sales.Card.AddContact"]);
                            }));
                            __builder4.CloseComponent();
                            __builder4.CloseElement();
                        }
                    }));
                    __builder3.CloseComponent();
                    __builder3.AddMarkupContent(361, "\n\n        ");
                    __builder3.OpenComponent<TabItem>(362);
                    __builder3.AddAttribute(363, "ChildContent", (RenderFragment)((__builder4) => {
                        __builder4.OpenComponent<TabHeader>(364);
                        __builder4.AddComponentParameter(365, "Text", (string)L["Sales.Orders"]);
                        __builder4.CloseComponent();
                    }));
                    __builder3.AddAttribute(366, "ContentTemplate", (RenderFragment)((__builder4) => {
                        // Orders and sales tabs delegate to list components filtered by this
                        // customer; the Id is passed as a nullable guid to match their parameter
                        // type.
                        __builder4.OpenComponent<OrderList>(367);
                        __builder4.AddComponentParameter(368, "CustomerId", (System.Guid?)Id);
                        __builder4.CloseComponent();
                    }));
                    __builder3.CloseComponent();
                    __builder3.AddMarkupContent(369, "\n\n        ");
                    __builder3.OpenComponent<TabItem>(370);
                    __builder3.AddAttribute(371, "ChildContent", (RenderFragment)((__builder4) => {
                        __builder4.OpenComponent<TabHeader>(372);
                        __builder4.AddComponentParameter(373, "Text", (string)L["Sales.Card.Sales"]);
                        __builder4.CloseComponent();
                    }));
                    __builder3.AddAttribute(374, "ContentTemplate", (RenderFragment)((__builder4) => {
                        __builder4.OpenComponent<DocumentList>(375);
                        __builder4.AddComponentParameter(376, "CustomerId", (System.Guid?)Id);
                        __builder4.CloseComponent();
                    }));
                    __builder3.CloseComponent();
                    __builder3.AddMarkupContent(377, "\n\n        ");
                    __builder3.OpenComponent<TabItem>(378);
                    __builder3.AddAttribute(379, "ChildContent", (RenderFragment)((__builder4) => {
                        __builder4.OpenComponent<TabHeader>(380);
                        __builder4.AddComponentParameter(381, "Text", $"{L["Sales.Card.BankAccounts"]} ({_card.BankAccounts.Count})");
                        __builder4.CloseComponent();
                    }));
                    __builder3.AddAttribute(382, "ContentTemplate", (RenderFragment)((__builder4) => {
                        // The bank account tab hands the card's accounts and the permission flag
                        // to CustomerBankAccounts. Its OnChanged reloads the page, so the count in
                        // the tab header follows any change.
                        __builder4.OpenComponent<CustomerBankAccounts>(383);
                        __builder4.AddComponentParameter(384, "CustomerId", (System.Guid)Id);
                        __builder4.AddComponentParameter(385, "Accounts", (System.Collections.Generic.IReadOnlyList<PrileNix.Sales.Contracts.CustomerBankAccountDto>)_card.BankAccounts);
                        __builder4.AddComponentParameter(386, "CanManage", (bool)_canManage);
                        __builder4.AddComponentParameter(387, "OnChanged", EventCallback.Factory.Create(this, LoadAsync));
                        __builder4.CloseComponent();
                    }));
                    __builder3.CloseComponent();
                    // The settlements tab exists only when a settlements slot is registered,
                    // matching the optional key in TabKeys.
                    if (_hasSettlements)
                    {
                        __builder3.OpenComponent<TabItem>(388);
                        __builder3.AddAttribute(389, "ChildContent", (RenderFragment)((__builder4) => {
                            __builder4.OpenComponent<TabHeader>(390);
                            __builder4.AddComponentParameter(391, "Text", (string)L["Sales.Card.Settlements"]);
                            __builder4.CloseComponent();
                        }));
                        __builder3.AddAttribute(392, "ContentTemplate", (RenderFragment)((__builder4) => {
                            __builder4.OpenComponent<ExtensionSlot>(393);
                            __builder4.AddComponentParameter(394, "Name", "sales.customer.settlements");
                            __builder4.AddComponentParameter(395, "Parameters", (object)SlotParameters);
                            __builder4.CloseComponent();
                        }));
                        __builder3.CloseComponent();
                    }
                    // One tab per extension slot, in _tabs order. The header key is built from the
                    // slot name minus its prefix; for example sales.customer.tab.notes gives
                    // Sales.Card.Tab.notes.
                    foreach (var tab in _tabs)
                    {
                        __builder3.OpenComponent<TabItem>(396);
                        __builder3.AddAttribute(397, "ChildContent", (RenderFragment)((__builder4) => {
                            __builder4.OpenComponent<TabHeader>(398);
                            __builder4.AddComponentParameter(399, "Text", (string)L["Sales.Card.Tab." + tab[("sales.customer.tab.").Length..] + ""]);
                            __builder4.CloseComponent();
                        }));
                        __builder3.AddAttribute(400, "ContentTemplate", (RenderFragment)((__builder4) => {
                            __builder4.OpenComponent<ExtensionSlot>(401);
                            __builder4.AddComponentParameter(402, "Name", tab);
                            __builder4.AddComponentParameter(403, "Parameters", (object)SlotParameters);
                            __builder4.CloseComponent();
                        }));
                        __builder3.CloseComponent();
                    }
                    // The purchases tab is always present and always last, as in TabKeys. Its body
                    // is the purchases slot, or a message when none is registered.
                    __builder3.OpenComponent<TabItem>(404);
                    __builder3.AddAttribute(405, "ChildContent", (RenderFragment)((__builder4) => {
                        __builder4.OpenComponent<TabHeader>(406);
                        __builder4.AddComponentParameter(407, "Text", (string)L["Sales.Card.Purchases"]);
                        __builder4.CloseComponent();
                    }));
                    __builder3.AddAttribute(408, "ContentTemplate", (RenderFragment)((__builder4) => {
                        if (_hasPurchases)
                        {
                            __builder4.OpenComponent<ExtensionSlot>(409);
                            __builder4.AddComponentParameter(410, "Name", "sales.customer.purchases");
                            __builder4.AddComponentParameter(411, "Parameters", (object)SlotParameters);
                            __builder4.CloseComponent();
                        }
                        else
                        {
                            __builder4.OpenElement(412, "p");
                            __builder4.AddAttribute(413, "class", "app-message");
                            __builder4.AddContent(414, (string)L["Sales.Card.NoPurchases"]);
                            __builder4.CloseElement();
                        }
                    }));
                    __builder3.CloseComponent();
                }));
                __builder2.CloseComponent();
            }));
            __builder.CloseComponent();
            __builder.AddMarkupContent(415, "\n\n");
            // Modal address dialog. Visible is bound two-way to _addressOpen, so closing with the
            // icon clears the flag as well.
            __builder.OpenComponent<SfDialog>(416);
            __builder.AddComponentParameter(417, "IsModal", true);
            __builder.AddComponentParameter(418, "Width", "520px");
            __builder.AddComponentParameter(419, "ShowCloseIcon", true);
            __builder.AddComponentParameter(420, "Visible", (bool)_addressOpen);
            __builder.AddComponentParameter(421, "VisibleChanged", EventCallback.Factory.Create<bool>(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => _addressOpen = __value, _addressOpen)));
            __builder.AddAttribute(422, "ChildContent", (RenderFragment)((__builder2) => {
                __builder2.OpenComponent<DialogTemplates>(423);
                __builder2.AddAttribute(424, "Header", (RenderFragment)((__builder3) => {
                    __builder3.AddContent(425, (string)L["Sales.Card.Address"]);
                }));
                __builder2.AddAttribute(426, "Content", (RenderFragment)((__builder3) => {
                    // EditForm checks _address with FluentValidator before OnValidSubmit calls
                    // SaveAddressAsync. EditAddress assigns a new request object each time, so the
                    // form gets a new Model and starts with fresh validation state.
                    __builder3.OpenComponent<EditForm>(427);
                    __builder3.AddComponentParameter(428, "Model", (object)_address);
                    __builder3.AddComponentParameter(429, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, SaveAddressAsync));
                    __builder3.AddAttribute(430, "ChildContent", (RenderFragment<EditContext>)((context) => (__builder4) => {
                        __builder4.OpenComponent<FluentValidator<SaveDeliveryAddressRequest>>(431);
                        __builder4.CloseComponent();
                        __builder4.AddMarkupContent(432, "\n                ");
                        __builder4.OpenElement(433, "div");
                        __builder4.AddAttribute(434, "class", "app-field");
                        __builder4.OpenComponent<SfTextBox>(435);
                        __builder4.AddComponentParameter(436, "Placeholder", (string)L["Common.Name"]);
                        __builder4.AddComponentParameter(437, "FloatLabelType", Syncfusion.Blazor.Inputs.FloatLabelType.Always);
                        __builder4.AddComponentParameter(438, "Value", _address.Name);
                        __builder4.AddComponentParameter(439, "ValueChanged", EventCallback.Factory.Create<string>(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => _address.Name = __value, _address.Name)));
                        __builder4.AddComponentParameter(440, "ValueExpression", (System.Linq.Expressions.Expression<Func<System.String>>)(() => _address.Name));
                        __builder4.CloseComponent();
                        __builder4.AddMarkupContent(441, "\n                    ");
                        // Validation messages are placed under the Name and City fields.
                        __builder4.OpenComponent<Microsoft.AspNetCore.Components.Forms.ValidationMessage<string>>(442);
                        __builder4.AddComponentParameter(443, "For", (System.Linq.Expressions.Expression<System.Func<string>>)(() => _address.Name));
                        __builder4.CloseComponent();
                        __builder4.CloseElement();
                        __builder4.AddMarkupContent(444, "\n                ");
                        __builder4.OpenElement(445, "div");
                        __builder4.AddAttribute(446, "class", "app-field");
                        __builder4.OpenComponent<SfTextBox>(447);
                        __builder4.AddComponentParameter(448, "Placeholder", (string)L["Sales.Customer.Street"]);
                        __builder4.AddComponentParameter(449, "FloatLabelType", Syncfusion.Blazor.Inputs.FloatLabelType.Always);
                        __builder4.AddComponentParameter(450, "Value", _address.Street);
                        __builder4.AddComponentParameter(451, "ValueChanged", EventCallback.Factory.Create<string>(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => _address.Street = __value, _address.Street)));
                        __builder4.AddComponentParameter(452, "ValueExpression", (System.Linq.Expressions.Expression<Func<System.String>>)(() => _address.Street));
                        __builder4.CloseComponent();
                        __builder4.CloseElement();
                        __builder4.AddMarkupContent(453, "\n                ");
                        __builder4.OpenElement(454, "div");
                        __builder4.AddAttribute(455, "class", "app-form-columns");
                        __builder4.OpenElement(456, "div");
                        __builder4.AddAttribute(457, "class", "app-field");
                        __builder4.OpenComponent<SfTextBox>(458);
                        __builder4.AddComponentParameter(459, "Placeholder", (string)L["Sales.Customer.PostalCode"]);
                        __builder4.AddComponentParameter(460, "FloatLabelType", Syncfusion.Blazor.Inputs.FloatLabelType.Always);
                        __builder4.AddComponentParameter(461, "Value", _address.PostalCode);
                        __builder4.AddComponentParameter(462, "ValueChanged", EventCallback.Factory.Create<string>(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => _address.PostalCode = __value, _address.PostalCode)));
                        __builder4.AddComponentParameter(463, "ValueExpression", (System.Linq.Expressions.Expression<Func<System.String>>)(() => _address.PostalCode));
                        __builder4.CloseComponent();
                        __builder4.CloseElement();
                        __builder4.AddMarkupContent(464, "\n                    ");
                        __builder4.OpenElement(465, "div");
                        __builder4.AddAttribute(466, "class", "app-field");
                        __builder4.OpenComponent<SfTextBox>(467);
                        __builder4.AddComponentParameter(468, "Placeholder", (string)L["Sales.Customer.City"]);
                        __builder4.AddComponentParameter(469, "FloatLabelType", Syncfusion.Blazor.Inputs.FloatLabelType.Always);
                        __builder4.AddComponentParameter(470, "Value", _address.City);
                        __builder4.AddComponentParameter(471, "ValueChanged", EventCallback.Factory.Create<string>(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => _address.City = __value, _address.City)));
                        __builder4.AddComponentParameter(472, "ValueExpression", (System.Linq.Expressions.Expression<Func<System.String>>)(() => _address.City));
                        __builder4.CloseComponent();
                        __builder4.AddMarkupContent(473, "\n                        ");
                        __builder4.OpenComponent<Microsoft.AspNetCore.Components.Forms.ValidationMessage<string>>(474);
                        __builder4.AddComponentParameter(475, "For", (System.Linq.Expressions.Expression<System.Func<string>>)(() => _address.City));
                        __builder4.CloseComponent();
                        __builder4.CloseElement();
                        __builder4.CloseElement();
                        __builder4.AddMarkupContent(476, "\n                ");
                        __builder4.OpenElement(477, "div");
                        __builder4.AddAttribute(478, "class", "app-field");
                        __builder4.OpenComponent<SfTextBox>(479);
                        __builder4.AddComponentParameter(480, "Placeholder", (string)L["Sales.Card.Country"]);
                        __builder4.AddComponentParameter(481, "FloatLabelType", Syncfusion.Blazor.Inputs.FloatLabelType.Always);
                        __builder4.AddComponentParameter(482, "Value", _address.Country);
                        __builder4.AddComponentParameter(483, "ValueChanged", EventCallback.Factory.Create<string>(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => _address.Country = __value, _address.Country)));
                        __builder4.AddComponentParameter(484, "ValueExpression", (System.Linq.Expressions.Expression<Func<System.String>>)(() => _address.Country));
                        __builder4.CloseComponent();
                        __builder4.CloseElement();
                        __builder4.AddMarkupContent(485, "\n                ");
                        __builder4.OpenElement(486, "div");
                        __builder4.AddAttribute(487, "class", "app-field");
                        __builder4.OpenComponent<SfTextBox>(488);
                        __builder4.AddComponentParameter(489, "Multiline", true);
                        __builder4.AddComponentParameter(490, "Placeholder", (string)L["Sales.Card.Note"]);
                        __builder4.AddComponentParameter(491, "FloatLabelType", Syncfusion.Blazor.Inputs.FloatLabelType.Always);
                        __builder4.AddComponentParameter(492, "Value", _address.Note);
                        __builder4.AddComponentParameter(493, "ValueChanged", EventCallback.Factory.Create<string>(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => _address.Note = __value, _address.Note)));
                        __builder4.AddComponentParameter(494, "ValueExpression", (System.Linq.Expressions.Expression<Func<System.String>>)(() => _address.Note));
                        __builder4.CloseComponent();
                        __builder4.CloseElement();
                        __builder4.AddMarkupContent(495, "\n                ");
                        // The default checkbox is bound to IsDefault; for a new address it starts
                        // with the value EditAddress chose.
                        __builder4.OpenComponent<SfCheckBox<bool>>(496);
                        __builder4.AddComponentParameter(497, "Label", (string)L["Sales.Card.Default"]);
                        __builder4.AddComponentParameter(498, "Checked", (bool)_address.IsDefault);
                        __builder4.AddComponentParameter(499, "CheckedChanged", EventCallback.Factory.Create<bool>(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => _address.IsDefault = __value, _address.IsDefault)));
                        __builder4.AddComponentParameter(500, "ValueExpression", (System.Linq.Expressions.Expression<Func<System.Boolean>>)(() => _address.IsDefault));
                        __builder4.CloseComponent();
                        __builder4.AddMarkupContent(501, "\n                ");
                        __builder4.OpenElement(502, "div");
                        __builder4.AddAttribute(503, "class", "app-actions");
                        __builder4.OpenComponent<SfButton>(504);
                        __builder4.AddComponentParameter(505, "CssClass", "e-primary");
                        __builder4.AddComponentParameter(506, "type", "submit");
                        __builder4.AddAttribute(507, "ChildContent", (RenderFragment)((__builder5) => {
                            __builder5.AddContent(508, (string)L["Common.Save"]);
                        }));
                        __builder4.CloseComponent();
                        __builder4.AddMarkupContent(509, "\n                    ");
                        // Cancel is a plain button, so it closes the dialog without submitting.
                        // The draft stays in _address until the next EditAddress replaces it.
                        __builder4.OpenComponent<SfButton>(510);
                        __builder4.AddComponentParameter(511, "type", "button");
                        __builder4.AddComponentParameter(512, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _addressOpen = false));
                        __builder4.AddAttribute(513, "ChildContent", (RenderFragment)((__builder5) => {
                            __builder5.AddContent(514, (string)L["Common.Cancel"]);
                        }));
                        __builder4.CloseComponent();
                        __builder4.CloseElement();
                    }));
                    __builder3.CloseComponent();
                }));
                __builder2.CloseComponent();
            }));
            __builder.CloseComponent();
            __builder.AddMarkupContent(515, "\n\n");
            // Contact dialog, built the same way as the address dialog around _contact,
            // _contactOpen and SaveContactAsync.
            __builder.OpenComponent<SfDialog>(516);
            __builder.AddComponentParameter(517, "IsModal", true);
            __builder.AddComponentParameter(518, "Width", "520px");
            __builder.AddComponentParameter(519, "ShowCloseIcon", true);
            __builder.AddComponentParameter(520, "Visible", (bool)_contactOpen);
            __builder.AddComponentParameter(521, "VisibleChanged", EventCallback.Factory.Create<bool>(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => _contactOpen = __value, _contactOpen)));
            __builder.AddAttribute(522, "ChildContent", (RenderFragment)((__builder2) => {
                __builder2.OpenComponent<DialogTemplates>(523);
                __builder2.AddAttribute(524, "Header", (RenderFragment)((__builder3) => {
                    __builder3.AddContent(525, (string)L["Sales.Card.Contact"]);
                }));
                __builder2.AddAttribute(526, "Content", (RenderFragment)((__builder3) => {
                    __builder3.OpenComponent<EditForm>(527);
                    __builder3.AddComponentParameter(528, "Model", (object)_contact);
                    __builder3.AddComponentParameter(529, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, SaveContactAsync));
                    __builder3.AddAttribute(530, "ChildContent", (RenderFragment<EditContext>)((context) => (__builder4) => {
                        // FluentValidator checks the contact request before OnValidSubmit calls
                        // SaveContactAsync.
                        __builder4.OpenComponent<FluentValidator<SaveCustomerContactRequest>>(531);
                        __builder4.CloseComponent();
                        __builder4.AddMarkupContent(532, "\n                ");
                        __builder4.OpenElement(533, "div");
                        __builder4.AddAttribute(534, "class", "app-field");
                        __builder4.OpenComponent<SfTextBox>(535);
                        __builder4.AddComponentParameter(536, "Placeholder", (string)L["Sales.Card.PersonName"]);
                        __builder4.AddComponentParameter(537, "FloatLabelType", Syncfusion.Blazor.Inputs.FloatLabelType.Always);
                        __builder4.AddComponentParameter(538, "Value", _contact.Name);
                        __builder4.AddComponentParameter(539, "ValueChanged", EventCallback.Factory.Create<string>(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => _contact.Name = __value, _contact.Name)));
                        __builder4.AddComponentParameter(540, "ValueExpression", (System.Linq.Expressions.Expression<Func<System.String>>)(() => _contact.Name));
                        __builder4.CloseComponent();
                        __builder4.AddMarkupContent(541, "\n                    ");
                        // Validation messages for the contact form are placed under Name and
                        // Email.
                        __builder4.OpenComponent<Microsoft.AspNetCore.Components.Forms.ValidationMessage<string>>(542);
                        __builder4.AddComponentParameter(543, "For", (System.Linq.Expressions.Expression<System.Func<string>>)(() => _contact.Name));
                        __builder4.CloseComponent();
                        __builder4.CloseElement();
                        __builder4.AddMarkupContent(544, "\n                ");
                        __builder4.OpenElement(545, "div");
                        __builder4.AddAttribute(546, "class", "app-field");
                        __builder4.OpenComponent<SfTextBox>(547);
                        __builder4.AddComponentParameter(548, "Placeholder", (string)L["Sales.Card.Position"]);
                        __builder4.AddComponentParameter(549, "FloatLabelType", Syncfusion.Blazor.Inputs.FloatLabelType.Always);
                        __builder4.AddComponentParameter(550, "Value", _contact.Position);
                        __builder4.AddComponentParameter(551, "ValueChanged", EventCallback.Factory.Create<string>(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => _contact.Position = __value, _contact.Position)));
                        __builder4.AddComponentParameter(552, "ValueExpression", (System.Linq.Expressions.Expression<Func<System.String>>)(() => _contact.Position));
                        __builder4.CloseComponent();
                        __builder4.CloseElement();
                        __builder4.AddMarkupContent(553, "\n                ");
                        __builder4.OpenElement(554, "div");
                        __builder4.AddAttribute(555, "class", "app-form-columns");
                        __builder4.OpenElement(556, "div");
                        __builder4.AddAttribute(557, "class", "app-field");
                        __builder4.OpenComponent<SfTextBox>(558);
                        __builder4.AddComponentParameter(559, "Placeholder", (string)L["Sales.Customer.Email"]);
                        __builder4.AddComponentParameter(560, "FloatLabelType", Syncfusion.Blazor.Inputs.FloatLabelType.Always);
                        __builder4.AddComponentParameter(561, "Value", _contact.Email);
                        __builder4.AddComponentParameter(562, "ValueChanged", EventCallback.Factory.Create<string>(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => _contact.Email = __value, _contact.Email)));
                        __builder4.AddComponentParameter(563, "ValueExpression", (System.Linq.Expressions.Expression<Func<System.String>>)(() => _contact.Email));
                        __builder4.CloseComponent();
                        __builder4.AddMarkupContent(564, "\n                        ");
                        __builder4.OpenComponent<Microsoft.AspNetCore.Components.Forms.ValidationMessage<string>>(565);
                        __builder4.AddComponentParameter(566, "For", (System.Linq.Expressions.Expression<System.Func<string>>)(() => _contact.Email));
                        __builder4.CloseComponent();
                        __builder4.CloseElement();
                        __builder4.AddMarkupContent(567, "\n                    ");
                        __builder4.OpenElement(568, "div");
                        __builder4.AddAttribute(569, "class", "app-field");
                        __builder4.OpenComponent<SfTextBox>(570);
                        __builder4.AddComponentParameter(571, "Placeholder", (string)L["Sales.Card.Phone"]);
                        __builder4.AddComponentParameter(572, "FloatLabelType", Syncfusion.Blazor.Inputs.FloatLabelType.Always);
                        __builder4.AddComponentParameter(573, "Value", _contact.Phone);
                        __builder4.AddComponentParameter(574, "ValueChanged", EventCallback.Factory.Create<string>(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => _contact.Phone = __value, _contact.Phone)));
                        __builder4.AddComponentParameter(575, "ValueExpression", (System.Linq.Expressions.Expression<Func<System.String>>)(() => _contact.Phone));
                        __builder4.CloseComponent();
                        __builder4.CloseElement();
                        __builder4.CloseElement();
                        __builder4.AddMarkupContent(576, "\n                ");
                        __builder4.OpenElement(577, "div");
                        __builder4.AddAttribute(578, "class", "app-field");
                        __builder4.OpenComponent<SfTextBox>(579);
                        __builder4.AddComponentParameter(580, "Multiline", true);
                        __builder4.AddComponentParameter(581, "Placeholder", (string)L["Sales.Card.Note"]);
                        __builder4.AddComponentParameter(582, "FloatLabelType", Syncfusion.Blazor.Inputs.FloatLabelType.Always);
                        __builder4.AddComponentParameter(583, "Value", _contact.Note);
                        __builder4.AddComponentParameter(584, "ValueChanged", EventCallback.Factory.Create<string>(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => _contact.Note = __value, _contact.Note)));
                        __builder4.AddComponentParameter(585, "ValueExpression", (System.Linq.Expressions.Expression<Func<System.String>>)(() => _contact.Note));
                        __builder4.CloseComponent();
                        __builder4.CloseElement();
                        __builder4.AddMarkupContent(586, "\n                ");
                        __builder4.OpenElement(587, "div");
                        __builder4.AddAttribute(588, "class", "app-actions");
                        __builder4.OpenComponent<SfButton>(589);
                        __builder4.AddComponentParameter(590, "CssClass", "e-primary");
                        __builder4.AddComponentParameter(591, "type", "submit");
                        __builder4.AddAttribute(592, "ChildContent", (RenderFragment)((__builder5) => {
                            __builder5.AddContent(593, (string)L["Common.Save"]);
                        }));
                        __builder4.CloseComponent();
                        __builder4.AddMarkupContent(594, "\n                    ");
                        // Cancel only hides the dialog; EditContact builds a new draft the next
                        // time it opens.
                        __builder4.OpenComponent<SfButton>(595);
                        __builder4.AddComponentParameter(596, "type", "button");
                        __builder4.AddComponentParameter(597, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _contactOpen = false));
                        __builder4.AddAttribute(598, "ChildContent", (RenderFragment)((__builder5) => {
                            __builder5.AddContent(599, (string)L["Common.Cancel"]);
                        }));
                        __builder4.CloseComponent();
                        __builder4.CloseElement();
                    }));
                    __builder3.CloseComponent();
                }));
                __builder2.CloseComponent();
            }));
            __builder.CloseComponent();
        }
    }

    /// <summary>The single roles a customer holds, each shown as its own badge.</summary>
    private static IEnumerable<CustomerRoles> Roles(CustomerRoles roles) =>
        Enum.GetValues<CustomerRoles>().Where(r => r is not (CustomerRoles.None or CustomerRoles.All) && roles.HasFlag(r));
}
