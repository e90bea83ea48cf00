/*
 * Shows the payments of one sales document and lets the user register a new payment or revert an
 * existing one. On each parameter change it checks two permissions and then loads the payment
 * state, fetching the payment-method options only while payments are enabled. Registering and
 * reverting go through TryAsync, and the state reloads only when the call succeeds.
 */
using Microsoft.AspNetCore.Components;
using Syncfusion.Blazor.DropDowns;
using PrileNix.Contracts.Dictionaries;
using PrileNix.Contracts.Client;
using PrileNix.Contracts.Client.Forms;
using PrileNix.Contracts.Forms;
using PrileNix.Sales.Contracts;

namespace PrileNix.Sales.Client;

/// <summary>
/// גביה ותשלום של מסמך.
/// </summary>
public partial class DocumentPayments : PluginComponentBase
{
    [Parameter] public Guid DocumentId { get; set; }

    [Parameter] public SalesDocumentType? DocumentType { get; set; }

    private DocumentPaymentsDto? _state;
    /// <summary>
    /// Edited apart from _request and copied into _request.Amount just before posting.
    /// </summary>
    private decimal _amount;
    private RegisterPaymentRequest _request = new();
    private List<SelectOption<string>> _methods = [];
    /// <summary>
    /// The payment chosen for reverting; RevertAsync does nothing while this is null.
    /// </summary>
    private SalesPaymentDto? _reverting;
    private bool _open;
    private bool _busy;
    private bool _canRegister;
    private bool _canRevert;

    protected override async Task OnParametersSetAsync()
    {
        _canRegister = await HasPermissionAsync("sales.payments.register");
        _canRevert = await HasPermissionAsync("sales.payments.revert");
        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        try
        {
            _state = await Api.GetAsync<DocumentPaymentsDto>($"api/sales/documents/{DocumentId}/payments");

            // The options are fetched only while the list is empty, so a non-empty list is reused
            // on later loads.
            if (_state.Enabled && _methods.Count == 0)
            {
                var options = await Api.GetAsync<List<FormOptionDto>>(
                    DictionaryNames.OptionsEndpoint("payment-methods"));
                _methods = options.Select(o => new SelectOption<string>(o.Value, FormText.Option(L, o))).ToList();
            }
        }
        catch (PrileNix.Contracts.Client.ApiException)
        {
            // On an API failure the state becomes null instead of keeping stale data.
            _state = null;
        }
    }

    private void Open()
    {
        // Prefills the remaining balance, for example 250 when 250 is still owed, or 0 when there
        // is no state.
        _amount = _state?.Remaining ?? 0;
        _request = new RegisterPaymentRequest();
        _open = true;
    }

    private async Task RegisterAsync()
    {
        _busy = true;
        try
        {
            _request.Amount = _amount;

            if (await TryAsync(
                () => Api.PostAsync($"api/sales/documents/{DocumentId}/payments", _request),
                "Sales.Payment.Registered"))
            {
                // On failure the dialog stays open with the entered values.
                _open = false;
                await LoadAsync();
            }
        }
        finally
        {
            _busy = false;
        }
    }

    private async Task RevertAsync()
    {
        // Copies the field into a local so the delete uses a fixed Id.
        if (_reverting is not { } payment) return;

        _busy = true;
        try
        {
            if (await TryAsync(
                () => Api.DeleteAsync($"api/sales/payments/{payment.Id}"),
                "Sales.Payment.Reverted"))
            {
                _reverting = null;
                await LoadAsync();
            }
        }
        finally
        {
            _busy = false;
        }
    }

    private string MethodName(string? code)
        => code is null ? "" : _methods.FirstOrDefault(m => m.Value == code)?.Text ?? code;

    public static string StatusCss(SalesPaymentStatus status) => status switch
    {
        SalesPaymentStatus.Paid => "app-badge app-badge-success",
        SalesPaymentStatus.PartiallyPaid or SalesPaymentStatus.Overdue => "app-badge app-badge-warning",
        _ => "app-badge",
    };
}
