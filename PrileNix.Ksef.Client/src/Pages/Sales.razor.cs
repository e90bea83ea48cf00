using System.Linq.Expressions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Syncfusion.Blazor.Buttons;
using Syncfusion.Blazor.Calendars;
using Syncfusion.Blazor.DropDowns;
using Syncfusion.Blazor.Inputs;
using Syncfusion.Blazor.Popups;
using PrileNix.Contracts.Client;
using PrileNix.Contracts.Client.Lists;
using PrileNix.Contracts.Client.Navigation;
using PrileNix.Contracts.Lists;
using PrileNix.Contracts.Localization;
using PrileNix.Contracts.Operations;
using PrileNix.Ksef.Contracts;

namespace PrileNix.Ksef.Client.Pages;

/// <summary>Sprzedaż — pobranie, przegląd i wczytanie.</summary>
[Authorize(Policy = "Permission:ksef.sales_import")]
[Route("/ksef/sales")]
public class Sales : PluginComponentBase
{
    /// <summary>
    /// Renders the preview of a sale document through the print service, keyed by
    /// "ksef.sale-invoice".
    /// </summary>
    [Inject] private IPrintService Prints { get; set; } = null!;

    /// <summary>
    /// Built once in the constructor, so every render hands the grid the same list instances.
    /// </summary>
    private readonly IReadOnlyList<RibbonAction> _ribbon;
    /// <summary>
    /// Row actions are filtered per row by their When predicates. Preview has no status condition.
    /// </summary>
    private readonly IReadOnlyList<ListAction<ListRow>> _actions;

    private ConfigurableGrid? _grid;
    private SaleImportDialog? _import;
    private bool _busy;
    private bool _fetchOpen;
    private bool _skipOpen;
    private Guid _id;
    private KsefSaleFetchRequest _fetch = new();
    private KsefRejectRequest _skip = new();

    public Sales()
    {
        _ribbon =
        [
            new RibbonAction { Key = "ksef.sales.fetch", LabelKey = "Ksef.Sales.Fetch", Icon = "e-icons e-download",
                Color = ActionColor.Primary, Group = "process", Run = OpenFetch, Receiver = this },
            new RibbonAction { Key = "ksef.sales.import-all", LabelKey = "Ksef.Sales.ImportAll", Icon = "e-icons e-check",
                Group = "process", Order = 1, ConfirmKey = "Ksef.Sales.ImportAllConfirm", Run = ImportAllAsync, Receiver = this },
        ];

        // Import is offered only for New rows. Skip is offered for New or Imported,
        // restore for Skipped or Imported. When Status yields null, none of these three is
        // offered.
        _actions =
        [
            new ListAction<ListRow> { Key = "ksef.sales.import", LabelKey = "Ksef.Sales.Import", Icon = "e-icons e-check",
                Color = ActionColor.Success, Placement = ListActionPlacement.Menu, Order = 10,
                When = row => Status(row) == KsefSaleStatus.New,
                Run = row => _import!.OpenAsync(row.Id) },
            new ListAction<ListRow> { Key = "ksef.sales.preview", LabelKey = "Ksef.Sales.Preview", Icon = "e-icons e-eye",
                Placement = ListActionPlacement.Menu, Order = 20,
                Run = row => Prints.ShowAsync("ksef.sale-invoice", row.Id, row.Text("InvoiceNumber") ?? L["Ksef.Sale"]) },
            new ListAction<ListRow> { Key = "ksef.sales.skip", LabelKey = "Ksef.Sales.Skip", Icon = "e-icons e-close",
                Order = 30, When = row => Status(row) is KsefSaleStatus.New or KsefSaleStatus.Imported,
                Run = OpenSkip },
            new ListAction<ListRow> { Key = "ksef.sales.restore", LabelKey = "Ksef.Sales.Restore", Icon = "e-icons e-undo",
                Order = 40, When = row => Status(row) is KsefSaleStatus.Skipped or KsefSaleStatus.Imported,
                Run = row => RestoreAsync(row.Id) },
        ];
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed literals so Blazor's diff matches frames between renders.
        // Each nested RenderFragment numbers from 0 in its own builder.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(0, L["Ksef.Sales"])));
        builder.CloseComponent();

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "app-page-header");
        builder.OpenElement(4, "h1");
        builder.AddContent(5, L["Ksef.Sales"]);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(6, "p");
        builder.AddAttribute(7, "class", "app-message");
        builder.AddContent(8, L["Ksef.Sales.Hint"]);
        builder.CloseElement();

        builder.OpenComponent<ConfigurableGrid>(9);
        builder.AddComponentParameter(10, "ListKey", "ksef.sales");
        builder.AddComponentParameter(11, "DetailTemplate", Detail);
        builder.AddComponentParameter(12, "RibbonActions", _ribbon);
        builder.AddComponentParameter(13, "Actions", _actions);
        // Kept so RefreshAsync can reload the grid after operations, skips and restores.
        builder.AddComponentReferenceCapture(14, grid => _grid = (ConfigurableGrid)grid);
        builder.CloseComponent();

        builder.OpenComponent<SaleImportDialog>(15);
        // A successful import from the dialog reloads the list.
        builder.AddComponentParameter(16, "OnImported", EventCallback.Factory.Create(this, RefreshAsync));
        builder.AddComponentReferenceCapture(17, dialog => _import = (SaleImportDialog)dialog);
        builder.CloseComponent();

        builder.OpenComponent<SfDialog>(18);
        builder.AddComponentParameter(19, "IsModal", true);
        builder.AddComponentParameter(20, "Width", "460px");
        builder.AddComponentParameter(21, "ShowCloseIcon", true);
        // Visible is bound two-way with VisibleChanged. Without the callback, closing through the
        // icon would leave _fetchOpen true and the next render would reopen the dialog.
        builder.AddComponentParameter(22, "Visible", _fetchOpen);
        builder.AddComponentParameter(23, "VisibleChanged", EventCallback.Factory.Create<bool>(this, value => _fetchOpen = value));
        builder.AddAttribute(24, "ChildContent", (RenderFragment)(dialog =>
        {
            dialog.OpenComponent<DialogTemplates>(0);
            dialog.AddAttribute(1, "Header", (RenderFragment)(header => header.AddContent(0, L["Ksef.Sales.Fetch"])));
            dialog.AddAttribute(2, "Content", (RenderFragment)(content =>
            {
                content.OpenElement(0, "div");
                content.AddAttribute(1, "class", "app-form-columns");

                content.OpenElement(2, "div");
                content.AddAttribute(3, "class", "app-field");
                content.OpenElement(4, "label");
                content.AddAttribute(5, "class", "app-label");
                content.AddContent(6, L["Ksef.Sales.From"]);
                content.AddContent(7, " *");
                content.CloseElement();
                content.OpenComponent<SfDatePicker<DateOnly>>(8);
                // Blocks picking a day after today.
                content.AddComponentParameter(9, "Max", DateTime.Today);
                content.AddComponentParameter(10, "Value", _fetch.From);
                content.AddComponentParameter(11, "ValueChanged", EventCallback.Factory.Create<DateOnly>(this, value => _fetch.From = value));
                content.AddComponentParameter(12, "ValueExpression", (Expression<Func<DateOnly>>)(() => _fetch.From));
                content.CloseComponent();
                content.CloseElement();

                content.OpenElement(13, "div");
                content.AddAttribute(14, "class", "app-field");
                content.OpenElement(15, "label");
                content.AddAttribute(16, "class", "app-label");
                content.AddContent(17, L["Ksef.Sales.To"]);
                content.AddContent(18, " *");
                content.CloseElement();
                content.OpenComponent<SfDatePicker<DateOnly>>(19);
                content.AddComponentParameter(20, "Max", DateTime.Today);
                content.AddComponentParameter(21, "Value", _fetch.To);
                content.AddComponentParameter(22, "ValueChanged", EventCallback.Factory.Create<DateOnly>(this, value => _fetch.To = value));
                content.AddComponentParameter(23, "ValueExpression", (Expression<Func<DateOnly>>)(() => _fetch.To));
                content.CloseComponent();
                content.CloseElement();

                content.CloseElement();

                content.OpenElement(24, "p");
                content.AddAttribute(25, "class", "app-message");
                content.AddContent(26, L["Ksef.Sales.FetchHint"]);
                content.CloseElement();
            }));
            dialog.AddAttribute(3, "FooterTemplate", (RenderFragment)(footer =>
            {
                footer.OpenComponent<SfButton>(0);
                footer.AddComponentParameter(1, "CssClass", "e-primary");
                // Disabled while a request runs, so it cannot be sent twice. Also disabled for an
                // inverted range; From equal to To is allowed and covers a single day.
                footer.AddComponentParameter(2, "Disabled", _busy || _fetch.To < _fetch.From);
                footer.AddComponentParameter(3, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, FetchAsync));
                footer.AddAttribute(4, "ChildContent", (RenderFragment)(label => label.AddContent(0, L["Ksef.Sales.Fetch"])));
                footer.CloseComponent();

                footer.OpenComponent<SfButton>(5);
                footer.AddComponentParameter(6, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _fetchOpen = false));
                footer.AddAttribute(7, "ChildContent", (RenderFragment)(label => label.AddContent(0, L["Common.Cancel"])));
                footer.CloseComponent();
            }));
            dialog.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenComponent<SfDialog>(25);
        builder.AddComponentParameter(26, "IsModal", true);
        builder.AddComponentParameter(27, "Width", "460px");
        builder.AddComponentParameter(28, "ShowCloseIcon", true);
        builder.AddComponentParameter(29, "Visible", _skipOpen);
        builder.AddComponentParameter(30, "VisibleChanged", EventCallback.Factory.Create<bool>(this, value => _skipOpen = value));
        builder.AddAttribute(31, "ChildContent", (RenderFragment)(dialog =>
        {
            dialog.OpenComponent<DialogTemplates>(0);
            dialog.AddAttribute(1, "Header", (RenderFragment)(header => header.AddContent(0, L["Ksef.Sales.Skip"])));
            dialog.AddAttribute(2, "Content", (RenderFragment)(content =>
            {
                content.OpenElement(0, "label");
                content.AddAttribute(1, "class", "app-label");
                content.AddContent(2, L["Ksef.Sales.SkipReason"]);
                content.AddContent(3, " *");
                content.CloseElement();
                content.OpenComponent<SfTextBox>(4);
                content.AddComponentParameter(5, "Multiline", true);
                content.AddComponentParameter(6, "Value", _skip.Reason);
                content.AddComponentParameter(7, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _skip.Reason = value));
                content.AddComponentParameter(8, "ValueExpression", (Expression<Func<string>>)(() => _skip.Reason));
                content.CloseComponent();
            }));
            dialog.AddAttribute(3, "FooterTemplate", (RenderFragment)(footer =>
            {
                footer.OpenComponent<SfButton>(0);
                footer.AddComponentParameter(1, "CssClass", "e-primary");
                // A reason made only of whitespace counts as missing, so skip cannot be sent
                // without a real reason.
                footer.AddComponentParameter(2, "Disabled", _busy || string.IsNullOrWhiteSpace(_skip.Reason));
                footer.AddComponentParameter(3, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SkipAsync));
                footer.AddAttribute(4, "ChildContent", (RenderFragment)(label => label.AddContent(0, L["Ksef.Sales.Skip"])));
                footer.CloseComponent();

                footer.OpenComponent<SfButton>(5);
                footer.AddComponentParameter(6, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _skipOpen = false));
                footer.AddAttribute(7, "ChildContent", (RenderFragment)(label => label.AddContent(0, L["Common.Cancel"])));
                footer.CloseComponent();
            }));
            dialog.CloseComponent();
        }));
        builder.CloseComponent();
    }

    protected override void OnInitialized()
    {
        base.OnInitialized();
        // Removed again in Dispose. Otherwise the operations service would keep a reference to
        // this page and refresh a grid that is gone.
        Operations.Finished += OnOperationFinished;
    }

    /// <summary>
    /// Reads the "Status" column as KsefSaleStatus; returns null when the value is missing.
    /// </summary>
    private static KsefSaleStatus? Status(ListRow row) => row.Enum<KsefSaleStatus>("Status");

    private RenderFragment<ListRow> Detail => row => builder =>
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "app-summary");

        builder.OpenElement(2, "div");
        builder.OpenElement(3, "span");
        builder.AddAttribute(4, "class", "app-label");
        builder.AddContent(5, L["Ksef.Number"]);
        builder.CloseElement();
        builder.AddContent(6, row.Text("KsefNumber"));
        builder.CloseElement();

        // The document link appears only once the sale has a DocumentId.
        if (row.Text("DocumentId") is { } document)
        {
            builder.OpenElement(7, "div");
            builder.OpenElement(8, "span");
            builder.AddAttribute(9, "class", "app-label");
            builder.AddContent(10, L["Sales.Document"]);
            builder.CloseElement();
            builder.OpenComponent<InternalLink>(11);
            builder.AddComponentParameter(12, "Href", $"sales/documents/{document}");
            builder.AddAttribute(13, "ChildContent", (RenderFragment)(link => link.AddContent(0, row.Text("DocumentNumber"))));
            builder.CloseComponent();
            builder.CloseElement();
        }

        // True shows Settled and false shows History. A missing or non-boolean value hides the line.
        if (row["Settled"] is bool settled)
        {
            builder.OpenElement(14, "div");
            builder.OpenElement(15, "span");
            builder.AddAttribute(16, "class", "app-label");
            builder.AddContent(17, L["Ksef.Sales.Mode"]);
            builder.CloseElement();
            builder.AddContent(18, L.Enum(settled ? KsefSaleMode.Settled : KsefSaleMode.History));
            builder.CloseElement();
        }

        // Stored messages are passed through SaleImportDialog.Describe before display; an empty
        // message shows nothing.
        if (row.Text("Message") is { Length: > 0 } message)
        {
            builder.OpenElement(19, "div");
            builder.OpenElement(20, "span");
            builder.AddAttribute(21, "class", "app-label");
            builder.AddContent(22, L["Ksef.Message"]);
            builder.CloseElement();
            builder.AddContent(23, SaleImportDialog.Describe(L, message));
            builder.CloseElement();
        }

        if (row.Text("DecidedBy") is { Length: > 0 } by)
        {
            builder.OpenElement(24, "div");
            builder.OpenElement(25, "span");
            builder.AddAttribute(26, "class", "app-label");
            builder.AddContent(27, L["Ksef.Sales.DecidedBy"]);
            builder.CloseElement();
            builder.AddContent(28, by);
            builder.CloseElement();
        }

        // This button appears only for New rows, as does the Import context action. Both open the
        // same dialog.
        if (Status(row) == KsefSaleStatus.New)
        {
            builder.OpenComponent<SfButton>(29);
            builder.AddComponentParameter(30, "CssClass", "e-small e-flat");
            builder.AddComponentParameter(31, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _import!.OpenAsync(row.Id)));
            builder.AddAttribute(32, "ChildContent", (RenderFragment)(label => label.AddContent(0, L["Sales.Line.Details"])));
            builder.CloseComponent();
        }

        builder.CloseElement();
    };

    private Task OpenFetch()
    {
        // Each opening starts a fresh request and drops earlier edits. On day D the range is D−30
        // to D, both inclusive.
        var today = DateOnly.FromDateTime(DateTime.Today);
        _fetch = new KsefSaleFetchRequest { From = today.AddDays(-30), To = today };
        _fetchOpen = true;
        return Task.CompletedTask;
    }

    private async Task FetchAsync()
    {
        // _busy disables the Fetch button during the call. finally clears it even when the call
        // throws.
        _busy = true;
        try
        {
            // The dialog closes only when a background operation is returned. Otherwise it stays
            // open with the entered range so the user can retry.
            if (await StartInBackgroundAsync(() => Api.PostAsync<OperationDto>("api/ksef/sales/fetch", _fetch)) is not null)
            {
                _fetchOpen = false;
            }
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// Confirmation comes from the ribbon action's ConfirmKey. The list refreshes when the
    /// operation finishes, not when this call returns.
    /// </summary>
    private Task ImportAllAsync() =>
        StartInBackgroundAsync(() => Api.PostAsync<OperationDto>("api/ksef/sales/import-all"));

    private void OnOperationFinished(OperationDto operation)
    {
        // Only fetch and import operations change this list; all other kinds are ignored.
        if (operation.Kind is "ksef.sales.fetch" or "ksef.sales.import")
        {
            // InvokeAsync runs the refresh on the component's dispatcher, because the event may be
            // raised outside it. The handler does not wait for the refresh.
            _ = InvokeAsync(RefreshAsync);
        }
    }

    protected override void Dispose(bool disposing)
    {
        Operations.Finished -= OnOperationFinished;
        base.Dispose(disposing);
    }

    private Task OpenSkip(ListRow row)
    {
        // Stored because the skip request is sent later from the dialog, after the row is no
        // longer at hand.
        _id = row.Id;
        // A new request clears the reason left from the previous row.
        _skip = new KsefRejectRequest();
        _skipOpen = true;
        // The call comes from a grid action, not from an event handler of this component, so an
        // explicit re-render is needed to show the dialog.
        StateHasChanged();
        return Task.CompletedTask;
    }

    private async Task SkipAsync()
    {
        // On failure the dialog stays open and keeps the typed reason.
        if (await TryAsync(() => Api.PostAsync($"api/ksef/sales/{_id}/skip", _skip), "Common.Saved"))
        {
            _skipOpen = false;
            await RefreshAsync();
        }
    }

    private async Task RestoreAsync(Guid id)
    {
        // Sends an empty JSON object as the body.
        if (await TryAsync(() => Api.PostAsync($"api/ksef/sales/{id}/restore", new { }), "Common.Saved"))
        {
            await RefreshAsync();
        }
    }

    /// <summary>
    /// Before the first render the grid is null, and the refresh completes without doing anything.
    /// </summary>
    private Task RefreshAsync() => _grid?.RefreshAsync() ?? Task.CompletedTask;
}
