/*
 * Code-behind for a Blazor dialog that records an externally issued sales document, either an
 * invoice or a receipt. OpenAsync loads the lookup lists from the API, resets the request to one
 * empty line, optionally preselects a recipient and then shows the dialog. Changes of type,
 * customer or basis all go through SyncBasis, which converts the line prices from the basis they
 * were shown in to the newly effective one. SaveAsync posts the request and, on success, closes
 * the dialog and raises OnSaved.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Web;
using Syncfusion.Blazor.Buttons;
using Syncfusion.Blazor.Calendars;
using Syncfusion.Blazor.DropDowns;
using Syncfusion.Blazor.Inputs;
using Syncfusion.Blazor.Popups;
using PrileNix.Contracts.Client;
using PrileNix.Contracts.Client.Forms;
using PrileNix.Contracts.Dictionaries;
using PrileNix.Contracts.Forms;
using PrileNix.Contracts.Localization;
using PrileNix.Sales.Client.Lines;
using PrileNix.Sales.Contracts;
namespace PrileNix.Sales.Client.Pages;
public partial class ExternalDocumentDialog : PluginComponentBase
{
    private ExternalDocumentRequest _model = new();
    private List<SelectOption<SalesDocumentType>> _types = new();
    private List<CustomerDto> _customers = new();
    private List<LineProduct> _products = new();
    private List<VatChoice> _vatRates = new();
    private List<SelectOption<string>> _paymentMethods = new();
    private CalculationDefaults _defaults = CalculationDefaults.Standard;
    /// <summary>
    /// The basis the line prices are currently expressed in; SyncBasis compares it with Basis to
    /// know what to convert from.
    /// </summary>
    private PriceBasis _shownBasis;
    private bool _open, _busy;
    private bool IsReceipt => _model.Type == SalesDocumentType.Receipt;
    private CustomerDto? Customer => _customers.FirstOrDefault(c => c.Id == _model.CustomerId);
    /// <summary>
    /// A basis chosen explicitly on the model wins; otherwise the defaults decide from the type and
    /// the customer's tax id, which is null while no customer is selected.
    /// </summary>
    private PriceBasis Basis =>
        _model.PriceBasis ?? _defaults.For(_model.Type, Customer?.TaxId);
    [Parameter] public EventCallback<(Guid Id, string Number)> OnSaved { get; set; }
    /// <summary>
    /// Otwiera okno. <paramref name="customerId"/> ustawia odbiorcę od razu.
    /// </summary>
    public async Task OpenAsync(Guid? customerId = null)
    {
        // The result of TryAsync is not checked, so the reset and opening below run after it
        // returns either way.
        await TryAsync(async () =>
        {
            _types = new[] { SalesDocumentType.Invoice, SalesDocumentType.Receipt }
                .Select(t => new SelectOption<SalesDocumentType>(t, L.Enum(t))).ToList();
            // Only customers flagged as recipients are offered.
            _customers = (await Api.GetAsync<List<CustomerDto>>("api/sales/customers"))
                .Where(c => c.Roles.HasFlag(CustomerRoles.Recipient)).ToList();
            _products = (await Api.GetAsync<List<LineProduct>>("api/catalog/products"))
                .Where(p => p.IsActive).ToList();
            _vatRates = await VatChoice.LoadAsync(Api, L);
            _paymentMethods = (await Api.GetAsync<List<FormOptionDto>>(DictionaryNames.OptionsEndpoint("payment-methods")))
                .Select(o => new SelectOption<string>(o.Value, FormText.Option(L, o))).ToList();
            _defaults = await Api.GetAsync<CalculationDefaults>("api/sales/calculation");
        });
        _model = new ExternalDocumentRequest { Type = SalesDocumentType.Invoice, Lines = new() { new() { CustomFields = new() } } };
        // Set after the reset, so the fresh empty line is not converted.
        _shownBasis = Basis;
        // An id that is not among the loaded recipients is ignored and no customer is preselected.
        if (customerId is { } customer && _customers.Any(c => c.Id == customer))
            ChangeCustomer(customer);
        _open = true;
        StateHasChanged();
    }
    private void ChangeType(SalesDocumentType type)
    {
        _model.Type = type;
        SyncBasis();
    }
    private void ChangeCustomer(Guid? customerId)
    {
        _model.CustomerId = customerId;
        // This overwrites any earlier payment choice and falls back to "Cash" when there is no
        // customer or it has no method.
        _model.PaymentMethod = Customer?.PaymentMethod ?? "Cash";
        SyncBasis();
    }
    private void ChangeBasis(PriceBasis basis)
    {
        _model.PriceBasis = basis;
        SyncBasis();
    }
    private void SyncBasis()
    {
        LinePricing.ChangeBasis(_model.Lines, _shownBasis, Basis);
        _shownBasis = Basis;
    }
    private async Task SaveAsync()
    {
        // Receipts, and documents flagged as having none, never send a KsefNumber.
        if (IsReceipt || _model.WithoutKsefNumber)
            _model.KsefNumber = null;

        _busy = true;
        try
        {
            IssuedSalesDocument? saved = null;
            // The save counts only when TryAsync succeeds and a document came back; otherwise the
            // dialog stays open.
            if (await TryAsync(async () => saved = await Api.PostAsync<IssuedSalesDocument>(
                    "api/sales/documents/external", _model)) && saved is not null)
            {
                _open = false;
                Notifier.Success(L["Sales.External.Saved", saved.Number]);
                await OnSaved.InvokeAsync((saved.Id, saved.Number));
            }
        }
        finally
        {
            // This runs in finally, so the busy flag is cleared even if the save throws.
            _busy = false;
        }
    }
}
