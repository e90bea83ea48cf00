/*
 * Lists the signed-in account's sales documents in a table and lets each row be downloaded as a
 * PDF. OnInitializedAsync fetches the list once into _documents when the session is signed in.
 * RenderContent then shows any error, followed by either an empty-state message for a list with no
 * items or the table. Each row's button calls DownloadAsync with that row's document.
 * DownloadAsync asks the API for the PDF in the portal culture's language and saves it under a
 * name derived from the document number.
 */
using PrileNix.Contracts.Localization;
using PrileNix.Sales.Contracts;

namespace PrileNix.Sales.Portal.Pages;

[Route("/documents")]
public class Documents : PortalComponentBase
{
    /// <summary>
    /// Read only by DownloadAsync, to choose the language of the generated PDF.
    /// </summary>
    [Inject] private IPortalCulture Culture { get; set; } = null!;

    /// <summary>
    /// Null until the documents request succeeds.
    /// </summary>
    private List<PortalDocumentDto>? _documents;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        RenderFragment title = content => content.AddContent(2, L["Sales.Portal.Documents"]);

        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", title);
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");
        builder.OpenElement(4, "h1");
        builder.AddContent(5, L["Sales.Portal.Documents"]);
        builder.CloseElement();
        builder.AddMarkupContent(6, "\n");
        builder.OpenComponent<RequireSignIn>(7);
        builder.AddAttribute(8, "ChildContent", new RenderFragment(RenderContent));
        builder.CloseComponent();
    }

    private void RenderContent(RenderTreeBuilder builder)
    {
        if (Error is not null)
        {
            builder.OpenElement(9, "p");
            builder.AddAttribute(10, "class", "portal-error");
            builder.AddAttribute(11, "role", "alert");
            builder.AddContent(12, Error);
            builder.CloseElement();
        }

        // An empty list and a missing list are handled differently: Count 0 shows the no-documents
        // message, while null, after a skipped or failed load, shows nothing beyond any error
        // above.
        if (_documents is { Count: 0 })
        {
            builder.OpenElement(13, "p");
            builder.AddAttribute(14, "class", "portal-message");
            builder.AddContent(15, L["Sales.Portal.NoDocuments"]);
            builder.CloseElement();
        }
        else if (_documents is not null)
        {
            builder.OpenElement(16, "div");
            builder.AddAttribute(17, "class", "portal-scroll");
            builder.OpenElement(18, "table");
            builder.AddAttribute(19, "class", "portal-table");

            builder.OpenElement(20, "thead");
            builder.OpenElement(21, "tr");
            builder.OpenElement(22, "th");
            builder.AddContent(23, L["Common.Number"]);
            builder.CloseElement();
            builder.OpenElement(24, "th");
            builder.AddContent(25, L["Common.Type"]);
            builder.CloseElement();
            builder.OpenElement(26, "th");
            builder.AddContent(27, L["Common.Date"]);
            builder.CloseElement();
            builder.OpenElement(28, "th");
            builder.AddAttribute(29, "class", "num");
            builder.AddContent(30, L["Sales.Line.GrossValue"]);
            builder.CloseElement();
            // Empty header cell over the PDF button column, so the header has as many cells as
            // each body row.
            builder.AddMarkupContent(31, "<th></th>");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(32, "\n                ");

            builder.OpenElement(33, "tbody");
            // Sequence numbers inside the loop are the same for every row: Blazor expects them to
            // follow source position, not iteration, and diffs repeated rows in order.
            foreach (var document in _documents)
            {
                builder.OpenElement(34, "tr");
                builder.OpenElement(35, "td");
                builder.AddContent(36, document.Number);
                builder.CloseElement();
                builder.AddMarkupContent(37, "\n                            ");
                builder.OpenElement(38, "td");
                builder.AddContent(39, L.Enum(document.Type));
                builder.CloseElement();
                builder.AddMarkupContent(40, "\n                            ");
                builder.OpenElement(41, "td");
                // Converted to local time, then formatted with the current culture's short date
                // pattern "d".
                builder.AddContent(42, document.IssuedAt.ToLocalTime().ToString("d"));
                builder.CloseElement();
                builder.AddMarkupContent(43, "\n                            ");
                builder.OpenElement(44, "td");
                builder.AddAttribute(45, "class", "num");
                builder.AddContent(46, Money(document.GrossTotal));
                builder.CloseElement();
                builder.AddMarkupContent(47, "\n                            ");
                builder.OpenElement(48, "td");
                builder.OpenElement(49, "button");
                builder.AddAttribute(50, "type", "button");
                builder.AddAttribute(51, "class", "portal-link-button");
                // The foreach variable is fresh in each iteration, so each lambda captures its own
                // row's document rather than the last one.
                builder.AddAttribute(52, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DownloadAsync(document)));
                builder.AddContent(53, "PDF");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }
    }

    protected override async Task OnInitializedAsync()
    {
        if (!Session.IsSignedIn)
        {
            return;
        }

        // Same guard as on the account page: without a session no request is made and _documents
        // stays null, so neither table nor message appears.
        await TryAsync(async () => { _documents = await Api.GetAsync<List<PortalDocumentDto>>($"{SalesPortalPlugin.Api}/documents"); });
    }

    private Task DownloadAsync(PortalDocumentDto document)
    {
        return TryAsync(() =>
        {
            // A slash would act as a path separator in a file name, so a number such as INV/7 is
            // saved as INV-7.pdf.
            var fileName = document.Number.Replace('/', '-') + ".pdf";

            // The id picks the document on the server and the lang query asks for the PDF in the
            // portal's current language; the returned task runs inside TryAsync.
            return Api.DownloadAsync($"{SalesPortalPlugin.Api}/documents/{document.Id}/pdf?lang={Culture.Language}", fileName);
        });
    }
}
