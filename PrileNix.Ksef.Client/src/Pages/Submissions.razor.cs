/*
 * Renders the submission queue page: a header with a send-now button, a status bar, and a
 * configurable grid for list key "ksef.submissions" whose expanded rows show a document panel.
 * Failed or rejected rows also get a retry button. The grid reference captured during rendering is
 * how both a successful retry and any finished "ksef.send" operation refresh the list. The handler
 * for Operations.Finished is attached on initialization and detached on dispose, so it does not
 * outlive the page.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Syncfusion.Blazor.Buttons;
using PrileNix.Contracts.Client;
using PrileNix.Contracts.Client.Lists;
using PrileNix.Contracts.Operations;
using PrileNix.Ksef.Contracts;

namespace PrileNix.Ksef.Client.Pages;

/// <summary>Ksef → Submissions — kolejka wysyłki: grid z retry oraz detail z panelem dokumentu.</summary>
[Authorize(Policy = "Permission:ksef.send")]
[Route("/ksef/submissions")]
public class Submissions : PluginComponentBase
{
    /// <summary>
    /// Stays null until the first render captures the grid, so every refresh path checks it first.
    /// </summary>
    private ConfigurableGrid? _grid;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(t => t.AddContent(2, (string)L["Ksef.Submissions"])));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "app-page-header");
        builder.OpenElement(6, "h1");
        builder.AddContent(7, (string)L["Ksef.Submissions"]);
        builder.CloseElement();
        builder.AddMarkupContent(8, "\n    ");
        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "app-actions");
        builder.OpenComponent<BusyButton>(11);
        builder.AddComponentParameter(12, "CssClass", "e-primary");
        builder.AddComponentParameter(13, "IconCss", "e-icons e-upload-1");
        builder.AddComponentParameter(14, "OnClick", EventCallback.Factory.Create(this, SendNowAsync));
        builder.AddAttribute(15, "ChildContent", (RenderFragment)(t => t.AddContent(16, (string)L["Ksef.SendNow"])));
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(17, "\n\n");
        builder.OpenComponent<KsefStatusBar>(18);
        builder.CloseComponent();
        builder.AddMarkupContent(19, "\n\n");
        builder.OpenComponent<ConfigurableGrid>(20);
        builder.AddComponentParameter(21, "ListKey", "ksef.submissions");
        builder.AddComponentParameter(22, "DetailTemplate", Detail);
        // Reassigned whenever the renderer captures the grid instance, which keeps refreshes
        // pointed at the live component.
        builder.AddComponentReferenceCapture(23, value => _grid = (ConfigurableGrid)value);
        builder.CloseComponent();
    }

    /// <inheritdoc />
    protected override void OnInitialized()
    {
        base.OnInitialized();
        // Must be matched by the unsubscription in Dispose, or the shared event would keep calling
        // into a disposed page.
        Operations.Finished += OnOperationFinished;
    }

    // Kliknięcie "Wyślij teraz" uruchamia wysyłkę w tle — maszyna
    // postępu pokazuje jej przebieg. Na koniec odświeża grid.
    private Task SendNowAsync() => StartInBackgroundAsync(
        () => Api.PostAsync<OperationDto>("api/ksef/submissions/send-now"));

    private void OnOperationFinished(OperationDto operation)
    {
        // Only send operations trigger a refresh; other finished operations are ignored.
        if (operation.Kind == "ksef.send" && _grid != null)
        {
            // InvokeAsync runs the refresh on the component's dispatcher even if the event fires
            // on another thread; the returned task is discarded.
            _ = InvokeAsync(_grid.RefreshAsync);
        }
    }

    protected override void Dispose(bool disposing)
    {
        Operations.Finished -= OnOperationFinished;
        base.Dispose(disposing);
    }

    private RenderFragment<ListRow> Detail => row => b =>
    {
        b.OpenElement(24, "div");
        b.OpenComponent<DocumentKsefPanel>(25);
        // A missing or unparsable DocumentId falls back to Guid.Empty rather than throwing.
        b.AddComponentParameter(26, nameof(DocumentKsefPanel.DocumentId), Guid.TryParse(row.Text("DocumentId"), out var id) ? id : Guid.Empty);
        b.CloseComponent();
        // Rows in any other status, including unparsed ones, get no retry button.
        if (row.Enum<KsefSubmissionStatus>("Status") is KsefSubmissionStatus.Failed or KsefSubmissionStatus.Rejected)
        {
            b.OpenComponent<SfButton>(27);
            b.AddComponentParameter(28, "CssClass", "e-small");
            b.AddComponentParameter(29, "IconCss", "e-icons e-refresh");
            // Each row's lambda captures its own row.Id, so a click retries exactly that
            // submission.
            b.AddComponentParameter(30, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RetryAsync(row.Id)));
            b.AddAttribute(31, "ChildContent", (RenderFragment)(c => c.AddContent(32, (string)L["Ksef.Retry"])));
            b.CloseComponent();
        }
        b.CloseElement();
    };

    private async Task RetryAsync(Guid id)
    {
        // The grid reloads only when TryAsync reports success.
        if (await TryAsync(() => Api.PostAsync($"api/ksef/submissions/{id}/retry", new { }), "Ksef.Queued") && _grid != null)
        {
            await _grid.RefreshAsync();
        }
    }
}
