using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Syncfusion.Blazor.Buttons;
using Syncfusion.Blazor.DropDowns;
using PrileNix.Contracts.Client;
using PrileNix.Fiscal.Contracts;
using PrileNix.Sales.Contracts;

namespace PrileNix.Fiscal.Client;

/// <summary>
/// Fiscal slip controls embedded in a document view: the receipt for a sale or the return slip
/// for a return, with a printer picker, a retry action and the last failure.
/// </summary>
public partial class DocumentFiscalPanel : PluginComponentBase
{
    private DocumentFiscalDto? _fiscal;
    private bool _busy;
    private Guid? _printerId;
    private bool _notPrinted;

    /// <summary>The document the panel belongs to.</summary>
    [Parameter]
    public Guid DocumentId { get; set; }

    /// <summary>The document type — decides between the receipt and the return slip.</summary>
    [Parameter]
    public SalesDocumentType? DocumentType { get; set; }

    private bool IsReturn => DocumentType == SalesDocumentType.ReceiptReturn;

    private string Endpoint(string action) => $"api/fiscal/documents/{DocumentId}/{action}";

    protected override async Task OnParametersSetAsync()
    {
        // Cleared first so a document of another type, or a load that does not set it, shows no
        // panel instead of the previous document's slip.
        _fiscal = null;
        if (IsReturn)
        {
            await TryAsync(async () => _fiscal = await Api.GetAsync<DocumentFiscalDto>(Endpoint("return-slip")));
        }
        else if (DocumentType is SalesDocumentType.Receipt or SalesDocumentType.Invoice)
        {
            await TryAsync(async () => _fiscal = await Api.GetAsync<DocumentFiscalDto>($"api/fiscal/documents/{DocumentId}"));
        }

        // The picker starts on the printer the slip was last sent to, and is null when there is no
        // slip.
        _printerId = _fiscal?.PrinterId;
        // The move confirmation never carries over to another document.
        _notPrinted = false;
    }

    private async Task PrintAsync()
    {
        _busy = true;
        try
        {
            DocumentFiscalDto? result = null;
            // Returns post without a printer, because the picker is offered only for receipts.
            var ok = await RunAsync(async () => result = IsReturn
                ? await Api.PostAsync<DocumentFiscalDto>(Endpoint("return-slip"))
                : await Api.PostAsync<DocumentFiscalDto>(Endpoint("print"), new FiscalPrintDocumentRequest { PrinterId = _printerId }),
                "Fiscal.Busy.Printing");

            if (ok && result is not null)
            {
                _fiscal = result;
                // Synced to the printer the server used, so Moving is false until staff pick
                // another.
                _printerId = result.PrinterId;
                // A later move off an uncertain print must be confirmed again.
                _notPrinted = false;
                if (result.Status == FiscalJobStatus.Printed)
                    Notifier.Success(IsReturn
                        ? L["Fiscal.JobPrinted"]
                        : L["Fiscal.Printed", result.FiscalNumber ?? ""]);
                else
                    Notifier.Error(result.LastError ?? L["Fiscal.NotPrinted"]);
            }
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>A <c>.app-badge</c> class for a job status.</summary>
    public static string Css(FiscalJobStatus? status) => status switch
    {
        FiscalJobStatus.Printed => "app-badge app-badge-success",
        FiscalJobStatus.Failed => "app-badge app-badge-danger",
        FiscalJobStatus.Printing => "app-badge app-badge-warning",
        _ => "app-badge",
    };

    /// <summary>Whether a printer other than the one the slip was last sent to is picked.</summary>
    private bool Moving => _printerId is { } id && id != _fiscal?.PrinterId;
}
