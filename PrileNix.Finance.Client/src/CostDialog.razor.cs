/*
 * Runs a modal for creating or editing a cost document. OpenAsync loads cost choices, VAT codes,
 * payment methods and suppliers, then builds _model either blank or from the given document and
 * opens the dialog. The change handlers edit _model in place, and Totals recomputes from it on
 * each read. SaveAsync sends a PUT when _id is set and a POST otherwise, then closes the dialog
 * and raises OnSaved with the document id. OnlyCentre reads _choices, so it gives a useful result
 * only after the choices have loaded.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Syncfusion.Blazor.Buttons;
using Syncfusion.Blazor.Calendars;
using Syncfusion.Blazor.DropDowns;
using Syncfusion.Blazor.Inputs;
using Syncfusion.Blazor.Popups;
using PrileNix.Contracts.Api;
using PrileNix.Contracts.Client;
using PrileNix.Contracts.Dictionaries;
using PrileNix.Contracts.Client.Forms;
using PrileNix.Contracts.Forms;
using PrileNix.Finance.Contracts;
using PrileNix.Sales.Contracts;

namespace PrileNix.Finance.Client;

/// <summary>Cost document dialog: header + category-deduction rate table with a live VAT total.</summary>
public partial class CostDialog : PluginComponentBase
{
    /// <summary>VAT rate choices typical for Polish costs; the server's list replaces them when the dialog opens.</summary>
    private List<string> _vatCodes = ["23", "8", "5", "0", "zw", "np"];

    private bool _open, _busy;
    private Guid? _id;
    private SaveCostDocumentRequest _model = new();
    private CostChoicesDto _choices = new([], []);
    private List<CustomerDto> _suppliers = [];
    private List<SelectOption<string>> _paymentMethods = [];

    [Parameter] public EventCallback<Guid> OnSaved { get; set; }

    public async Task OpenAsync(CostDocumentDto? document)
    {
        await TryAsync(async () =>
        {
            _choices = await Api.GetAsync<CostChoicesDto>("api/finance/costs/choices");
            var vatOptions = await Api.GetAsync<List<FormOptionDto>>(DictionaryNames.OptionsEndpoint("vat-rates"));
            // Server order is kept, blank codes are dropped, and "zw" and "np" are appended if
            // missing; Union removes duplicates, so server codes 23, 8, 0 become 23, 8, 0, zw, np.
            _vatCodes = vatOptions.Select(c => c.Value).Where(code => !string.IsNullOrWhiteSpace(code)).Union(["zw", "np"]).ToList();
            var payments = await Api.GetAsync<List<FormOptionDto>>(DictionaryNames.OptionsEndpoint("payment-methods"));
            _paymentMethods = payments.Select(o => new SelectOption<string>(o.Value, FormText.Option(L, o))).ToList();
            var suppliers = await Api.GetAsync<List<CustomerDto>>("api/sales/customers");
            // The document's current supplier is kept even when inactive or not a supplier, so an
            // older document still shows its supplier in the picker.
            _suppliers = suppliers.Where(c => (c.IsActive && c.Roles.HasFlag(CustomerRoles.Supplier)) || c.Id == document?.SupplierId)
                                  .OrderBy(c => c.Name).ToList();
        });

        _id = document?.Id;
        // A new document defaults to today's issue date, the sole active cost centre if there is
        // one, and one empty line.
        _model = document is null
            ? new SaveCostDocumentRequest
            {
                IssueDate = DateOnly.FromDateTime(DateTime.Today),
                PointOfSaleId = OnlyCentre(),
                Lines = [new CostLineRequest()]
            }
            : new SaveCostDocumentRequest
            {
                SupplierId = document.SupplierId,
                SupplierName = document.SupplierId is null ? document.SupplierName : null,
                SupplierTaxId = document.SupplierId is null ? document.SupplierTaxId : null,
                SupplierNumber = document.SupplierNumber,
                IssueDate = document.IssueDate,
                ReceivedDate = document.ReceivedDate,
                VatPeriod = document.VatPeriod,
                DueDate = document.DueDate,
                PaymentMethod = document.PaymentMethod,
                Description = document.Description,
                PointOfSaleId = document.PointOfSaleId,
                CategoryId = document.CategoryId,
                Proof = document.Proof,
                SplitPayment = document.SplitPayment,
                Lines = document.Lines.Select(l => new CostLineRequest
                {
                    VatCode = l.VatCode,
                    Net = l.Net,
                    Vat = l.Vat,
                    Deduction = l.Deduction
                }).ToList()
            };
        _open = true;
        StateHasChanged();
    }

    private (decimal Net, decimal Vat, decimal Deductible) Totals
    {
        get
        {
            // A line's explicit Vat wins; when it is null, VAT is derived from the net amount and
            // rate code, and the deductible part is computed from that VAT.
            var priced = _model.Lines.Select(l => (Line: l, Vat: l.Vat ?? CostVat.VatOf(l.Net, l.VatCode))).ToList();
            return (_model.Lines.Sum(l => l.Net), priced.Sum(v => v.Vat), priced.Sum(v => CostVat.Deductible(v.Vat, v.Line.Deduction)));
        }
    }

    /// <summary>When exactly one active cost centre exists, pre-select it in the picker; otherwise the operator chooses.</summary>
    private Guid? OnlyCentre()
    {
        // Taking two is enough to tell exactly one active centre from several.
        var active = _choices.CostCentres.Where(c => c.IsActive).Take(2).ToList();
        return active.Count == 1 ? active[0].Id : null;
    }

    private void CategoryChanged(Guid? id)
    {
        _model.CategoryId = id;
        var category = _choices.Categories.FirstOrDefault(c => c.Id == id);
        // An unknown or cleared category leaves each line's deduction as it was.
        if (category is not null)
            _model.Lines.ForEach(l => l.Deduction = category.DefaultDeduction);
    }

    private void AddLine()
    {
        var deduction = _choices.Categories.FirstOrDefault(c => c.Id == _model.CategoryId)?.DefaultDeduction ?? 0;
        // The new line gets the first code no line uses yet; with lines at 23 and 8 and the
        // default list, it gets 5, and it falls back to 23 when every code is taken.
        _model.Lines.Add(new CostLineRequest { VatCode = _vatCodes.FirstOrDefault(c => _model.Lines.All(l => l.VatCode != c)) ?? "23", Deduction = deduction });
    }

    /// <summary>A changed amount re-arms the "VAT derived from the rate" default.</summary>
    private void NetChanged(CostLineRequest line, decimal net) { line.Net = net; line.Vat = null; }
    /// <summary>
    /// Like NetChanged, a new rate clears any typed VAT so it is derived again.
    /// </summary>
    private void VatCodeChanged(CostLineRequest line, string code) { line.VatCode = code; line.Vat = null; }

    private async Task SaveAsync()
    {
        _busy = true;
        try
        {
            Guid? saved = null;
            // The dialog closes and OnSaved fires only when TryAsync reports success and an id was
            // obtained.
            if (await TryAsync(async () =>
            {
                if (_id is { } id)
                {
                    await Api.PutAsync($"api/finance/costs/{id}", _model);
                    saved = id;
                }
                else
                    saved = (await Api.PostAsync<CreatedResponse>("api/finance/costs", _model)).Id;
            }, "Common.Saved") && saved is { } result)
            {
                _open = false;
                await OnSaved.InvokeAsync(result);
            }
        }
        finally
        {
            // Resetting here clears the busy flag even when the save throws.
            _busy = false;
        }
    }
}
