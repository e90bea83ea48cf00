/*
 * A sales documents screen with three tabs: approved documents, open drafts and corrections. The
 * two document tabs render a ConfigurableGrid over the same list key, and only the fixed filter
 * differs between them. The drafts tab renders a table built from a drafts API call. Row actions
 * and ribbon actions open the sale, external-document, correction and delete dialogs. The
 * callbacks from those dialogs refresh the grid, reload drafts or navigate. When Routed is set,
 * the active tab follows the Tab parameter through navigation; otherwise it is kept in a local
 * field. An optional CustomerId narrows both grids and the drafts table to one customer.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Syncfusion.Blazor.Buttons;
using PrileNix.Contracts.Client;
using PrileNix.Contracts.Client.Lists;
using PrileNix.Contracts.Lists;
using PrileNix.Contracts.Localization;
using PrileNix.Sales.Client.Pages;
using PrileNix.Sales.Contracts;

namespace PrileNix.Sales.Client;

/// <summary>
/// L, Api, Notifier, TryAsync and HasPermissionAsync are not declared here, so they come from
/// PluginComponentBase.
/// </summary>
public class DocumentList : PluginComponentBase
{
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private IPrintService Print { get; set; } = default!;
    /// <summary>
    /// Set by reference capture on the approved or corrections tab. Every refresh below checks it
    /// for null, because it stays null until one of those grids has rendered.
    /// </summary>
    private ConfigurableGrid? _grid;
    /// <summary>
    /// The four dialog fields are captured on every render, whatever the tab. The callers use "!"
    /// because UI actions can only run after that first render.
    /// </summary>
    private DirectSaleDialog? _sale;
    private ExternalDocumentDialog? _external;
    private CorrectionDialog? _correction;
    private DeleteDialog? _delete;
    /// <summary>
    /// Holds the full, unfiltered draft list from the API. It stays null until a load succeeds, and
    /// Drafts narrows it by customer.
    /// </summary>
    private List<DocumentDraftSummaryDto>? _drafts;
    /// <summary>
    /// 0 shows approved documents and 2 shows corrections. Any other value falls through to the
    /// drafts branch in BuildRenderTree.
    /// </summary>
    private int _tab;
    private bool _canIssue;
    /// <summary>
    /// Chooses the label of the draft button ("Edit" or "Details"); the button opens the draft
    /// either way.
    /// </summary>
    private bool _canEdit;
    private IReadOnlyList<RibbonAction> _ribbon = [];
    /// <summary>
    /// Shared by both grids and by the delete-selected ribbon action, whose Enabled check reads its
    /// Count.
    /// </summary>
    private readonly ListSelection _selection = new();
    /// <summary>
    /// Remembers the last Draft parameter that was opened, so OnAfterRenderAsync opens each
    /// distinct draft once rather than on every render.
    /// </summary>
    private Guid? _openedDraft;
    private ListFilter? _customerFilter;
    private static readonly ListFilter CorrectionsOnly = new() { Path = "IsCorrection", Operator = "equal", Value = "true" };
    /// <summary>
    /// Starts as the plain corrections filter. OnParametersSet replaces it with an "and"
    /// combination when a customer filter applies.
    /// </summary>
    private ListFilter _correctionsFilter = CorrectionsOnly;

    private readonly IReadOnlyList<ListAction<ListRow>> _actions;

    public DocumentList()
    {
        // The lambdas read Print and L only when invoked, so it does not matter that injection
        // happens after the constructor runs.
        _actions =
        [
            new ListAction<ListRow>
            {
                // Hidden for rows whose Type is "SyvarioRefund". If ToKsef reads "true" in any
                // case, for example "True", the "ksef.confirmation" template is shown, titled with
                // the number or the preview label when the number is null. Otherwise the statement
                // template is shown.
                Key = "sales.document.print",
                LabelKey = "Print.Print",
                Icon = "e-icons e-print",
                Placement = ListActionPlacement.Both,
                Order = 10,
                When = row => row.Text("Type") != "SyvarioRefund",
                Run = row => string.Equals(row.Text("ToKsef"), "true", StringComparison.OrdinalIgnoreCase)
                    ? Print.ShowAsync("ksef.confirmation", row.Id, row.Text("Number") ?? L["Print.Preview"])
                    : Print.ShowAsync("sales.statement", row.Id, $"{L["Print.Statement"]} {row.Text("Number")}")
            },
            new ListAction<ListRow>
            {
                Key = "sales.document.paid",
                LabelKey = "Sales.Payment.MarkPaid",
                Icon = "e-icons e-sum",
                Permission = "sales.payments.register",
                Order = 20,
                When = row => Remaining(row) > 0,
                Run = MarkPaidAsync
            },
            new ListAction<ListRow>
            {
                Key = "sales.document.delete",
                LabelKey = "Sales.Remove.Action",
                Icon = "e-icons e-trash",
                Color = ActionColor.Danger,
                Order = 90,
                Group = "delete",
                Run = row => _delete!.OpenAsync([row.Id])
            },
            new ListAction<ListRow>
            {
                Key = "sales.document.statement",
                LabelKey = "Print.Statement",
                Icon = "e-icons e-print",
                Order = 11,
                Run = row => Print.ShowAsync("sales.statement", row.Id, $"{L["Print.Statement"]} {row.Text("Number")}")
            }
        ];
    }

    /// <summary>
    /// Sequence numbers are literal constants that the renderer uses to diff frames. When editing,
    /// keep each one unique and fixed at its position rather than computed.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "app-dashboard-tabs");
        builder.AddAttribute(2, "role", "tablist");
        builder.OpenElement(3, "button");
        builder.AddAttribute(4, "type", "button");
        builder.AddAttribute(5, "class", _tab == 0 ? "app-dashboard-tab app-dashboard-tab-active" : "app-dashboard-tab");
        builder.AddAttribute(6, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowApproved));
        builder.AddContent(7, L["Sales.Documents.Approved"]);
        builder.CloseElement();
        builder.AddMarkupContent(8, "\r\n    ");
        builder.OpenElement(9, "button");
        builder.AddAttribute(10, "type", "button");
        builder.AddAttribute(11, "class", _tab == 1 ? "app-dashboard-tab app-dashboard-tab-active" : "app-dashboard-tab");
        builder.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowDraftsAsync));
        builder.AddContent(13, L["Sales.Documents.Open"]);
        builder.AddContent(14, " ");
        // Uses the customer-filtered Drafts so the count matches the table. It shows nothing until
        // drafts have loaded.
        builder.AddContent(15, Drafts is null ? "" : $"({Drafts.Count})");
        builder.CloseElement();
        builder.AddMarkupContent(16, "\r\n    ");
        builder.OpenElement(17, "button");
        builder.AddAttribute(18, "type", "button");
        builder.AddAttribute(19, "class", _tab == 2 ? "app-dashboard-tab app-dashboard-tab-active" : "app-dashboard-tab");
        builder.AddAttribute(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowCorrections));
        builder.AddContent(21, L["Sales.Correction.Tab"]);
        builder.CloseElement();
        builder.CloseElement();
        // Both grids share actions, ribbon, selection and detail template. Only the fixed filter
        // differs: the customer filter here, the corrections filter on tab 2.
        if (_tab == 0)
        {
            builder.OpenComponent<ConfigurableGrid>(22);
            builder.AddComponentParameter(23, "ListKey", "sales.documents");
            builder.AddComponentParameter(24, "Actions", _actions);
            builder.AddComponentParameter(25, "RibbonActions", _ribbon);
            builder.AddComponentParameter(26, "DetailTemplate", Detail);
            builder.AddComponentParameter(27, "FixedFilter", _customerFilter);
            builder.AddComponentParameter(28, "Selection", _selection);
            builder.AddComponentParameter(29, "LinksWithSelection", true);
            builder.AddComponentReferenceCapture(30, value => _grid = (ConfigurableGrid)value);
            builder.CloseComponent();
        }
        else if (_tab == 2)
        {
            builder.OpenComponent<ConfigurableGrid>(31);
            builder.AddComponentParameter(32, "ListKey", "sales.documents");
            builder.AddComponentParameter(33, "Actions", _actions);
            builder.AddComponentParameter(34, "RibbonActions", _ribbon);
            builder.AddComponentParameter(35, "DetailTemplate", Detail);
            builder.AddComponentParameter(36, "FixedFilter", _correctionsFilter);
            builder.AddComponentParameter(37, "Selection", _selection);
            builder.AddComponentParameter(38, "LinksWithSelection", true);
            // The key ties this grid's identity to "corrections" when the render tree is diffed.
            builder.SetKey("corrections");
            builder.AddComponentReferenceCapture(39, value => _grid = (ConfigurableGrid)value);
            builder.CloseComponent();
        }
        else if (Drafts is { } drafts)
        {
            builder.OpenComponent<ListRibbon>(40);
            builder.AddComponentParameter(41, "Actions", _ribbon);
            builder.CloseComponent();
            if (drafts.Count == 0)
            {
                builder.OpenElement(42, "p");
                builder.AddAttribute(43, "class", "app-message");
                builder.AddContent(44, L["Sales.Draft.None"]);
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(45, "table");
                builder.AddAttribute(46, "class", "app-lines");
                builder.OpenElement(47, "thead");
                builder.OpenElement(48, "tr");
                builder.OpenElement(49, "th");
                builder.AddContent(50, L["Common.Type"]);
                builder.CloseElement();
                builder.OpenElement(51, "th");
                builder.AddContent(52, L["Sales.Customer"]);
                builder.CloseElement();
                builder.OpenElement(53, "th");
                builder.AddAttribute(54, "class", "app-number");
                builder.AddContent(55, L["Common.Lines"]);
                builder.CloseElement();
                builder.AddMarkupContent(56, "\r\n                    ");
                builder.OpenElement(57, "th");
                builder.AddAttribute(58, "class", "app-number");
                builder.AddContent(59, L["Sales.Order.GrossTotal"]);
                builder.CloseElement();
                builder.OpenElement(60, "th");
                builder.AddContent(61, L["Sales.Draft.UpdatedAt"]);
                builder.CloseElement();
                builder.AddMarkupContent(62, "<th></th>");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(63, "\r\n            ");
                builder.OpenElement(64, "tbody");
                foreach (var draft in drafts)
                {
                    builder.OpenElement(65, "tr");
                    builder.OpenElement(66, "td");
                    builder.OpenElement(67, "span");
                    builder.AddAttribute(68, "class", "app-badge app-badge-warning");
                    builder.AddContent(69, L["Sales.Draft.Open"]);
                    builder.CloseElement();
                    builder.AddContent(70, " ");
                    builder.AddContent(71, L.Enum(draft.Type));
                    builder.CloseElement();
                    builder.AddMarkupContent(72, "\r\n                        ");
                    builder.OpenElement(73, "td");
                    // A draft without a customer name is labelled as a walk-in customer.
                    builder.AddContent(74, draft.CustomerName ?? L["Sales.Document.WalkInCustomer"]);
                    builder.CloseElement();
                    builder.AddMarkupContent(75, "\r\n                        ");
                    builder.OpenElement(76, "td");
                    builder.AddAttribute(77, "class", "app-number");
                    builder.AddContent(78, draft.Lines);
                    builder.CloseElement();
                    builder.AddMarkupContent(79, "\r\n                        ");
                    builder.OpenElement(80, "td");
                    builder.AddAttribute(81, "class", "app-number");
                    // "N2" uses the current culture, so 1234.5 shows as "1,234.50" under en-US.
                    builder.AddContent(82, draft.GrossTotal.ToString("N2"));
                    builder.AddContent(83, " ");
                    builder.AddContent(84, draft.Currency);
                    builder.CloseElement();
                    builder.AddMarkupContent(85, "\r\n                        ");
                    builder.OpenElement(86, "td");
                    // UpdatedAt is converted to local time and printed in the culture's short date
                    // and time pattern.
                    builder.AddContent(87, draft.UpdatedAt.ToLocalTime().ToString("g"));
                    builder.AddContent(88, " ");
                    builder.AddContent(89, draft.UpdatedBy);
                    builder.CloseElement();
                    builder.AddMarkupContent(90, "\r\n                        ");
                    builder.OpenElement(91, "td");
                    builder.OpenComponent<SfButton>(92);
                    builder.AddComponentParameter(93, "CssClass", "e-small");
                    // foreach gives each iteration its own draft variable, so each button opens
                    // the draft in its own row.
                    builder.AddComponentParameter(94, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _sale!.OpenDraftAsync(draft.Id)));
                    builder.AddAttribute(95, "ChildContent", (RenderFragment)(content =>
                        content.AddContent(96, L[_canEdit ? "Common.Edit" : "Sales.Line.Details"])));
                    builder.CloseComponent();
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }
        }
        // The dialogs sit outside the tab branches, so their references exist on every tab.
        // OnDraftChanged reloads the draft list after the sale dialog changes a draft.
        builder.OpenComponent<DirectSaleDialog>(97);
        builder.AddComponentParameter(98, "OnIssued", EventCallback.Factory.Create<(Guid, string, bool)>(this, OnIssuedAsync));
        builder.AddComponentParameter(99, "OnDraftChanged", EventCallback.Factory.Create(this, LoadDraftsAsync));
        builder.AddComponentReferenceCapture(100, value => _sale = (DirectSaleDialog)value);
        builder.CloseComponent();
        builder.AddMarkupContent(101, "\r\n");
        builder.OpenComponent<ExternalDocumentDialog>(102);
        builder.AddComponentParameter(103, "OnSaved", EventCallback.Factory.Create<(Guid, string)>(this, CorrectExternalAsync));
        builder.AddComponentReferenceCapture(104, value => _external = (ExternalDocumentDialog)value);
        builder.CloseComponent();
        builder.AddMarkupContent(105, "\r\n");
        builder.OpenComponent<CorrectionDialog>(106);
        builder.AddComponentParameter(107, "OnIssued", EventCallback.Factory.Create<(Guid, string)>(this, OnCorrectedAsync));
        builder.AddComponentReferenceCapture(108, value => _correction = (CorrectionDialog)value);
        builder.CloseComponent();
        builder.AddMarkupContent(109, "\r\n");
        builder.OpenComponent<DeleteDialog>(110);
        builder.AddComponentParameter(111, "Url", "api/sales/documents");
        builder.AddComponentParameter(112, "OnDeleted", EventCallback.Factory.Create(this, OnDeletedAsync));
        builder.AddComponentReferenceCapture(113, value => _delete = (DeleteDialog)value);
        builder.CloseComponent();
    }

    /// <summary>
    /// The ribbon lambdas read CustomerId when clicked, so they pass the customer of the current
    /// parameters, not the one present at initialization.
    /// </summary>
    protected override void OnInitialized()
    {
        base.OnInitialized();
        _ribbon =
        [
            RibbonAction.Create("sales.document.receipt", "Sales.Document.NewReceipt", () => _sale!.OpenAsync(SalesDocumentType.Receipt, CustomerId), "sales.documents.issue", "sales.receipt"),
            new RibbonAction { Key = "sales.document.invoice", LabelKey = "Sales.Document.NewInvoice", Icon = "e-icons e-file-new", Group = "new", Order = 1, Permission = "sales.documents.issue", Run = () => _sale!.OpenAsync(SalesDocumentType.Invoice, CustomerId) },
            new RibbonAction { Key = "sales.document.external", LabelKey = "Sales.External.New", Icon = "e-icons e-edit", Group = "new", Order = 2, Permission = "sales.documents.correct", Run = () => _external!.OpenAsync(CustomerId) },
            new RibbonAction
            {
                Key = "sales.document.delete-selected",
                LabelKey = "Sales.Remove.Selected",
                Icon = "e-icons e-trash",
                Color = ActionColor.Danger,
                Group = "record",
                Order = 90,
                InMenu = true,
                Enabled = () => _selection.Count > 0,
                DisabledHintKey = "Sales.Delete.SelectHint",
                Run = () => _delete!.OpenAsync(_selection.Ids)
            }
        ];
        // InvokeAsync runs StateHasChanged on the renderer's context, so a selection change
        // redraws the ribbon and the delete-selected Enabled check is evaluated again.
        _selection.Changed += () => InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Clears the selection first so the deleted ids are not offered for another delete, then
    /// refreshes the grid. Both the delete dialog and the detail view's delete call this.
    /// </summary>
    private async Task OnDeletedAsync()
    {
        _selection.Clear();
        if (_grid is not null)
        {
            await _grid.RefreshAsync();
        }
    }

    /// <summary>
    /// Builds a new list on each read when a customer is set. Without a customer it returns the
    /// loaded list as is.
    /// </summary>
    private List<DocumentDraftSummaryDto>? Drafts => CustomerId is { } customer
        ? _drafts?.Where(d => d.CustomerId == customer).ToList()
        : _drafts;

    /// <summary>
    /// The framework runs OnInitialized before this method, so the ribbon exists while permissions
    /// and drafts load.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        _canIssue = await HasPermissionAsync("sales.documents.issue");
        _canEdit = await HasPermissionAsync("sales.documents.edit");
        await LoadDraftsAsync();
    }

    /// <summary>
    /// Expanding a grid row renders a DocumentView for that row's id. A delete from inside the view
    /// takes the same path as a delete from the list.
    /// </summary>
    private RenderFragment<ListRow> Detail => row => builder =>
    {
        builder.OpenComponent<DocumentView>(114);
        builder.AddComponentParameter(115, nameof(DocumentView.DocumentId), row.Id);
        builder.AddComponentParameter(116, nameof(DocumentView.OnDeleted), EventCallback.Factory.Create(this, OnDeletedAsync));
        builder.CloseComponent();
    };

    /// <summary>
    /// When true, the tab is driven by Tab and changed through navigation; when false, the tab
    /// buttons set _tab directly.
    /// </summary>
    [Parameter] public bool Routed { get; set; }
    [Parameter] public string? Tab { get; set; }
    [Parameter] public Guid? Draft { get; set; }
    [Parameter] public Guid? CustomerId { get; set; }

    protected override void OnParametersSet()
    {
        if (Routed)
        {
            // "open" maps to 1 and "corrections" to 2. Null or any other text maps to 0.
            _tab = Tab switch { "open" => 1, "corrections" => 2, _ => 0 };
        }
        // Recomputed on each parameter set; with no CustomerId there is no customer filter.
        _customerFilter = CustomerId is { } customer ? CustomerFilters.Of(customer, _customerFilter, "CustomerId") : null;
        // If the current corrections filter already has a child equal to the customer filter, the
        // same instance is kept. Otherwise a new "and" filter joins CorrectionsOnly with the
        // customer filter.
        _correctionsFilter = _customerFilter is null
            ? CorrectionsOnly
            : _correctionsFilter.Children?.Contains(_customerFilter) == true
                ? _correctionsFilter
                : new ListFilter
                {
                    Logic = "and",
                    Children = [CorrectionsOnly, _customerFilter]
                };
    }

    /// <summary>
    /// The draft cannot open before _sale has been captured by a render, which is why this runs
    /// after rendering. A later, different Draft value opens again.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (Draft is { } draft && draft != _openedDraft && _sale is not null)
        {
            _openedDraft = draft;
            await _sale.OpenDraftAsync(draft);
        }
    }

    private void ShowCorrections() => Show(2, "sales/documents?tab=corrections");
    private void ShowApproved() => Show(0, "sales/documents");

    /// <summary>
    /// The routed path replaces the history entry instead of adding one. The new Tab parameter then
    /// sets _tab in OnParametersSet.
    /// </summary>
    private void Show(int tab, string address)
    {
        if (Routed)
        {
            Navigation.NavigateTo(address, replace: true);
        }
        else
        {
            _tab = tab;
        }
    }

    /// <summary>
    /// Drafts are fetched again on every switch to this tab, so edits made elsewhere show up.
    /// </summary>
    private Task ShowDraftsAsync()
    {
        Show(1, "sales/documents?tab=open");
        return LoadDraftsAsync();
    }

    /// <summary>
    /// The assignment runs only after the request completes, so if the call throws, the previous
    /// list remains.
    /// </summary>
    private Task LoadDraftsAsync() =>
        TryAsync(async () => _drafts = await Api.GetAsync<List<DocumentDraftSummaryDto>>("api/sales/drafts"));

    /// <summary>
    /// The grid is refreshed so the new document appears. Documents sent to KSeF also trigger a
    /// notice carrying their number.
    /// </summary>
    private async Task OnIssuedAsync((Guid Id, string Number, bool ToKsef) document)
    {
        if (_grid is not null)
        {
            await _grid.RefreshAsync();
        }
        if (document.ToKsef)
        {
            Notifier.Success(L["Sales.Document.PrintAfterKsef", document.Number]);
        }
    }

    /// <summary>
    /// The grid is refreshed before the correction dialog opens for the external document that was
    /// just saved, so that document is already listed.
    /// </summary>
    private async Task CorrectExternalAsync((Guid Id, string Number) document)
    {
        if (_grid is not null)
        {
            await _grid.RefreshAsync();
        }
        await _correction!.OpenAsync(document.Id);
    }

    /// <summary>
    /// After a correction is issued, the page navigates to that document's own page.
    /// </summary>
    private Task OnCorrectedAsync((Guid Id, string Number) document)
    {
        Navigation.NavigateTo($"sales/documents/{document.Id}");
        return Task.CompletedTask;
    }

    /// <summary>
    /// The result is captured by the closure. Success needs TryAsync to report true and Registered
    /// above 0; a null result or Registered = 0 shows no message and skips the refresh.
    /// </summary>
    private async Task MarkPaidAsync(ListRow row)
    {
        RegisterPaymentsResultDto? result = null;
        if (await TryAsync(async () => result = await Api.PostAsync<RegisterPaymentsResultDto>(
                "api/sales/documents/payments",
                new RegisterPaymentsRequest { DocumentIds = [row.Id] })) && result?.Registered > 0)
        {
            Notifier.Success(L["Sales.Payment.Registered"]);
            if (_grid is not null)
            {
                await _grid.RefreshAsync();
            }
        }
    }

    /// <summary>
    /// Parsed with the invariant culture, so "12.50" gives 12.50. Null, empty or unparsable text
    /// gives 0, which hides the mark-paid action.
    /// </summary>
    private static decimal Remaining(ListRow row) =>
        decimal.TryParse(row.Text("PaymentRemaining"), NumberStyles.Number, CultureInfo.InvariantCulture, out var value) ? value : 0;
}
