/*
 * Renders the KSeF section of a sales document form for the document types that go to KSeF. Each
 * time parameters are set it loads the submission and the exchange-rate-date warning for
 * DocumentId, and _loaded holds the body back until that finishes. It then shows the status, the
 * KSeF number with acceptance time, the verification link and the message, followed by a toolbar
 * whose buttons depend on the submission status. Sending posts the document, replaces the
 * submission with the server's result and reloads the warning, while _busy disables Send during
 * the call. Server messages of the form code or code:argument are localized through Text.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;
using PrileNix.Contracts.Client;
using PrileNix.Contracts.Localization;
using PrileNix.Ksef.Contracts;
using PrileNix.Sales.Contracts;
using Syncfusion.Blazor.Buttons;

namespace PrileNix.Ksef.Client;

/// <summary>
/// Panel KSeF na formatce dokumentu sprzedaży: status wysyłki, numer KSeF, link weryfikacyjny,
/// komunikat, ostrzeżenie o dacie kursu oraz wysyłka, wydruk potwierdzenia, podgląd i XML faktury.
/// </summary>
public class DocumentKsefPanel : PluginComponentBase
{
    /// <summary>
    /// Null when the server returned no submission. The panel then shows only the "not sent" badge,
    /// and Send is offered.
    /// </summary>
    private KsefSubmissionDto? _submission;
    /// <summary>
    /// Null hides the alert paragraph. LoadWarningAsync overwrites it on load and after each send.
    /// </summary>
    private KsefRateWarningDto? _rateWarning;
    /// <summary>
    /// Reset at each parameter set and set again once the load call returns, so meanwhile only the
    /// heading renders.
    /// </summary>
    private bool _loaded;
    /// <summary>
    /// True only while SendAsync runs, which disables the Send button against a second click.
    /// </summary>
    private bool _busy;

    [Parameter] public Guid DocumentId { get; set; }

    /// <summary>Typ dokumentu. Dla części typów panel się nie pokazuje.</summary>
    [Parameter] public SalesDocumentType? DocumentType { get; set; }

    [Inject] private IJSRuntime Js { get; set; } = null!;
    [Inject] private IPrintService Prints { get; set; } = null!;

    /// <summary>
    /// A null DocumentType matches none of the three excluded types, so the panel treats it as a
    /// KSeF document and loads it.
    /// </summary>
    private bool Sent => !(DocumentType is SalesDocumentType.Receipt or SalesDocumentType.ReceiptReturn or SalesDocumentType.Proforma);

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        if (Sent)
        {
            // The heading is drawn even before loading ends, so the section does not jump in
            // later.
            __builder.AddMarkupContent(0, "<h3>KSeF</h3>");
        }
        if (_loaded && Sent)
        {
            __builder.OpenElement(1, "div");
            __builder.AddAttribute(2, "class", "app-summary");
            if (_submission is not { } submission)
            {
                __builder.OpenElement(3, "div");
                __builder.OpenElement(4, "span");
                __builder.AddAttribute(5, "class", "app-badge");
                __builder.AddContent(6, (string)L["Ksef.NotSent"]);
                __builder.CloseElement();
                __builder.CloseElement();
            }
            else
            {
                __builder.OpenElement(7, "div");
                __builder.OpenElement(8, "span");
                __builder.AddAttribute(9, "class", "app-label");
                __builder.AddContent(10, (string)L["Common.Status"]);
                __builder.CloseElement();
                __builder.OpenElement(11, "span");
                // Css maps the status to a badge class, and L.Enum gives its localized name.
                __builder.AddAttribute(12, "class", Css(submission.Status));
                __builder.AddContent(13, L.Enum(submission.Status));
                __builder.CloseElement();
                __builder.CloseElement();

                if (submission.KsefNumber is { } number)
                {
                    __builder.OpenElement(14, "div");
                    __builder.OpenElement(15, "span");
                    __builder.AddAttribute(16, "class", "app-label");
                    __builder.AddContent(17, (string)L["Ksef.Number"]);
                    __builder.CloseElement();
                    __builder.OpenElement(18, "strong");
                    __builder.AddContent(19, number);
                    __builder.CloseElement();
                    __builder.AddMarkupContent(20, " · ");
                    // A null AcceptedAt adds no text, leaving only the separator after the number;
                    // otherwise it is local time in the short "g" pattern.
                    __builder.AddContent(21, submission.AcceptedAt?.ToLocalTime().ToString("g"));
                    __builder.CloseElement();
                }

                if (submission.VerificationUrl is { } url)
                {
                    __builder.OpenElement(22, "div");
                    __builder.OpenElement(23, "span");
                    __builder.AddAttribute(24, "class", "app-label");
                    __builder.AddContent(25, (string)L["Ksef.Verification"]);
                    __builder.CloseElement();
                    __builder.OpenElement(26, "a");
                    __builder.AddAttribute(27, "href", url);
                    __builder.AddAttribute(28, "target", "_blank");
                    // With target _blank, noopener keeps the verification page from reaching this
                    // window through window.opener.
                    __builder.AddAttribute(29, "rel", "noopener noreferrer");
                    __builder.AddContent(30, (string)L["Ksef.VerificationOpen"]);
                    __builder.CloseElement();
                    __builder.CloseElement();
                }

                if (submission.Message is { } message)
                {
                    __builder.OpenElement(31, "div");
                    __builder.OpenElement(32, "span");
                    __builder.AddAttribute(33, "class", "app-label");
                    __builder.AddContent(34, (string)L["Ksef.Message"]);
                    __builder.CloseElement();
                    __builder.OpenElement(35, "span");
                    // A message beside Pending is progress information and is shown plain; for any
                    // other status it gets the error style.
                    __builder.AddAttribute(36, "class", submission.Status == KsefSubmissionStatus.Pending ? "" : "app-error");
                    __builder.AddContent(37, Text(message));
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
            }
            __builder.CloseElement();

            if (_rateWarning is { } warning)
            {
                __builder.OpenElement(38, "p");
                __builder.AddAttribute(39, "class", "app-error");
                __builder.AddAttribute(40, "role", "alert");
                // The resource key depends on whether the invoice was already accepted, and the
                // template receives the issue, send and rate dates as short date strings.
                __builder.AddContent(41, (string)L[warning.Accepted ? "Ksef.RateWarning.Sent" : "Ksef.RateWarning.Waiting",
                    warning.IssuedOn.ToString("d"), warning.SentOn.ToString("d"), warning.RateDay.ToString("d")]);
                __builder.CloseElement();
            }

            __builder.OpenElement(42, "div");
            __builder.AddAttribute(43, "class", "app-toolbar");
            // Sending and Cancelled hide both Send and the confirmation print (a frozen offline
            // document is Pending on the server, so it keeps Send).
            // With no submission the status is null, which is not Accepted, so Send is offered.
            if (!(_submission?.Status is KsefSubmissionStatus.Sending or KsefSubmissionStatus.Cancelled))
            {
                // Accepted swaps Send for the confirmation print. Any other status that reaches
                // here, or no submission at all, keeps Send.
                if (_submission?.Status != KsefSubmissionStatus.Accepted)
                {
                    __builder.OpenComponent<SfButton>(44);
                    __builder.AddComponentParameter(45, "CssClass", "e-primary");
                    __builder.AddComponentParameter(46, "IconCss", "e-icons e-send");
                    __builder.AddComponentParameter(47, "Disabled", _busy);
                    __builder.AddComponentParameter(48, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SendAsync));
                    __builder.AddComponentParameter(49, "ChildContent", (RenderFragment)(content => content.AddContent(50, (string)L["Ksef.Send"])));
                    __builder.CloseComponent();
                }
                else
                {
                    __builder.OpenComponent<SfButton>(51);
                    __builder.AddComponentParameter(52, "IconCss", "e-icons e-print");
                    __builder.AddComponentParameter(53, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, PrintAsync));
                    __builder.AddComponentParameter(54, "ChildContent", (RenderFragment)(content => content.AddContent(55, (string)L["Ksef.PrintConfirmation"])));
                    __builder.CloseComponent();
                }
            }
            // Invoice preview and XML stay available in every state except Cancelled, including
            // when nothing was sent yet.
            if (_submission?.Status != KsefSubmissionStatus.Cancelled)
            {
                __builder.OpenComponent<SfButton>(56);
                __builder.AddComponentParameter(57, "IconCss", "e-icons e-print");
                __builder.AddComponentParameter(58, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, InvoiceAsync));
                __builder.AddComponentParameter(59, "ChildContent", (RenderFragment)(content => content.AddContent(60, (string)L["Ksef.Invoice.Print"])));
                __builder.CloseComponent();
                __builder.AddMarkupContent(61, " ");
                __builder.OpenComponent<SfButton>(62);
                __builder.AddComponentParameter(63, "CssClass", "e-flat");
                __builder.AddComponentParameter(64, "IconCss", "e-icons e-download");
                __builder.AddComponentParameter(65, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, XmlAsync));
                __builder.AddComponentParameter(66, "ChildContent", (RenderFragment)(content => content.AddContent(67, "XML")));
                __builder.CloseComponent();
            }
            __builder.CloseElement();
        }
    }

    protected override async Task OnParametersSetAsync()
    {
        // Non-KSeF types make no requests, and _loaded stays false so nothing beyond the hidden
        // heading renders.
        if (!Sent)
        {
            return;
        }
        _loaded = false;
        // This reloads on every parameter set, not only when DocumentId changes. If the submission
        // request throws, the warning request in the same lambda is skipped.
        await TryAsync(async () =>
        {
            _submission = await Api.GetAsync<KsefSubmissionDto>($"api/ksef/documents/{DocumentId}");
            await LoadWarningAsync();
        });
        _loaded = true;
    }

    private async Task LoadWarningAsync() =>
        _rateWarning = await Api.GetAsync<KsefRateWarningDto>($"api/ksef/documents/{DocumentId}/rate-warning");

    private async Task SendAsync()
    {
        _busy = true;
        try
        {
            KsefSubmissionDto? result = null;
            // The lambda stores the response in result, and "Ksef.Busy.Sending" is the key passed
            // to RunAsync. The submission is replaced only when RunAsync returns true and a body
            // came back.
            if (await RunAsync(async () => result = await Api.PostAsync<KsefSubmissionDto>($"api/ksef/documents/{DocumentId}/send"), "Ksef.Busy.Sending") && result is not null)
            {
                _submission = result;
                // Sending can change the warning, whose text differs between waiting and accepted,
                // so it is fetched again.
                await LoadWarningAsync();
                if (result.Status == KsefSubmissionStatus.Accepted)
                {
                    // A missing number is passed as an empty string so the template still formats.
                    Notifier.Success(L["Ksef.Accepted", result.KsefNumber ?? ""]);
                }
                else
                {
                    // A server message goes through Text, and without one the localized status
                    // name is shown.
                    Notifier.Error(result.Message is not null ? Text(result.Message) : L.Enum(result.Status));
                }
            }
        }
        finally
        {
            // Runs in finally so an exception from the send cannot leave the button disabled.
            _busy = false;
        }
    }

    /// <summary>
    /// Komunikat z kodem zaczynającym się od „ksef_” (z argumentem po dwukropku lub bez)
    /// tłumaczy przez zasoby; inny komunikat, lub kod bez tłumaczenia, zwraca bez zmian.
    /// </summary>
    private string Text(string message)
    {
        // Only the first colon splits. For "ksef_x:a:b" the code is "ksef_x", the resource key is
        // "Error.ksef_x" and the argument is "a:b".
        int colon = message.IndexOf(':');
        string code = colon < 0 ? message : message[..colon];
        // The prefix check is ordinal, so it is case-sensitive. "KSEF_x" is returned unchanged.
        if (!code.StartsWith("ksef_", StringComparison.Ordinal))
        {
            return message;
        }
        LocalizedString text = colon < 0 ? L["Error." + code] : L["Error." + code, message[(colon + 1)..]];
        // Without a resource entry the raw message is shown instead of the key name.
        return text.ResourceNotFound ? message : text.Value;
    }

    private Task PrintAsync() => Prints.ShowAsync("ksef.confirmation", DocumentId, L["Ksef.Confirmation"]);

    private async Task InvoiceAsync()
    {
        await Prints.ShowAsync("ksef.invoice", DocumentId, L["Ksef.Invoice.Print"]);
        // After the preview call returns, the submission is read again so the panel shows the
        // server's current state.
        await TryAsync(async () => _submission = await Api.GetAsync<KsefSubmissionDto>($"api/ksef/documents/{DocumentId}"));
    }

    private Task XmlAsync() => TryAsync(async () =>
    {
        byte[] xml = await Api.GetBytesAsync($"api/ksef/documents/{DocumentId}/xml");
        // The bytes are decoded as UTF-8 and handed as text to the JavaScript helper with a fixed
        // file name.
        await Js.InvokeVoidAsync("prilenix.downloadText", "faktura-ksef.xml", System.Text.Encoding.UTF8.GetString(xml));
    });

    /// <summary>
    /// Pending gets the warning style. Any other status gets the plain badge.
    /// </summary>
    public static string Css(KsefSubmissionStatus status) => status switch
    {
        KsefSubmissionStatus.Accepted => "app-badge app-badge-success",
        KsefSubmissionStatus.Rejected => "app-badge app-badge-danger",
        KsefSubmissionStatus.Pending => "app-badge app-badge-warning",
        _ => "app-badge",
    };
}
