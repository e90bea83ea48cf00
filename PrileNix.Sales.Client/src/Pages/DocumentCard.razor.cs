/*
 * Renders the sales document card: a header holding the print actions, an optional denial message
 * for the KSeF confirmation print, and the DocumentView body. OnParametersSetAsync loads the
 * document detail through Api and derives the KSeF, archive and syvario refund flags from it. When
 * the document is eligible it also asks the print check endpoint, and it sets _loaded last.
 * RenderActions reads that shared state, and each button hands a print key, an entity id and a
 * title to IPrintService.ShowAsync.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Syncfusion.Blazor.Buttons;
using PrileNix.Contracts.Client;
using PrileNix.Contracts.Client.Navigation;
using PrileNix.Contracts.Printing;
using PrileNix.Sales.Contracts;

namespace PrileNix.Sales.Client.Pages;

/// <summary>
/// Karta dokumentu sprzedaży: podgląd dokumentu z wydrukami (potwierdzenie KSeF,
/// zestawienie, wydania magazynowe).
/// </summary>
[Authorize(Policy = "Permission:sales.orders.view")]
[Route("/sales/documents/{Id:guid}")]
public class DocumentCard : PluginComponentBase
{
    /// <summary>
    /// Null until the document loads; Title and the KSeF preview caption fall back to localized
    /// text while it is null.
    /// </summary>
    private string? _number;
    private bool _loaded;
    private bool _archived;
    private bool _toKsef;
    private bool _syvarioRefund;
    /// <summary>
    /// Starts empty, so the goods issue loop renders no buttons before the first load.
    /// </summary>
    private IReadOnlyList<SalesShipmentDto> _goodsIssues = [];

    [Parameter]
    public Guid Id { get; set; }

    string Title => _number ?? L["Sales.Document"];

    [Inject]
    private IPrintService Print { get; set; } = default!;

    /// <summary>
    /// Stays null when the document is not eligible for the KSeF confirmation, so neither the
    /// denial message nor the KSeF button appears.
    /// </summary>
    private PrintCheckDto? _check;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<CardHeader>(0);
        builder.AddComponentParameter(1, "Title", Title);
        builder.AddComponentParameter(2, "FallbackHref", "sales/documents");
        builder.AddComponentParameter(3, "FallbackText", (string)L["Sales.Documents"]);
        builder.AddComponentParameter(4, "ChildContent", (RenderFragment)RenderActions);
        builder.CloseComponent();

        // Only an explicit denial shows a message; a null check shows nothing.
        if (_check is { Allowed: false } check)
        {
            builder.OpenElement(5, "p");
            builder.AddAttribute(6, "class", "app-message");
            builder.AddAttribute(7, "role", "status");
            builder.AddContent(8, check.Reason);
            builder.CloseElement();
        }

        builder.OpenComponent<DocumentView>(9);
        builder.AddComponentParameter(10, "DocumentId", Id);
        builder.CloseComponent();
    }

    /// <summary>
    /// Passed to CardHeader as its ChildContent, so these buttons render inside the header.
    /// </summary>
    private void RenderActions(RenderTreeBuilder builder)
    {
        // Archived documents and syvario refunds get no print actions at all, and nothing appears
        // before the first load completes.
        if (!_loaded || _archived || _syvarioRefund)
            return;

        if (_toKsef)
        {
            builder.OpenComponent<SfButton>(0);
            builder.AddComponentParameter(1, "IconCss", "e-icons e-print");
            // Disabled unless the check explicitly allows printing, so a null check result also
            // disables the button.
            builder.AddComponentParameter(2, "Disabled", _check?.Allowed != true);
            // The denial reason becomes the button tooltip.
            builder.AddComponentParameter(3, "title", _check?.Reason);
            builder.AddComponentParameter(4, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this,
                () => Print.ShowAsync("ksef.confirmation", Id, _number ?? (string)L["Print.Preview"])));
            builder.AddComponentParameter(5, "ChildContent",
                (RenderFragment)(content => content.AddContent(0, (string)L["Print.Print"])));
            builder.CloseComponent();
        }

        builder.OpenComponent<SfButton>(6);
        builder.AddComponentParameter(7, "IconCss", "e-icons e-print");
        builder.AddComponentParameter(8, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this,
            () => Print.ShowAsync("sales.statement", Id, (string)L["Print.Statement"] + " " + _number)));
        builder.AddComponentParameter(9, "ChildContent",
            (RenderFragment)(content => content.AddContent(0, (string)L["Print.Statement"])));
        builder.CloseComponent();

        foreach (var issue in _goodsIssues)
        {
            builder.OpenComponent<SfButton>(10);
            builder.AddComponentParameter(11, "IconCss", "e-icons e-print");
            builder.AddComponentParameter(12, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this,
                () => Print.ShowAsync("inventory.movement", issue.MovementId, issue.MovementNumber)));
            builder.AddComponentParameter(13, "ChildContent",
                (RenderFragment)(content => content.AddContent(0, issue.MovementNumber)));
            builder.CloseComponent();
        }
    }

    /// <summary>
    /// Sprawdza, czy wydruk potwierdzenia KSeF jest dozwolony; błąd API zamienia na odmowę
    /// z kodem i komunikatem błędu.
    /// </summary>
    private async Task<PrintCheckDto?> CheckAsync()
    {
        try
        {
            // For example, Id X is checked at api/print/ksef.confirmation/X/check.
            return await Api.GetAsync<PrintCheckDto>($"api/print/ksef.confirmation/{Id}/check");
        }
        catch (ApiException e)
        {
            // Catching here lets the document load finish with a denial shown instead of failing.
            // Other exception types still propagate.
            return new PrintCheckDto(false, e.Error.Code, e.Error.Message);
        }
    }

    protected override Task OnParametersSetAsync() => TryAsync(async () =>
    {
        // Runs on every parameter set, so navigating to another Id reloads all the state below.
        var document = await Api.GetAsync<SalesDocumentDetailDto>($"api/sales/documents/{Id}");

        // The KSeF confirmation applies only to documents that are not archived, not marked
        // outside KSeF, and not PA, syvario or syvario refund.
        _toKsef = document is { ArchiveSource: null, OutsideKsef: false }
                  && document.Type is not (SalesDocumentType.Receipt or SalesDocumentType.SyvarioRefund);
        // Trace: a SyvarioRefund gives _toKsef false and _syvarioRefund true, so RenderActions
        // returns early. A non-archived Receipt inside KSeF gives _toKsef false without a check,
        // yet still shows the statement and goods issue buttons.
        _syvarioRefund = document.Type == SalesDocumentType.SyvarioRefund;
        // Awaited before _loaded is set, so the button's Disabled state reflects the finished
        // check.
        _check = _toKsef ? await CheckAsync() : null;
        _goodsIssues = document.GoodsIssues;
        _number = document.Number;
        _archived = document.ArchiveSource is not null;
        // Set last so actions appear only once the flags, the check and the goods issues are all
        // in place.
        _loaded = true;
    });
}
