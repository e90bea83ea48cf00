/*
 * Renders and drives the card for an internal stock document, either blank for a type taken from
 * the URL or loaded by its identifier. OnParametersSetAsync checks permissions and fetches
 * warehouses, reasons, options and catalog products, then either calls LoadAsync or builds a fresh
 * request. _model is the editable request that every input binds to, while _document is the
 * server's copy and stays null while creating. BuildRenderTree reads both, together with the
 * Editable flag, to decide which fields, buttons and hints appear. Save, post, delete and photo
 * actions call the API and then reload through LoadAsync or navigate away, and _lastPrices caches
 * per-product prices used as placeholders and value fallbacks.
 */
using System.Linq.Expressions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;
using Syncfusion.Blazor.Buttons;
using Syncfusion.Blazor.DropDowns;
using Syncfusion.Blazor.Inputs;
using PrileNix.Catalog.Contracts;
using PrileNix.Contracts.Api;
using PrileNix.Contracts.Client;
using PrileNix.Contracts.Client.Forms;
using PrileNix.Contracts.Localization;
using PrileNix.Inventory.Contracts;

namespace PrileNix.Inventory.Client.Pages;

/// <summary>
/// Карточка внутреннего документа: на создание — по типу из URL, на просмотр — по
/// идентификатору.
/// </summary>
[Microsoft.AspNetCore.Authorization.Authorize(Policy = "Permission:inventory.movements.view")]
[Route("/inventory/internal/{Id:guid}")]
[Route("/inventory/internal/new/{NewType}")]
public class InternalDocumentCard : PluginComponentBase
{
    /// <summary>
    /// Report key handed to Print.ShowAsync together with the document id and number from the
    /// toolbar.
    /// </summary>
    const string PrintKey = "inventory.movement";

    /// <summary>
    /// Per-file upload limit of 15 MiB, 15 × 1024 × 1024 = 15,728,640 bytes. UploadAsync skips
    /// larger files and also passes this value to OpenReadStream as the read cap.
    /// </summary>
    const long MaxUploadBytes = 15L * 1024 * 1024;

    /// <summary>
    /// Request bound to every input. OnParametersSetAsync and LoadAsync replace it wholesale, so a
    /// reference kept across those calls still points to the old request, which ReloadPhotosAsync
    /// relies on to restore edits.
    /// </summary>
    private SaveInternalDocumentRequest _model = new();
    /// <summary>
    /// Server copy of the document. Null means the card is creating a new one, which many render
    /// branches and action methods test.
    /// </summary>
    private StockMovementDto? _document;
    private List<WarehouseDto> _warehouses = [];
    private List<MovementReasonDto> _reasons = [];
    private InternalOptionsDto? _options;
    private List<ProductOption> _products = [];
    /// <summary>
    /// Known price per product id. LoadAsync fills it without overwriting and ProductChangedAsync
    /// fills it with overwriting. Nothing here clears it, so entries survive reloads.
    /// </summary>
    private Dictionary<Guid, decimal> _lastPrices = new();
    /// <summary>
    /// Catalog product picker, or null when the service is absent or not allowed. It gates the
    /// add-many button.
    /// </summary>
    private IProductPicker? _picker;
    /// <summary>
    /// Out and in choices for repack lines, where false means outgoing and true means incoming. The
    /// list is rebuilt with localized labels on every parameter set.
    /// </summary>
    private List<SelectOption<bool>> _directions = [];
    /// <summary>
    /// False while OnParametersSetAsync is fetching. During that time BuildRenderTree shows only
    /// the header and toolbar.
    /// </summary>
    private bool _loaded;
    /// <summary>
    /// Manage right. It is cleared for write-offs when the write-off permission is missing.
    /// </summary>
    private bool _canManage;
    /// <summary>
    /// Lets posted manual documents be edited and deleted.
    /// </summary>
    private bool _canEditPosted;
    /// <summary>
    /// Disables the save button while SaveAsync runs.
    /// </summary>
    private bool _saving;
    /// <summary>
    /// Disables the file input while UploadAsync runs.
    /// </summary>
    private bool _uploading;
    /// <summary>
    /// When set, this message replaces the whole form below the header.
    /// </summary>
    private string? _error;

    // Опциональный сервис: модуль склада может стоять без каталога.
    [Microsoft.AspNetCore.Components.Inject] IServiceProvider Services { get; set; } = default!;
    /// <summary>
    /// Used only to call the browser's confirm dialog in DeleteAsync.
    /// </summary>
    [Microsoft.AspNetCore.Components.Inject] Microsoft.JSInterop.IJSRuntime JS { get; set; } = default!;
    [Microsoft.AspNetCore.Components.Inject] IPrintService Print { get; set; } = default!;
    [Microsoft.AspNetCore.Components.Inject] Microsoft.AspNetCore.Components.NavigationManager Navigation { get; set; } = default!;

    /// <summary>
    /// Set by the guid route; when present, OnParametersSetAsync loads that document.
    /// </summary>
    [Parameter] public Guid? Id { get; set; }

    /// <summary>
    /// Set by the new route and parsed with Enum.TryParse, which is case-sensitive in this
    /// overload.
    /// </summary>
    [Parameter] public string? NewType { get; set; }

    /// <summary>
    /// Builds the page by hand. The header and toolbar always render, followed by either the error,
    /// nothing while loading, or the form, lines table, type-specific sections, note, save controls
    /// and history.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // PageTitle sets the browser tab title to the same text as the h1 below.
        builder.OpenComponent<PageTitle>(0);
        builder.AddComponentParameter(1, "ChildContent", Text(2, Title));
        builder.CloseComponent();

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "app-page-header");
        builder.OpenElement(6, "h1");
        builder.AddContent(7, Title);
        builder.CloseElement();

        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "app-toolbar");

        // Print, post and delete only apply to a saved document, so they need _document.
        if (_document is { } document)
        {
            builder.OpenComponent<SfButton>(11);
            // The lambda captures the document rendered now, so printing uses that id and number.
            builder.AddComponentParameter(12, "OnClick",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => Print.ShowAsync(PrintKey, document.Id, document.Number)));
            builder.AddComponentParameter(13, "ChildContent", Text(14, L["Print.Print"]));
            builder.CloseComponent();

            // Posting is offered only for manual drafts the user may manage.
            if (_canManage && document.Status == StockMovementStatus.Draft && document.IsManual)
            {
                builder.OpenComponent<SfButton>(15);
                builder.AddComponentParameter(16, "CssClass", "e-success");
                builder.AddComponentParameter(17, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, PostAsync));
                builder.AddComponentParameter(18, "ChildContent", Text(19, L["Inventory.Movement.Post"]));
                builder.CloseComponent();
            }

            // This is the same condition as Editable for an existing document, so delete appears
            // exactly when the form is editable.
            if (_canManage && document.IsManual
                && (document.Status == StockMovementStatus.Draft || _canEditPosted))
            {
                builder.OpenComponent<SfButton>(20);
                builder.AddComponentParameter(21, "CssClass", "e-danger");
                builder.AddComponentParameter(22, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, DeleteAsync));
                builder.AddComponentParameter(23, "ChildContent", Text(24, L["Common.Delete"]));
                builder.CloseComponent();
            }
        }

        // Back button to the internal documents list, shown in every state including errors.
        builder.OpenComponent<SfButton>(25);
        builder.AddComponentParameter(26, "OnClick",
            EventCallback.Factory.Create<MouseEventArgs>(this, () => Navigation.NavigateTo("inventory/internal")));
        builder.AddComponentParameter(27, "ChildContent", Text(28, L["Inventory.Internal.Title"]));
        builder.CloseComponent();

        builder.CloseElement();
        builder.CloseElement();

        if (_error is not null)
        {
            builder.OpenElement(29, "p");
            builder.AddAttribute(30, "class", "app-error");
            builder.AddContent(31, _error);
            builder.CloseElement();
            // Returning here hides the whole form, so a failed load shows no stale fields.
            return;
        }

        // While loading, only the header and toolbar render.
        if (!_loaded)
            return;

        // Editable reaches a posted document only through the edit-posted right, since it
        // otherwise requires a draft. This warns that a posted document is being changed.
        if (_document is { Status: StockMovementStatus.Posted } && Editable)
        {
            builder.OpenElement(32, "p");
            builder.AddAttribute(33, "class", "app-message");
            builder.AddContent(34, L["Inventory.Movement.PostedEditHint"]);
            builder.CloseElement();
        }

        // A new document has no _document, so the null case counts as manual. The message
        // therefore appears only for a loaded document whose IsManual is false.
        if (!(_document?.IsManual ?? true))
        {
            builder.OpenElement(35, "p");
            builder.AddAttribute(36, "class", "app-message");
            builder.AddContent(37, L["Inventory.Movement.FromDocument"]);
            builder.CloseElement();
        }

        builder.OpenElement(38, "div");
        builder.AddAttribute(39, "class", "app-form-columns");

        // Склад
        builder.OpenElement(40, "div");
        builder.AddAttribute(41, "class", "app-field");
        builder.OpenElement(42, "label");
        builder.AddAttribute(43, "class", "app-label");
        builder.AddContent(44, L["Inventory.Warehouse"]);
        builder.AddContent(45, " *");
        builder.CloseElement();

        builder.OpenComponent<SfDropDownList<Guid, WarehouseDto>>(47);
        // Lists usable warehouses plus the currently selected one, so a saved document whose
        // warehouse is no longer usable still shows its name.
        builder.AddComponentParameter(48, "DataSource", _warehouses.Where(w => w.CanUse || w.Id == _model.WarehouseId));
        // The warehouse can be chosen only while creating. For an existing document the block
        // below explains that it is fixed.
        builder.AddComponentParameter(49, "Enabled", Editable && _document is null);
        builder.AddComponentParameter(50, "Value", _model.WarehouseId);
        builder.AddComponentParameter(51, "ValueChanged",
            EventCallback.Factory.Create<Guid>(this, value => _model.WarehouseId = value));
        builder.AddComponentParameter(52, "ValueExpression", (Expression<Func<Guid>>)(() => _model.WarehouseId));
        builder.AddComponentParameter(53, "ChildContent", Fields(54, "Id", "Name"));
        builder.CloseComponent();

        if (Editable && _document is not null)
        {
            builder.OpenElement(57, "div");
            builder.AddAttribute(58, "class", "app-message");
            builder.AddContent(59, L["Inventory.Movement.WarehouseFixed"]);
            builder.CloseElement();
        }
        else if (_document is null && !_warehouses.Any(w => w.CanUse))
        {
            // A new document with no usable warehouse has nothing to pick, so an alert replaces a
            // silently empty list.
            builder.OpenElement(60, "div");
            builder.AddAttribute(61, "class", "app-error");
            builder.AddAttribute(62, "role", "alert");
            builder.AddContent(63, L["Inventory.Warehouse.NoneUsable"]);
            builder.CloseElement();
        }

        builder.CloseElement();

        // Основание
        builder.OpenElement(65, "div");
        builder.AddAttribute(66, "class", "app-field");
        builder.OpenElement(67, "label");
        builder.AddAttribute(68, "class", "app-label");
        builder.AddContent(69, L["Inventory.Internal.Reason"]);
        builder.AddContent(70, " ");
        // The asterisk appears only for types where InternalStockDocuments.NeedsReason reports a
        // required reason.
        builder.AddContent(71, InternalStockDocuments.NeedsReason(_model.Type) ? "*" : "");
        builder.CloseElement();

        builder.OpenComponent<SfDropDownList<string, MovementReasonDto>>(73);
        // Reasons limits the list to active reasons for the type while keeping the saved code
        // visible.
        builder.AddComponentParameter(74, "DataSource", Reasons);
        builder.AddComponentParameter(75, "ShowClearButton", true);
        builder.AddComponentParameter(76, "Enabled", Editable);
        builder.AddComponentParameter(77, "Value", _model.ReasonCode);
        builder.AddComponentParameter(78, "ValueChanged",
            EventCallback.Factory.Create<string>(this, value => _model.ReasonCode = value));
        builder.AddComponentParameter(79, "ValueExpression", (Expression<Func<string?>>)(() => _model.ReasonCode));
        builder.AddComponentParameter(80, "ChildContent", Fields(81, "Code", "Name"));
        builder.CloseComponent();
        builder.CloseElement();

        // Cost center, employee and order inputs exist only for internal issues and write-offs.
        // For other types these model values are not shown and not changed by the form.
        if (_model.Type is StockMovementType.InternalIssue or StockMovementType.WriteOff)
        {
            // Центр затрат
            builder.OpenElement(84, "div");
            builder.AddAttribute(85, "class", "app-field");
            builder.OpenElement(86, "label");
            builder.AddAttribute(87, "class", "app-label");
            builder.AddContent(88, L["Inventory.Internal.CostCenter"]);
            builder.CloseElement();

            builder.OpenComponent<SfDropDownList<Guid?, InternalOptionDto>>(90);
            builder.AddComponentParameter(91, "DataSource", _options?.CostCenters);
            builder.AddComponentParameter(92, "ShowClearButton", true);
            builder.AddComponentParameter(93, "Enabled", Editable);
            builder.AddComponentParameter(94, "Value", _model.CostCenterId);
            builder.AddComponentParameter(95, "ValueChanged",
                EventCallback.Factory.Create<Guid?>(this, value => _model.CostCenterId = value));
            builder.AddComponentParameter(96, "ValueExpression", (Expression<Func<Guid?>>)(() => _model.CostCenterId));
            builder.AddComponentParameter(97, "ChildContent", Fields(98, "Id", "Name"));
            builder.CloseComponent();
            builder.CloseElement();

            // Сотрудник
            builder.OpenElement(102, "div");
            builder.AddAttribute(103, "class", "app-field");
            builder.OpenElement(104, "label");
            builder.AddAttribute(105, "class", "app-label");
            builder.AddContent(106, L["Inventory.Internal.Employee"]);
            builder.CloseElement();

            builder.OpenComponent<SfDropDownList<Guid?, InternalOptionDto>>(108);
            builder.AddComponentParameter(109, "DataSource", _options?.Employees);
            builder.AddComponentParameter(110, "ShowClearButton", true);
            builder.AddComponentParameter(111, "AllowFiltering", true);
            builder.AddComponentParameter(112, "Enabled", Editable);
            builder.AddComponentParameter(113, "Value", _model.EmployeeId);
            builder.AddComponentParameter(114, "ValueChanged",
                EventCallback.Factory.Create<Guid?>(this, value => _model.EmployeeId = value));
            builder.AddComponentParameter(115, "ValueExpression", (Expression<Func<Guid?>>)(() => _model.EmployeeId));
            builder.AddComponentParameter(116, "ChildContent", Fields(117, "Id", "Name"));
            builder.CloseComponent();
            builder.CloseElement();

            // Заказ
            builder.OpenElement(121, "div");
            builder.AddAttribute(122, "class", "app-field");
            builder.OpenElement(123, "label");
            builder.AddAttribute(124, "class", "app-label");
            builder.AddContent(125, L["Inventory.Internal.Order"]);
            builder.CloseElement();

            builder.OpenComponent<SfTextBox>(127);
            builder.AddComponentParameter(128, "Placeholder", (string)L["Inventory.Internal.OrderHint"]);
            builder.AddComponentParameter(129, "Enabled", Editable);
            builder.AddComponentParameter(130, "Value", _model.OrderNumber);
            builder.AddComponentParameter(131, "ValueChanged",
                EventCallback.Factory.Create<string>(this, value => _model.OrderNumber = value));
            builder.AddComponentParameter(132, "ValueExpression", (Expression<Func<string?>>)(() => _model.OrderNumber));
            builder.CloseComponent();

            // Links to the sales order when the loaded document carries an order id. The typed
            // OrderNumber stays in the text box above.
            if (_document?.Internal?.OrderId is { } orderId)
            {
                builder.OpenElement(133, "a");
                builder.AddAttribute(134, "href", $"sales/orders/{orderId}");
                builder.AddMarkupContent(135, "↗ ");
                builder.AddContent(136, _document.Internal.OrderNumber);
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        builder.CloseElement();

        // Строки
        builder.OpenElement(137, "h2");
        builder.AddContent(138, L["Common.Lines"]);
        builder.CloseElement();

        builder.OpenElement(140, "table");
        builder.AddAttribute(141, "class", "app-lines");
        builder.OpenElement(142, "thead");
        builder.OpenElement(143, "tr");

        builder.OpenElement(144, "th");
        builder.AddAttribute(145, "class", "app-line-no");
        builder.AddContent(146, L["Print.No"]);
        builder.CloseElement();

        // The direction column exists only for repacks, whose lines can be either outgoing or
        // incoming.
        if (_model.Type == StockMovementType.Repack)
        {
            builder.OpenElement(147, "th");
            builder.AddContent(148, L["Inventory.Internal.Direction"]);
            builder.CloseElement();
        }

        builder.OpenElement(149, "th");
        builder.AddContent(150, L["Inventory.Product"]);
        builder.CloseElement();

        builder.OpenElement(151, "th");
        builder.AddAttribute(152, "class", "app-number");
        builder.AddContent(153, L["Common.Quantity"]);
        builder.CloseElement();

        builder.OpenElement(155, "th");
        builder.AddAttribute(156, "class", "app-number");
        // With a null line, PriceEditable is true only for incoming types. For Repack it is false
        // because null?.Incoming == true fails, so the header reads as last price even though
        // incoming repack rows get a price input.
        builder.AddContent(157, L[PriceEditable(null) ? "Inventory.Movement.UnitPrice" : "Inventory.Internal.LastPrice"]);
        builder.CloseElement();

        builder.OpenElement(159, "th");
        builder.AddAttribute(160, "class", "app-number");
        builder.AddContent(161, L["Inventory.Movement.Value"]);
        builder.CloseElement();

        builder.AddMarkupContent(162, "<th></th>");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(164, "tbody");

        foreach (var line in _model.Lines)
        {
            builder.OpenElement(165, "tr");

            builder.OpenElement(166, "td");
            builder.AddAttribute(167, "class", "app-line-no");
            // Numbers rows from 1 by position. IndexOf scans the list once per row.
            builder.AddContent(168, _model.Lines.IndexOf(line) + 1);
            builder.CloseElement();

            if (_model.Type == StockMovementType.Repack)
            {
                builder.OpenElement(169, "td");
                builder.OpenComponent<SfDropDownList<bool, SelectOption<bool>>>(170);
                builder.AddComponentParameter(171, "DataSource", _directions);
                builder.AddComponentParameter(172, "Enabled", Editable);
                builder.AddComponentParameter(173, "Width", "130px");
                // Each repack line carries its own direction, which also decides whether its price
                // can be entered.
                builder.AddComponentParameter(174, "Value", line.Incoming);
                builder.AddComponentParameter(175, "ValueChanged",
                    EventCallback.Factory.Create<bool>(this, value => line.Incoming = value));
                builder.AddComponentParameter(176, "ValueExpression", (Expression<Func<bool>>)(() => line.Incoming));
                builder.AddComponentParameter(177, "ChildContent", Fields(178, "Value", "Text"));
                builder.CloseComponent();
                builder.CloseElement();
            }

            builder.OpenElement(181, "td");
            if (Editable)
            {
                builder.OpenComponent<SearchableDropDown<ProductOption>>(182);
                builder.AddComponentParameter(183, "Items", _products);
                builder.AddComponentParameter(184, "Value", line.ProductId);
                // Choosing a product goes through ProductChangedAsync, so its last price is
                // fetched for the placeholder and the value column.
                builder.AddComponentParameter(185, "ValueChanged",
                    EventCallback.Factory.Create<Guid>(this, id => ProductChangedAsync(line, id)));
                // Search matches labels by substring and barcodes by whole value, as defined in
                // ProductOption.Matches.
                builder.AddComponentParameter(186, "Matches", (Func<ProductOption, string, bool>)ProductOption.Matches);
                builder.CloseComponent();
            }
            else
            {
                // Read-only cells look the name up among active goods first. They fall back to the
                // name stored on the document line, which covers products filtered out at load
                // time.
                builder.AddContent(187,
                    _products.FirstOrDefault(p => p.Id == line.ProductId)?.Label
                    ?? _document?.Lines.FirstOrDefault(l => l.ProductId == line.ProductId)?.ProductName);
            }
            builder.CloseElement();

            builder.OpenElement(189, "td");
            builder.AddAttribute(190, "class", "app-number");
            builder.OpenComponent<SfNumericTextBox<decimal>>(191);
            builder.AddComponentParameter(192, "ShowSpinButton", false);
            // Quantities cannot go below zero and show up to four decimal places.
            builder.AddComponentParameter(193, "Min", 0m);
            builder.AddComponentParameter(194, "Format", "0.####");
            builder.AddComponentParameter(195, "Enabled", Editable);
            builder.AddComponentParameter(196, "Value", line.Quantity);
            builder.AddComponentParameter(197, "ValueChanged",
                EventCallback.Factory.Create<decimal>(this, value => line.Quantity = value));
            builder.AddComponentParameter(198, "ValueExpression", (Expression<Func<decimal>>)(() => line.Quantity));
            builder.CloseComponent();
            builder.CloseElement();

            builder.OpenElement(200, "td");
            builder.AddAttribute(201, "class", "app-number");
            // A price input appears only where PriceEditable allows it. Other rows show a computed
            // price.
            if (PriceEditable(line))
            {
                builder.OpenComponent<SfNumericTextBox<decimal?>>(202);
                builder.AddComponentParameter(203, "ShowSpinButton", false);
                builder.AddComponentParameter(204, "Min", (decimal?)0m);
                builder.AddComponentParameter(205, "Format", "N2");
                builder.AddComponentParameter(206, "Decimals", (int?)2);
                builder.AddComponentParameter(207, "ValidateDecimalOnType", true);
                builder.AddComponentParameter(208, "Enabled", Editable);
                // The last known price appears as a placeholder while UnitPrice is empty. PriceOf
                // uses the same fallback for the value column.
                builder.AddComponentParameter(209, "Placeholder", LastPrice(line.ProductId));
                builder.AddComponentParameter(210, "Value", line.UnitPrice);
                builder.AddComponentParameter(211, "ValueChanged",
                    EventCallback.Factory.Create<decimal?>(this, value => line.UnitPrice = value));
                builder.AddComponentParameter(212, "ValueExpression", (Expression<Func<decimal?>>)(() => line.UnitPrice));
                builder.CloseComponent();
            }
            else
            {
                // A read-only price shows a dash when neither the document nor the cache has one.
                builder.AddContent(213, PriceOf(line)?.ToString("N2") ?? "–");
            }
            builder.CloseElement();

            builder.OpenElement(215, "td");
            builder.AddAttribute(216, "class", "app-number");
            // Line value is quantity times the price from PriceOf; for example, 3 × 12.50 gives
            // 37.50. With no price the cell stays empty.
            builder.AddContent(217, PriceOf(line) is { } price ? (line.Quantity * price).ToString("N2") : "");
            builder.CloseElement();

            builder.OpenElement(219, "td");
            if (Editable)
            {
                builder.OpenComponent<SfButton>(220);
                builder.AddComponentParameter(221, "CssClass", "e-small e-flat");
                // Removes this exact line from the model. The table rerenders and renumbers the
                // remaining rows.
                builder.AddComponentParameter(222, "OnClick",
                    EventCallback.Factory.Create<MouseEventArgs>(this, () => _model.Lines.Remove(line)));
                builder.AddComponentParameter(223, "ChildContent", Text(224, L["Common.Delete"]));
                builder.CloseComponent();
            }
            builder.CloseElement();

            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();

        if (Editable)
        {
            builder.OpenComponent<SfButton>(225);
            builder.AddComponentParameter(226, "CssClass", "e-small");
            // For repacks, the first line defaults to outgoing and each later one to incoming.
            // With an empty list Count is 0, so Incoming is false; with one existing line it
            // becomes true.
            builder.AddComponentParameter(227, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
                _model.Lines.Add(new InternalDocumentLineRequest
                {
                    Incoming = _model.Type == StockMovementType.Repack && _model.Lines.Count > 0
                })));
            builder.AddComponentParameter(228, "ChildContent", Text(229, L["Common.AddLine"]));
            builder.CloseComponent();

            // Bulk add needs the optional picker, so the button is skipped when none is available.
            if (_picker is not null)
            {
                builder.OpenComponent<SfButton>(230);
                builder.AddComponentParameter(231, "CssClass", "e-small");
                builder.AddComponentParameter(232, "IconCss", "e-icons e-plus");
                builder.AddComponentParameter(233, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, PickAsync));
                builder.AddComponentParameter(234, "ChildContent", Text(235, L["Catalog.Picker.AddMany"]));
                builder.CloseComponent();
            }
        }

        builder.OpenElement(236, "p");
        builder.AddAttribute(237, "class", "app-message");
        // Repack gets its own hint. Otherwise incoming types get the price hint and all other
        // types get the value hint, following PriceEditable with a null line.
        builder.AddContent(238, L[_model.Type == StockMovementType.Repack
            ? "Inventory.Internal.RepackHint"
            : PriceEditable(null) ? "Inventory.Internal.PriceHint" : "Inventory.Internal.ValueHint"]);
        builder.CloseElement();

        // The protocol section with description, persons and photos exists only for write-offs.
        if (_model.Type == StockMovementType.WriteOff)
        {
            builder.OpenElement(239, "fieldset");
            builder.AddAttribute(240, "class", "app-fieldset");
            builder.OpenElement(241, "legend");
            builder.AddContent(242, L["Inventory.Internal.Protocol"]);
            builder.CloseElement();

            builder.OpenElement(244, "div");
            builder.AddAttribute(245, "class", "app-field");
            builder.OpenElement(246, "label");
            builder.AddAttribute(247, "class", "app-label");
            builder.AddContent(248, L["Inventory.Internal.ProtocolDescription"]);
            builder.CloseElement();
            builder.OpenComponent<SfTextBox>(250);
            builder.AddComponentParameter(251, "Multiline", true);
            builder.AddComponentParameter(252, "Enabled", Editable);
            // The rows attribute passes straight to the textarea to set its visible height.
            builder.AddComponentParameter(253, "HtmlAttributes", new Dictionary<string, object> { ["rows"] = 4 });
            builder.AddComponentParameter(254, "Value", _model.ProtocolDescription);
            builder.AddComponentParameter(255, "ValueChanged",
                EventCallback.Factory.Create<string>(this, value => _model.ProtocolDescription = value));
            builder.AddComponentParameter(256, "ValueExpression", (Expression<Func<string?>>)(() => _model.ProtocolDescription));
            builder.CloseComponent();
            builder.CloseElement();

            builder.OpenElement(258, "div");
            builder.AddAttribute(259, "class", "app-field");
            builder.OpenElement(260, "label");
            builder.AddAttribute(261, "class", "app-label");
            builder.AddContent(262, L["Inventory.Internal.ProtocolPersons"]);
            builder.CloseElement();
            builder.OpenComponent<SfTextBox>(264);
            builder.AddComponentParameter(265, "Multiline", true);
            builder.AddComponentParameter(266, "Enabled", Editable);
            builder.AddComponentParameter(267, "Placeholder", (string)L["Inventory.Internal.ProtocolPersonsHint"]);
            builder.AddComponentParameter(268, "HtmlAttributes", new Dictionary<string, object> { ["rows"] = 3 });
            builder.AddComponentParameter(269, "Value", _model.ProtocolPersons);
            builder.AddComponentParameter(270, "ValueChanged",
                EventCallback.Factory.Create<string>(this, value => _model.ProtocolPersons = value));
            builder.AddComponentParameter(271, "ValueExpression", (Expression<Func<string?>>)(() => _model.ProtocolPersons));
            builder.CloseComponent();
            builder.CloseElement();

            // Photos attach to a stored document id, so they are offered only after the first
            // save. A new write-off shows a hint instead.
            if (_document is { } withPhotos)
            {
                builder.OpenElement(272, "label");
                builder.AddAttribute(273, "class", "app-label");
                builder.AddContent(274, L["Inventory.Internal.Photos"]);
                builder.CloseElement();

                builder.OpenElement(276, "div");
                builder.AddAttribute(277, "class", "app-toolbar");
                // A missing Internal part or photo list renders no images.
                foreach (var photo in withPhotos.Internal?.Photos ?? [])
                {
                    builder.OpenElement(278, "span");
                    builder.OpenElement(279, "a");
                    // Each photo shows its small file and links its large file through the public
                    // files endpoint, opening the large one in a new tab.
                    builder.AddAttribute(280, "href", "api/files/public/" + photo.Large);
                    builder.AddAttribute(281, "target", "_blank");
                    builder.OpenElement(282, "img");
                    builder.AddAttribute(283, "src", "api/files/public/" + photo.Small);
                    builder.AddAttribute(284, "alt");
                    builder.AddAttribute(285, "style", "max-height: 120px");
                    builder.CloseElement();
                    builder.CloseElement();

                    // Photo removal and upload depend on _canManage, not Editable. A posted
                    // write-off without the edit-posted right therefore still accepts photo
                    // changes from a manager.
                    if (_canManage)
                    {
                        builder.OpenComponent<SfButton>(286);
                        builder.AddComponentParameter(287, "CssClass", "e-small e-flat");
                        builder.AddComponentParameter(288, "OnClick",
                            EventCallback.Factory.Create<MouseEventArgs>(this, () => RemovePhotoAsync(photo)));
                        builder.AddComponentParameter(289, "ChildContent", (RenderFragment)(b => b.AddMarkupContent(290, "✕")));
                        builder.CloseComponent();
                    }

                    builder.CloseElement();
                }
                builder.CloseElement();

                if (_canManage)
                {
                    // Offers several JPEG, PNG or WebP images at once and is disabled while a
                    // batch uploads.
                    builder.OpenComponent<InputFile>(291);
                    builder.AddComponentParameter(292, "accept", "image/jpeg,image/png,image/webp");
                    builder.AddComponentParameter(293, "multiple", true);
                    builder.AddComponentParameter(294, "OnChange",
                        EventCallback.Factory.Create<InputFileChangeEventArgs>(this, UploadAsync));
                    builder.AddComponentParameter(295, "disabled", _uploading);
                    builder.CloseComponent();
                }
            }
            else
            {
                builder.OpenElement(296, "p");
                builder.AddAttribute(297, "class", "app-message");
                builder.AddContent(298, L["Inventory.Internal.PhotosAfterSave"]);
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        builder.OpenElement(299, "div");
        builder.AddAttribute(300, "class", "app-field");
        builder.OpenElement(301, "label");
        builder.AddAttribute(302, "class", "app-label");
        builder.AddContent(303, L["Inventory.Movement.Note"]);
        builder.CloseElement();
        builder.OpenComponent<SfTextBox>(305);
        builder.AddComponentParameter(306, "Multiline", true);
        builder.AddComponentParameter(307, "Enabled", Editable);
        builder.AddComponentParameter(308, "Value", _model.Note);
        builder.AddComponentParameter(309, "ValueChanged",
            EventCallback.Factory.Create<string>(this, value => _model.Note = value));
        builder.AddComponentParameter(310, "ValueExpression", (Expression<Func<string?>>)(() => _model.Note));
        builder.CloseComponent();
        builder.CloseElement();

        if (Editable)
        {
            // Post immediately is offered only on creation. For a saved document, Post mirrors its
            // status as set by LoadAsync.
            if (_document is null)
            {
                builder.OpenElement(311, "div");
                builder.AddAttribute(312, "class", "app-field");
                builder.OpenComponent<SfCheckBox<bool>>(313);
                builder.AddComponentParameter(314, "Label", (string)L["Inventory.Movement.PostImmediately"]);
                builder.AddComponentParameter(315, "Checked", _model.Post);
                builder.AddComponentParameter(316, "CheckedChanged",
                    EventCallback.Factory.Create<bool>(this, value => _model.Post = value));
                builder.AddComponentParameter(317, "CheckedExpression", (Expression<Func<bool>>)(() => _model.Post));
                builder.CloseComponent();
                builder.CloseElement();
            }

            builder.OpenElement(318, "div");
            builder.AddAttribute(319, "class", "app-actions");
            builder.OpenComponent<SfButton>(320);
            builder.AddComponentParameter(321, "CssClass", "e-primary");
            // Disabled during SaveAsync so a second click cannot start a concurrent submit.
            builder.AddComponentParameter(322, "Disabled", _saving);
            builder.AddComponentParameter(323, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
            builder.AddComponentParameter(324, "ChildContent", Text(325, L["Common.Save"]));
            builder.CloseComponent();
            builder.CloseElement();
        }

        // History exists only for saved documents and is fetched by DocumentHistoryView from the
        // movement history endpoint.
        if (_document is { } saved)
        {
            builder.OpenComponent<DocumentHistoryView>(326);
            builder.AddComponentParameter(327, "Url", $"api/inventory/movements/{saved.Id}/history");
            builder.CloseComponent();
        }
    }

    /// <summary>
    /// Opens the catalog picker for goods, passing the non-empty product ids already on the lines,
    /// then merges the picked items into the lines and fetches their prices.
    /// </summary>
    private async Task PickAsync()
    {
        // _picker is non-null here because the button that calls this method renders only when it
        // is set.
        var picked = await _picker!.PickAsync(new ProductPickerOptions
        {
            GoodsOnly = true,
            Existing = _model.Lines.Select(l => l.ProductId).Where(id => id != Guid.Empty).ToList()
        });

        // A null result leaves the lines untouched.
        if (picked is null)
            return;

        // The lambdas give MergeInto the line key, the test for a blank line, how to add a
        // quantity to an existing line and how to build a new one. The builder returns null for
        // products missing from _products, such as inactive goods or services. ToList materialises
        // the added lines before they are adjusted below.
        var added = picked.MergeInto(_model.Lines,
            l => l.ProductId,
            l => l.ProductId == Guid.Empty,
            (l, quantity) => l.Quantity += quantity,
            picked => _products.Any(p => p.Id == picked.Id)
                ? new InternalDocumentLineRequest
                {
                    ProductId = picked.Id,
                    Quantity = picked.Quantity
                }
                : null)
            .ToList();

        foreach (var line in added)
        {
            // New repack lines take their direction from position: the first line is outgoing and
            // any later one incoming, matching the add-line button.
            line.Incoming = _model.Type == StockMovementType.Repack && _model.Lines.IndexOf(line) > 0;
            // Sets the product again through the common handler so its last price is fetched and
            // cached.
            await ProductChangedAsync(line, line.ProductId);
        }

        // If the list ended up empty, a blank line is added back so the table has a row to fill
        // in.
        if (_model.Lines.Count == 0)
            _model.Lines.Add(new InternalDocumentLineRequest());
    }

    /// <summary>
    /// A new document shows the localized New text with the type name. A saved one shows its
    /// localized type name followed by its number.
    /// </summary>
    private string Title => _document is null
        ? L["Inventory.Internal.New", L.Enum(_model.Type)]
        : $"{L.Enum(_document.Type)} {_document.Number}";

    /// <summary>
    /// Returns active reasons configured for the current type, plus whichever reason is already
    /// selected even if it is inactive or configured for other types. For example, an inactive
    /// reason holding the saved code stays listed, while another inactive one is dropped.
    /// </summary>
    private IEnumerable<MovementReasonDto> Reasons =>
        _reasons.Where(r => (r.IsActive && r.Types.Contains(_model.Type)) || r.Code == _model.ReasonCode);

    /// <summary>
    /// The form is editable only with manage rights, and only for a new document or a manual one. A
    /// manual document must be a draft unless the edit-posted right is present, so documents that
    /// are not manual are never editable.
    /// </summary>
    private bool Editable => _canManage
        && (_document is null
            || (_document.IsManual && (_document.Status == StockMovementStatus.Draft || _canEditPosted)));

    /// <summary>
    /// Runs on each parameter set, such as the move from the new route to the saved document's
    /// route, and rebuilds permissions, lists and the model.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        // The picker is looked up again until one is both registered and allowed. Once set, it is
        // kept for later parameter changes.
        if (_picker is null)
        {
            var picker = Services.GetService<IProductPicker>();
            _picker = picker is not null && await picker.IsAllowedAsync() ? picker : null;
        }

        // Clearing both makes the next render show only the header until loading finishes.
        _loaded = false;
        _error = null;

        // Resets the model to the requested type before the data requests, so the title and
        // type-driven labels match the new route while data loads.
        if (Id is null && Enum.TryParse<StockMovementType>(NewType, out var newType))
        {
            _document = null;
            _model = new SaveInternalDocumentRequest { Type = newType };
        }

        // Both rights are read afresh each time, so an earlier write-off downgrade of _canManage
        // does not carry over.
        _canManage = await HasPermissionAsync("inventory.internal.manage");
        _canEditPosted = await HasPermissionAsync("inventory.movements.edit-posted");
        _directions =
        [
            new(false, L["Inventory.Internal.Out"]),
            new(true, L["Inventory.Internal.In"])
        ];

        // Only ApiException is caught. Any other exception escapes, and _loaded stays false.
        try
        {
            // The lists are fetched one after another; a failure in any of them stops the rest and
            // shows its message.
            _warehouses = await Api.GetAsync<List<WarehouseDto>>("api/inventory/warehouses");
            _reasons = await Api.GetAsync<List<MovementReasonDto>>("api/inventory/internal/reasons");
            _options = await Api.GetAsync<InternalOptionsDto>("api/inventory/internal/options");

            var products = await Api.GetAsync<List<ProductLookup>>("api/catalog/products");
            // Only active products that are not services are offered. Each gets a code – name
            // label and its barcodes for search, with missing barcodes turned into an empty list.
            _products = products.Where(p => p.IsActive && p.Kind != "Service")
                .Select(p => new ProductOption(p.Id, $"{p.Code} – {p.Name}", p.Barcodes ?? []))
                .ToList();

            // An Id loads the saved document. Otherwise NewType must name an internal document
            // type, and any other value sets the invalid-value error.
            if (Id is { } id)
                await LoadAsync(id);
            else if (Enum.TryParse<StockMovementType>(NewType, out var type) && InternalStockDocuments.IsInternal(type))
            {
                _document = null;
                // Defaults are the first usable warehouse (or Guid.Empty when none), the first
                // active reason for the type (or none), and one blank line.
                _model = new SaveInternalDocumentRequest
                {
                    Type = type,
                    WarehouseId = _warehouses.FirstOrDefault(w => w.CanUse)?.Id ?? Guid.Empty,
                    ReasonCode = _reasons.FirstOrDefault(r => r.IsActive && r.Types.Contains(type))?.Code,
                    Lines = [new InternalDocumentLineRequest()]
                };

                // Creating a write-off also requires the write-off right. Without it the card
                // renders read-only.
                if (type == StockMovementType.WriteOff
                    && !await HasPermissionAsync("inventory.write-off"))
                    _canManage = false;
            }
            else
                _error = L["Validation.InvalidValue"];
        }
        catch (ApiException ex)
        {
            _error = ex.Message;
        }

        // Set even after an error, because the error branch in BuildRenderTree returns before any
        // loaded content.
        _loaded = true;
    }

    /// <summary>
    /// Fetches the document, rebuilds _model from it and seeds the price cache. SaveAsync,
    /// PostAsync and ReloadPhotosAsync use it to refresh after their requests.
    /// </summary>
    private async Task LoadAsync(Guid id)
    {
        _document = await Api.GetAsync<StockMovementDto>($"api/inventory/internal/{id}");

        // Viewing a write-off without the write-off right clears manage rights, which hides post,
        // delete, photo and edit controls.
        if (_document.Type == StockMovementType.WriteOff
            && !await HasPermissionAsync("inventory.write-off"))
            _canManage = false;

        var detail = _document.Internal;
        // The warehouse comes from the source side, else the target side, else Guid.Empty. Post
        // carries whether the document is already posted into the next save.
        _model = new SaveInternalDocumentRequest
        {
            Type = _document.Type,
            WarehouseId = _document.SourceWarehouseId ?? _document.TargetWarehouseId ?? Guid.Empty,
            ReasonCode = detail?.ReasonCode,
            CostCenterId = detail?.CostCenterId,
            EmployeeId = detail?.EmployeeId,
            OrderNumber = detail?.OrderNumber,
            Note = _document.Note,
            ProtocolDescription = detail?.ProtocolDescription,
            ProtocolPersons = detail?.ProtocolPersons,
            Post = _document.Status == StockMovementStatus.Posted,
            Lines = _document.Lines.Select(l => new InternalDocumentLineRequest
            {
                ProductId = l.ProductId,
                Quantity = l.Quantity,
                // Ввод цены нужен там, где формируется партия с её ценой; в остальных
                // документах он неактивен.
                UnitPrice = InternalStockDocuments.IsIncoming(_document.Type) || _document.Type == StockMovementType.Repack && l.Incoming
                    ? l.UnitPrice
                    : null,
                Incoming = l.Incoming
            }).ToList()
        };

        // TryAdd keeps an existing cache entry, so a price fetched earlier wins. Among lines with
        // the same product, the first line's price is kept.
        foreach (var line in _document.Lines.Where(l => l.UnitPrice is not null))
            _lastPrices.TryAdd(line.ProductId, line.UnitPrice!.Value);
    }

    /// <summary>Цену вводят там, где формируется партия: в оприходовании и на входящей стороне перефасовки.</summary>
    private bool PriceEditable(InternalDocumentLineRequest? line)
    {
        // Incoming document types accept prices on every line, and also with a null line.
        if (InternalStockDocuments.IsIncoming(_model.Type))
            return true;

        // Otherwise only repack lines marked incoming accept prices. A repack line with Incoming
        // true gives true; Incoming false, a null line or any outgoing type gives false.
        return _model.Type == StockMovementType.Repack && line?.Incoming == true;
    }

    /// <summary>
    /// Read-only rows take the saved price from the document line with the same product and
    /// direction, else the cached last price. Editable rows take the entered price, else the cached
    /// one. For example, an incoming repack line with no entered price and a cached 8.00 yields
    /// 8.00.
    /// </summary>
    private decimal? PriceOf(InternalDocumentLineRequest line) => !PriceEditable(line)
        ? _document?.Lines.FirstOrDefault(l => l.ProductId == line.ProductId && l.Incoming == line.Incoming)?.UnitPrice
            ?? Last(line.ProductId)
        : line.UnitPrice ?? Last(line.ProductId);

    /// <summary>
    /// Null when no price is cached for the product.
    /// </summary>
    private decimal? Last(Guid productId) => _lastPrices.TryGetValue(productId, out var price) ? price : null;

    /// <summary>
    /// Formats the cached price with N2 for a placeholder, or returns null so no placeholder shows.
    /// </summary>
    private string? LastPrice(Guid productId) => Last(productId) is { } price ? price.ToString("N2") : null;

    /// <summary>
    /// Stores the chosen product on the line and, when needed, asks the server for that product's
    /// last price.
    /// </summary>
    private async Task ProductChangedAsync(InternalDocumentLineRequest line, Guid productId)
    {
        // The line changes even when the price lookup is skipped or fails.
        line.ProductId = productId;

        // Skips the request for a cleared selection or an already cached product. A product the
        // server returns no price for is not cached, so it is asked for again on the next
        // selection.
        if (productId == Guid.Empty || _lastPrices.ContainsKey(productId))
            return;

        try
        {
            // Every returned pair overwrites the cache, so a fetched price replaces one seeded
            // from the document.
            foreach (var (id, price) in await Api.GetAsync<Dictionary<Guid, decimal>>(
                $"api/inventory/internal/last-prices?ids={productId}"))
                _lastPrices[id] = price;
        }
        catch (ApiException)
        {
            // Подсказка цены необязательна.
        }
    }

    private async Task SaveAsync()
    {
        // Set before the request so the save button renders disabled while it is pending.
        _saving = true;

        try
        {
            // A saved document is updated in place and then reloaded, so status, lines and prices
            // reflect the server.
            if (_document is not null)
            {
                if (await TryAsync(() => Api.PutAsync($"api/inventory/internal/{_document.Id}", _model), "Common.Saved"))
                    await LoadAsync(_document.Id);
            }
            else
            {
                // Captured by the lambda so the created id is readable after TryAsync returns.
                CreatedResponse? created = null;

                // On success the browser moves to the document's own route, where
                // OnParametersSetAsync loads it by Id.
                if (await TryAsync(async () => created = await Api.PostAsync<CreatedResponse>("api/inventory/internal", _model), "Common.Saved")
                    && created is not null)
                    Navigation.NavigateTo($"inventory/internal/{created.Id}");
            }
        }
        finally
        {
            // Cleared in finally so the button re-enables even when an exception escapes.
            _saving = false;
        }
    }

    private async Task PostAsync()
    {
        // Posting goes through the dedicated endpoint, and the reload then picks up the posted
        // status and its effect on Editable.
        if (_document is not null
            && await TryAsync(() => Api.PostAsync($"api/inventory/internal/{_document.Id}/post", null), "Inventory.Movement.Posted"))
            await LoadAsync(_document.Id);
    }

    private async Task DeleteAsync()
    {
        // The browser confirm dialog runs before the API call, and cancelling short-circuits the
        // chain. Only a successful delete leaves for the list.
        if (_document is not null
            && await JS.InvokeAsync<bool>("confirm", L["Inventory.Movement.DeleteConfirm", _document.Number].Value)
            && await TryAsync(() => Api.DeleteAsync($"api/inventory/internal/{_document.Id}"), "Common.Deleted"))
            Navigation.NavigateTo("inventory/internal");
    }

    /// <summary>
    /// Прикрепляет фотографии к протоколу; файлы больше предела пропускаются с сообщением.
    /// </summary>
    private async Task UploadAsync(InputFileChangeEventArgs args)
    {
        // Photos need a stored document id; without one this call does nothing.
        if (_document is null)
            return;

        _uploading = true;

        try
        {
            // GetMultipleFiles throws when more than 20 files are selected; the catch reports it
            // and the finally block still clears _uploading. Each file is posted in its own request.
            foreach (var file in args.GetMultipleFiles(20))
            {
                // Oversized files are reported and skipped while the rest of the batch continues.
                if (file.Size > MaxUploadBytes)
                {
                    // The 15 passed to the message equals the megabyte size of MaxUploadBytes.
                    Notifier.Error(L["Error.image_invalid", 15L]);
                    continue;
                }

                // The whole file is buffered in memory, capped at MaxUploadBytes, before encoding.
                using var memory = new MemoryStream();
                await using (var stream = file.OpenReadStream(MaxUploadBytes))
                    await stream.CopyToAsync(memory);

                // Base64 grows the payload by about a third, so a 15 MiB file becomes roughly 20
                // MiB of text. The string is data:, the content type, ;base64, and then the
                // encoded bytes.
                var dataUrl = $"data:{file.ContentType};base64,{Convert.ToBase64String(memory.ToArray())}";
                // Each file is sent as its own request. The returned photo is not used, because
                // ReloadPhotosAsync refreshes the list afterwards.
                await TryAsync(() => Api.PostAsync<MovementPhotoDto>(
                    $"api/inventory/internal/{_document.Id}/photos", new UploadImageRequest(dataUrl)));
            }

            // One reload after the whole batch refreshes the photo list without discarding unsaved
            // form edits.
            await ReloadPhotosAsync(_document.Id);
        }
        catch (InvalidOperationException ex)
        {
            // Shows the exception text, such as the too-many-files error, as a notification.
            Notifier.Error(ex.Message);
        }
        finally
        {
            // Re-enables the file input whatever happened in the batch.
            _uploading = false;
        }
    }

    private async Task RemovePhotoAsync(MovementPhotoDto photo)
    {
        // Deleting a photo reloads through the same edit-preserving path as an upload, and only
        // after the delete succeeds.
        if (_document is not null
            && await TryAsync(() => Api.DeleteAsync($"api/inventory/internal/{_document.Id}/photos/{photo.Id}")))
            await ReloadPhotosAsync(_document.Id);
    }

    /// <summary>The form keeps its unsaved values; only the document with its photos is refreshed.</summary>
    private async Task ReloadPhotosAsync(Guid id)
    {
        // LoadAsync replaces _model, so holding the old reference lets unsaved edits survive.
        // _document, its photos, _canManage and the price cache are still refreshed.
        var edits = _model;
        await LoadAsync(id);
        _model = edits;
    }

    /// <summary>
    /// Wraps a string as a render fragment for ChildContent parameters; the fragment uses only the
    /// given sequence number.
    /// </summary>
    private static RenderFragment Text(int sequence, string text) => b => b.AddContent(sequence, text);

    /// <summary>
    /// Tells a Syncfusion drop-down which DTO properties supply value and text. It consumes
    /// sequence, sequence + 1 and sequence + 2; for example, the warehouse list uses 54, 55 and 56.
    /// </summary>
    private static RenderFragment Fields(int sequence, string value, string text) => b =>
    {
        b.OpenComponent<DropDownListFieldSettings>(sequence);
        b.AddComponentParameter(sequence + 1, "Value", value);
        b.AddComponentParameter(sequence + 2, "Text", text);
        b.CloseComponent();
    };

    /// <summary>
    /// Shape read from the catalog products endpoint. Barcodes and Kind may be absent, and a Kind
    /// of Service excludes the product from the list.
    /// </summary>
    private sealed record ProductLookup(
        Guid Id, string Code, string Name, bool IsActive,
        IReadOnlyList<string>? Barcodes = null,
        string? Kind = null);

    /// <summary>
    /// Picker item with a display label and barcodes. The product dropdown searches it through
    /// Matches.
    /// </summary>
    private sealed record ProductOption(Guid Id, string Label, IReadOnlyList<string> Barcodes)
    {
        /// <summary>
        /// Labels match by case-insensitive substring in the current culture, while barcodes need
        /// whole, ordinal, case-insensitive equality. For example, text bolt finds a label
        /// containing Bolt, but a barcode matches only when every character is typed.
        /// </summary>
        public static bool Matches(ProductOption option, string text) =>
            option.Label.Contains(text, StringComparison.CurrentCultureIgnoreCase)
            || option.Barcodes.Contains(text, StringComparer.OrdinalIgnoreCase);
    }
}
