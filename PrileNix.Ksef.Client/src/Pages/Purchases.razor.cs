/*
 * Renders the KSeF purchase invoice page: a configurable grid keyed "ksef.purchases" with ribbon
 * commands, row actions and an expandable detail row, plus modal dialogs for registering an
 * invoice as a cost, importing a date range, rejecting an invoice and editing a seller rule.
 * Detail-row buttons call OpenRegisterAsync or OpenReject. These store the row id in _id and open
 * a dialog whose footer posts the edited request to an api/ksef/purchases endpoint and then
 * refreshes the grid. Imports and rule-based registration start as background operations, and the
 * grid is reloaded when the Finished event reports a "ksef.import" operation. Import, fetch and
 * register calls set _busy while their request is pending, which disables ribbon commands and some
 * dialog buttons.
 */
using System.Linq.Expressions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Syncfusion.Blazor.Buttons;
using Syncfusion.Blazor.Calendars;
using Syncfusion.Blazor.DropDowns;
using Syncfusion.Blazor.Inputs;
using Syncfusion.Blazor.Popups;
using PrileNix.Contracts.Client;
using PrileNix.Contracts.Client.Lists;
using PrileNix.Contracts.Client.Navigation;
using PrileNix.Contracts.Lists;
using PrileNix.Contracts.Operations;
using PrileNix.Finance.Contracts;
using PrileNix.Ksef.Contracts;
using OperationDto = PrileNix.Contracts.Operations.OperationDto;

namespace PrileNix.Ksef.Client.Pages;

/// <summary>
/// Access to the whole page needs the "Permission:ksef.import" policy. The register-all ribbon
/// command and the seller-rule row action also declare finance.costs.manage.
/// </summary>
[Authorize(Policy = "Permission:ksef.import")]
[Route("/ksef/purchases")]
public class Purchases : PluginComponentBase
{
    /// <summary>
    /// Used only by XmlAsync, to pass the downloaded XML to a browser-side download function.
    /// </summary>
    [Inject] private IJSRuntime Js { get; set; } = default!;
    /// <summary>
    /// Opens the print preview for a purchase through PreviewAsync.
    /// </summary>
    [Inject] private IPrintService Prints { get; set; } = default!;

    /// <summary>
    /// Built once in OnInitialized. The Enabled lambdas read _busy each time they are evaluated, so
    /// the list never needs rebuilding.
    /// </summary>
    private IReadOnlyList<RibbonAction> _ribbon = Array.Empty<RibbonAction>();
    /// <summary>
    /// Grid row actions, also built once in OnInitialized.
    /// </summary>
    private IReadOnlyList<ListAction<ListRow>> _actions = Array.Empty<ListAction<ListRow>>();
    /// <summary>
    /// Invoice number of the row whose register dialog is open. It is used as the preview title
    /// from inside that dialog.
    /// </summary>
    private string? _number;

    /// <summary>
    /// Set by reference capture after the first render. It is null before that, which is why
    /// RefreshAsync checks it.
    /// </summary>
    private ConfigurableGrid? _grid;
    /// <summary>
    /// Request edited by the register dialog. OpenRegisterAsync replaces it with a new instance,
    /// pre-filled from an applicable rule, every time it runs.
    /// </summary>
    private KsefRegisterCostRequest _register = new();
    /// <summary>
    /// OpenReject replaces it, so a reason typed for one invoice never carries over to the next.
    /// </summary>
    private KsefRejectRequest _reject = new();
    /// <summary>
    /// Cost centres and categories for the register dialog dropdowns. They stay empty until
    /// OpenRegisterAsync first loads them.
    /// </summary>
    private CostChoicesDto _choices = new([], []);
    /// <summary>
    /// Set while an import, fetch or registration request is pending. RejectAsync, RestoreAsync and
    /// RegisterAllAsync leave it untouched.
    /// </summary>
    private bool _busy;
    private bool _registerOpen;
    private bool _rejectOpen;
    /// <summary>
    /// Target purchase for the register and reject dialogs. OpenRegisterAsync and OpenReject both
    /// overwrite it, and RegisterAsync and RejectAsync read it when building the request URL.
    /// </summary>
    private Guid _id;
    private bool _fetchOpen;
    /// <summary>
    /// Date range for the period import. OpenFetch resets it to defaults each time the dialog
    /// opens.
    /// </summary>
    private KsefPurchaseFetchRequest _fetch = new();
    /// <summary>
    /// Captured reference to the rule editor, used by the "ksef.purchase.rule" row action.
    /// </summary>
    private PurchaseRuleDialog? _ruleDialog;
    /// <summary>
    /// Rule looked up by the seller's NIP when the register dialog opens. It selects the warning or
    /// info line at the top of that dialog.
    /// </summary>
    private KsefPurchaseRuleDto? _rule;
    /// <summary>
    /// Kept outside _register because CategoryChanged recomputes it. RegisterAsync copies it into
    /// the request just before posting.
    /// </summary>
    private VatDeduction _deduction;

    /// <summary>
    /// Sequence numbers are fixed literals so the renderer can match frames between renders. The
    /// separate RenderFragment properties continue the same numbering, so the gaps here (26 to 117,
    /// 144 to 176, 199 to 210) are the ranges those fragments use.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
        {
            title.AddContent(2, L["Ksef.Purchases"]);
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "app-page-header");
        builder.OpenElement(6, "h1");
        builder.AddContent(7, L["Ksef.Purchases"]);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(8, "\n\n");

        // The grid loads its own columns and rows from ListKey. Detail supplies the expanded
        // content for each ListRow.
        builder.OpenComponent<ConfigurableGrid>(9);
        builder.AddAttribute(10, "ListKey", "ksef.purchases");
        builder.AddAttribute(11, "DetailTemplate", (object)Detail);
        builder.AddAttribute(12, "RibbonActions", (object)_ribbon);
        builder.AddAttribute(13, "Actions", (object)_actions);
        builder.AddComponentReferenceCapture(14, value => _grid = (ConfigurableGrid)value);
        builder.CloseComponent();
        builder.AddMarkupContent(15, "\n\n");

        builder.OpenComponent<SfDialog>(16);
        builder.AddAttribute(17, "IsModal", true);
        builder.AddAttribute(18, "Width", "520px");
        builder.AddAttribute(19, "ShowCloseIcon", true);
        // Visible flows one way from _registerOpen. VisibleChanged writes the dialog's own close
        // back into the flag, so later renders pass the actual state.
        builder.AddAttribute(20, "Visible", _registerOpen);
        builder.AddAttribute(21, "VisibleChanged", EventCallback.Factory.Create<bool>(this, value => _registerOpen = value));
        builder.AddAttribute(22, "ChildContent", (RenderFragment)(dialog =>
        {
            dialog.OpenComponent<DialogTemplates>(23);
            dialog.AddAttribute(24, "Header", (RenderFragment)(header =>
            {
                header.AddContent(25, L["Ksef.RegisterCost"]);
            }));
            dialog.AddAttribute(26, "Content", RegisterContent);
            // Sequence 117 follows the 27–116 range that RegisterContent uses.
            dialog.AddAttribute(117, "FooterTemplate", RegisterFooter);
            dialog.CloseComponent();
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(129, "\n\n");

        builder.OpenComponent<PurchaseRuleDialog>(130);
        // Reloads the grid after the rule dialog saves.
        builder.AddAttribute(131, "OnSaved", EventCallback.Factory.Create(this, RefreshAsync));
        builder.AddComponentReferenceCapture(132, value => _ruleDialog = (PurchaseRuleDialog)value);
        builder.CloseComponent();
        builder.AddMarkupContent(133, "\n\n");

        // Period import dialog. Its open flag is bound the same way as the register dialog's.
        builder.OpenComponent<SfDialog>(134);
        builder.AddAttribute(135, "IsModal", true);
        builder.AddAttribute(136, "Width", "460px");
        builder.AddAttribute(137, "ShowCloseIcon", true);
        builder.AddAttribute(138, "Visible", _fetchOpen);
        builder.AddAttribute(139, "VisibleChanged", EventCallback.Factory.Create<bool>(this, value => _fetchOpen = value));
        builder.AddAttribute(140, "ChildContent", (RenderFragment)(dialog =>
        {
            dialog.OpenComponent<DialogTemplates>(141);
            dialog.AddAttribute(142, "Header", (RenderFragment)(header =>
            {
                header.AddContent(143, L["Ksef.ImportPeriod"]);
            }));
            dialog.AddAttribute(144, "Content", FetchContent);
            dialog.AddAttribute(176, "FooterTemplate", FetchFooter);
            dialog.CloseComponent();
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(188, "\n\n");

        // Reject dialog. It shares _id with the register dialog.
        builder.OpenComponent<SfDialog>(189);
        builder.AddAttribute(190, "IsModal", true);
        builder.AddAttribute(191, "Width", "460px");
        builder.AddAttribute(192, "ShowCloseIcon", true);
        builder.AddAttribute(193, "Visible", _rejectOpen);
        builder.AddAttribute(194, "VisibleChanged", EventCallback.Factory.Create<bool>(this, value => _rejectOpen = value));
        builder.AddAttribute(195, "ChildContent", (RenderFragment)(dialog =>
        {
            dialog.OpenComponent<DialogTemplates>(196);
            dialog.AddAttribute(197, "Header", (RenderFragment)(header =>
            {
                header.AddContent(198, L["Ksef.Reject"]);
            }));
            dialog.AddAttribute(199, "Content", RejectContent);
            dialog.AddAttribute(210, "FooterTemplate", RejectFooter);
            dialog.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private RenderFragment RegisterContent => builder =>
    {
        // An active Goods rule only shows a warning. OpenRegisterAsync pre-fills fields from
        // active Cost rules only, so the form then starts with just the default centre and Full
        // deduction. Any other active rule shows the "applied" message, and a missing or inactive
        // rule shows nothing.
        if (_rule is { IsActive: true, Kind: KsefPurchaseKind.Goods })
        {
            builder.OpenElement(27, "p");
            builder.AddAttribute(28, "class", "app-warning-text");
            builder.AddContent(29, L["Ksef.PurchaseRule.GoodsWarning"]);
            builder.CloseElement();
        }
        else if (_rule is { IsActive: true })
        {
            builder.OpenElement(30, "p");
            builder.AddAttribute(31, "class", "app-message");
            builder.AddContent(32, L["Ksef.PurchaseRule.Applied"]);
            builder.CloseElement();
        }

        builder.OpenElement(33, "div");
        builder.AddAttribute(34, "class", "app-field");
        builder.OpenElement(35, "label");
        builder.AddAttribute(36, "class", "app-label");
        builder.AddContent(37, L["Finance.Cost.CostCentre"]);
        builder.CloseElement();
        builder.AddMarkupContent(38, "\n                ");
        builder.OpenComponent<SfDropDownList<Guid?, CostCentreDto>>(39);
        // Inactive centres are hidden, except the one currently selected. A rule pointing at an
        // inactive centre therefore still displays its value instead of an empty box.
        builder.AddAttribute(40, "DataSource",
            (object)_choices.CostCentres.Where(c => c.IsActive || c.Id == _register.PointOfSaleId));
        builder.AddAttribute(41, "ShowClearButton", true);
        builder.AddAttribute(42, "Value", (object?)_register.PointOfSaleId);
        builder.AddAttribute(43, "ValueChanged",
            EventCallback.Factory.Create<Guid?>(this, value => _register.PointOfSaleId = value));
        // Gives the form binding an expression for the bound property, alongside the value and
        // change callback.
        builder.AddAttribute(44, "ValueExpression", (Expression<Func<Guid?>>)(() => _register.PointOfSaleId));
        builder.AddAttribute(45, "ChildContent", (RenderFragment)(fields =>
        {
            fields.OpenComponent<DropDownListFieldSettings>(46);
            fields.AddAttribute(47, "Value", "Id");
            fields.AddAttribute(48, "Text", "Name");
            fields.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(49, "\n            ");

        builder.OpenElement(50, "div");
        builder.AddAttribute(51, "class", "app-field");
        builder.OpenElement(52, "label");
        builder.AddAttribute(53, "class", "app-label");
        builder.AddContent(54, L["Finance.Cost.Category"]);
        builder.CloseElement();
        builder.AddMarkupContent(55, "\n                ");
        builder.OpenComponent<SfDropDownList<Guid?, CostCategoryDto>>(56);
        // Uses the same filter as the centres: active categories plus whichever category is
        // already selected.
        builder.AddAttribute(57, "DataSource",
            (object)_choices.Categories.Where(c => c.IsActive || c.Id == _register.CategoryId));
        builder.AddAttribute(58, "Value", (object?)_register.CategoryId);
        // A handler is used instead of a plain setter because changing the category also resets
        // the deduction. No ValueExpression is given for this dropdown.
        builder.AddAttribute(59, "ValueChanged", EventCallback.Factory.Create<Guid?>(this, CategoryChanged));
        builder.AddAttribute(60, "ShowClearButton", true);
        builder.AddAttribute(61, "ChildContent", (RenderFragment)(fields =>
        {
            fields.OpenComponent<DropDownListFieldSettings>(62);
            fields.AddAttribute(63, "Value", "Id");
            fields.AddAttribute(64, "Text", "Name");
            fields.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(65, "\n            ");

        builder.OpenElement(66, "div");
        builder.AddAttribute(67, "class", "app-field");
        builder.OpenElement(68, "label");
        builder.AddAttribute(69, "class", "app-label");
        builder.AddContent(70, L["Finance.Cost.Deduction"]);
        builder.CloseElement();
        builder.AddMarkupContent(71, "\n                ");
        builder.OpenComponent<SfDropDownList<VatDeduction, SelectOption<VatDeduction>>>(72);
        // One option for every VatDeduction value, as produced by EnumOptions.
        builder.AddAttribute(73, "DataSource", (object)EnumOptions<VatDeduction>());
        builder.AddAttribute(74, "Value", (object)_deduction);
        builder.AddAttribute(75, "ValueChanged",
            EventCallback.Factory.Create<VatDeduction>(this, value => _deduction = value));
        builder.AddAttribute(76, "ValueExpression", (Expression<Func<VatDeduction>>)(() => _deduction));
        builder.AddAttribute(77, "ChildContent", (RenderFragment)(fields =>
        {
            fields.OpenComponent<DropDownListFieldSettings>(78);
            fields.AddAttribute(79, "Value", "Value");
            fields.AddAttribute(80, "Text", "Text");
            fields.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(81, "\n            ");

        builder.OpenElement(82, "div");
        builder.AddAttribute(83, "class", "app-field");
        builder.OpenElement(84, "label");
        builder.AddAttribute(85, "class", "app-label");
        builder.AddContent(86, L["Finance.Settlement.Description"]);
        builder.CloseElement();
        builder.AddMarkupContent(87, "\n                ");
        builder.OpenComponent<SfTextBox>(88);
        builder.AddAttribute(89, "Value", (object?)_register.Description);
        builder.AddAttribute(90, "ValueChanged",
            EventCallback.Factory.Create<string>(this, value => _register.Description = value));
        builder.AddAttribute(91, "ValueExpression", (Expression<Func<string?>>)(() => _register.Description));
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(92, "\n            ");

        builder.OpenElement(93, "div");
        builder.AddAttribute(94, "class", "app-field");
        builder.OpenComponent<SfCheckBox<bool>>(95);
        // .Value extracts the plain string from the localized entry for the checkbox label.
        builder.AddAttribute(96, "Label", L["Ksef.PurchaseRule.Remember"].Value);
        builder.AddAttribute(97, "Checked", (object)_register.Remember);
        builder.AddAttribute(98, "CheckedChanged",
            EventCallback.Factory.Create<bool>(this, value => _register.Remember = value));
        builder.AddAttribute(99, "CheckedExpression", (Expression<Func<bool>>)(() => _register.Remember));
        builder.CloseComponent();
        builder.CloseElement();

        // The auto-register option appears only while Remember is checked.
        if (_register.Remember)
        {
            builder.OpenElement(100, "div");
            builder.AddAttribute(101, "class", "app-field");
            builder.OpenComponent<SfCheckBox<bool>>(102);
            builder.AddAttribute(103, "Label", L["Ksef.PurchaseRule.AutoRegister"].Value);
            builder.AddAttribute(104, "Checked", (object)_register.AutoRegister);
            builder.AddAttribute(105, "CheckedChanged",
                EventCallback.Factory.Create<bool>(this, value => _register.AutoRegister = value));
            builder.AddAttribute(106, "CheckedExpression", (Expression<Func<bool>>)(() => _register.AutoRegister));
            builder.CloseComponent();
            builder.CloseElement();
        }

        builder.OpenElement(107, "p");
        builder.AddAttribute(108, "class", "app-message");
        builder.AddContent(109, L["Ksef.RegisterHint"]);
        builder.CloseElement();
        builder.AddMarkupContent(110, "\n            ");
        builder.OpenComponent<SfButton>(111);
        builder.AddAttribute(112, "CssClass", "e-small e-flat");
        builder.AddAttribute(113, "IconCss", "e-icons e-eye");
        // Previews the invoice being registered without leaving the dialog. It uses the _id and
        // _number saved by OpenRegisterAsync.
        builder.AddAttribute(114, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this,
            () => PreviewAsync(_id, _number)));
        builder.AddAttribute(115, "ChildContent", (RenderFragment)(label =>
        {
            label.AddContent(116, L["Ksef.Purchase.Preview"]);
        }));
        builder.CloseComponent();
    };

    private RenderFragment RegisterFooter => builder =>
    {
        builder.OpenComponent<SfButton>(118);
        builder.AddAttribute(119, "CssClass", "e-primary");
        // Disabled while a request is pending, so repeated clicks do not post the same
        // registration again.
        builder.AddAttribute(120, "Disabled", _busy);
        builder.AddAttribute(121, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, RegisterAsync));
        builder.AddAttribute(122, "ChildContent", (RenderFragment)(label =>
        {
            label.AddContent(123, L["Ksef.RegisterCost"]);
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(124, "\n            ");
        builder.OpenComponent<SfButton>(125);
        // Cancel only hides the dialog. The edited _register is replaced on the next
        // OpenRegisterAsync.
        builder.AddAttribute(126, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this,
            () => { _registerOpen = false; }));
        builder.AddAttribute(127, "ChildContent", (RenderFragment)(label =>
        {
            label.AddContent(128, L["Common.Cancel"]);
        }));
        builder.CloseComponent();
    };

    private RenderFragment FetchContent => builder =>
    {
        builder.OpenElement(145, "div");
        builder.AddAttribute(146, "class", "app-form-columns");

        builder.OpenElement(147, "div");
        builder.AddAttribute(148, "class", "app-field");
        builder.OpenElement(149, "label");
        builder.AddAttribute(150, "class", "app-label");
        builder.AddContent(151, L["Ksef.Sales.From"]);
        builder.AddContent(152, " *");
        builder.CloseElement();
        builder.AddMarkupContent(153, "\n                    ");
        builder.OpenComponent<SfDatePicker<DateOnly>>(154);
        // Both pickers cap the date at today. A To earlier than From is not blocked here, but it
        // disables the footer button.
        builder.AddAttribute(155, "Max", (object)DateTime.Today);
        builder.AddAttribute(156, "Value", (object)_fetch.From);
        builder.AddAttribute(157, "ValueChanged",
            EventCallback.Factory.Create<DateOnly>(this, value => _fetch.From = value));
        builder.AddAttribute(158, "ValueExpression", (Expression<Func<DateOnly>>)(() => _fetch.From));
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(159, "\n                ");

        builder.OpenElement(160, "div");
        builder.AddAttribute(161, "class", "app-field");
        builder.OpenElement(162, "label");
        builder.AddAttribute(163, "class", "app-label");
        builder.AddContent(164, L["Ksef.Sales.To"]);
        builder.AddContent(165, " *");
        builder.CloseElement();
        builder.AddMarkupContent(166, "\n                    ");
        builder.OpenComponent<SfDatePicker<DateOnly>>(167);
        builder.AddAttribute(168, "Max", (object)DateTime.Today);
        builder.AddAttribute(169, "Value", (object)_fetch.To);
        builder.AddAttribute(170, "ValueChanged",
            EventCallback.Factory.Create<DateOnly>(this, value => _fetch.To = value));
        builder.AddAttribute(171, "ValueExpression", (Expression<Func<DateOnly>>)(() => _fetch.To));
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();
        builder.AddMarkupContent(172, "\n            ");
        builder.OpenElement(173, "p");
        builder.AddAttribute(174, "class", "app-message");
        builder.AddContent(175, L["Ksef.ImportPeriodHint"]);
        builder.CloseElement();
    };

    private RenderFragment FetchFooter => builder =>
    {
        builder.OpenComponent<SfButton>(177);
        builder.AddAttribute(178, "CssClass", "e-primary");
        // For example, From on the 10th and To on the 2nd of the same month gives To < From, so
        // the button stays disabled until the range is corrected.
        builder.AddAttribute(179, "Disabled", _busy || _fetch.To < _fetch.From);
        builder.AddAttribute(180, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, FetchAsync));
        builder.AddAttribute(181, "ChildContent", (RenderFragment)(label =>
        {
            label.AddContent(182, L["Ksef.ImportPeriod"]);
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(183, "\n            ");
        builder.OpenComponent<SfButton>(184);
        // Cancel leaves _fetch as edited, but OpenFetch overwrites it on the next open anyway.
        builder.AddAttribute(185, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this,
            () => { _fetchOpen = false; }));
        builder.AddAttribute(186, "ChildContent", (RenderFragment)(label =>
        {
            label.AddContent(187, L["Common.Cancel"]);
        }));
        builder.CloseComponent();
    };

    private RenderFragment RejectContent => builder =>
    {
        builder.OpenElement(200, "label");
        builder.AddAttribute(201, "class", "app-label");
        builder.AddContent(202, L["Ksef.RejectReason"]);
        builder.AddContent(203, " *");
        builder.CloseElement();
        builder.AddMarkupContent(204, "\n            ");
        builder.OpenComponent<SfTextBox>(205);
        // Multiline input, because the reason is free text.
        builder.AddAttribute(206, "Multiline", true);
        builder.AddAttribute(207, "Value", (object?)_reject.Reason);
        builder.AddAttribute(208, "ValueChanged",
            EventCallback.Factory.Create<string>(this, value => _reject.Reason = value));
        builder.AddAttribute(209, "ValueExpression", (Expression<Func<string?>>)(() => _reject.Reason));
        builder.CloseComponent();
    };

    private RenderFragment RejectFooter => builder =>
    {
        builder.OpenComponent<SfButton>(211);
        builder.AddAttribute(212, "CssClass", "e-danger");
        // A reason that is empty or only whitespace keeps the button disabled, matching the
        // required marker on the label.
        builder.AddAttribute(213, "Disabled", _busy || string.IsNullOrWhiteSpace(_reject.Reason));
        builder.AddAttribute(214, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, RejectAsync));
        builder.AddAttribute(215, "ChildContent", (RenderFragment)(label =>
        {
            label.AddContent(216, L["Ksef.Reject"]);
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(217, "\n            ");
        builder.OpenComponent<SfButton>(218);
        builder.AddAttribute(219, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this,
            () => { _rejectOpen = false; }));
        builder.AddAttribute(220, "ChildContent", (RenderFragment)(label =>
        {
            label.AddContent(221, L["Common.Cancel"]);
        }));
        builder.CloseComponent();
    };

    /// <summary>
    /// Builds the ribbon and row actions and subscribes to operation completion. The subscription
    /// is removed in Dispose.
    /// </summary>
    protected override void OnInitialized()
    {
        base.OnInitialized();

        // Every ribbon command has Enabled = !_busy, so all three grey out while an import, fetch
        // or registration request is pending.
        _ribbon =
        [
            new RibbonAction
            {
                // A plain import with no date range. The period variant below opens the fetch
                // dialog first.
                Key = "ksef.import",
                LabelKey = "Ksef.Import",
                Icon = "e-icons e-download",
                Color = ActionColor.Primary,
                Group = "process",
                Enabled = () => !_busy,
                Run = ImportAsync,
            },

            // Zakres dat jak w Sales (ksef.sales.import.period).
            new RibbonAction
            {
                Key = "ksef.import.period",
                LabelKey = "Ksef.ImportPeriod",
                Icon = "e-icons e-download",
                Group = "process",
                Order = 1,
                Enabled = () => !_busy,
                Run = OpenFetch,
            },

            // Rejestruj wszystkie wg zasad (best-effort, po potwierdzeniu).
            new RibbonAction
            {
                Key = "ksef.purchase.by-rules",
                LabelKey = "Ksef.PurchaseRule.RegisterAll",
                Icon = "e-icons e-check",
                Group = "process",
                Order = 2,
                Permission = "finance.costs.manage",
                ConfirmKey = "Ksef.PurchaseRule.RegisterAllConfirm",
                Enabled = () => !_busy,
                Run = RegisterAllAsync,
            },
        ];

        // The preview uses the row's invoice number as its title. The rule action passes the
        // seller NIP and name, or empty strings when missing, and relies on _ruleDialog having
        // been captured during the first render.
        _actions =
        [
            new ListAction<ListRow>
            {
                // Placement Both puts the preview in both action locations the grid offers. The
                // same preview is also in the detail row.
                Key = "ksef.purchase.preview", LabelKey = "Ksef.Purchase.Preview", Icon = "e-icons e-eye",
                Placement = ListActionPlacement.Both, Order = 10,
                Run = row => PreviewAsync(row.Id, row.Text("InvoiceNumber")),
            },
            new ListAction<ListRow>
            {
                Key = "ksef.purchase.xml", LabelKey = "Ksef.Purchase.Xml", Icon = "e-icons e-download", Order = 20,
                Run = row => XmlAsync(row.Id),
            },

            // Zasada dla sprzedawcy (NIP) — por. Reguły kosztów (Finance).
            new ListAction<ListRow>
            {
                Key = "ksef.purchase.rule", LabelKey = "Ksef.PurchaseRule", Icon = "e-icons e-settings",
                Order = 30, Permission = "finance.costs.manage",
                Run = row => _ruleDialog!.OpenForAsync(row.Text("SellerNip") ?? "", row.Text("SellerName") ?? ""),
            },
        ];

        // Import działa jako zadanie w tle — po jego zakończeniu (Finished)
        // lista faktur jest odświeżana.
        Operations.Finished += OnOperationFinished;
    }

    /// <summary>
    /// Returns null when the row has no invoice number. PreviewAsync then uses the localized
    /// preview label as the title.
    /// </summary>
    private static string? Number(ListRow row) => row.Text("InvoiceNumber");

    /// <summary>
    /// Opens the "ksef.purchase" print view for the id. A null number falls back to the preview
    /// label.
    /// </summary>
    private Task PreviewAsync(Guid id, string? number)
        => Prints.ShowAsync("ksef.purchase", id, number ?? L["Ksef.Purchase.Preview"]);

    /// <summary>
    /// Runs through TryAsync like the other server calls. The raw bytes are decoded as UTF-8 and
    /// passed, with a fixed file name, to the browser function prilenix.downloadText.
    /// </summary>
    private Task XmlAsync(Guid id) => TryAsync(async () =>
    {
        var bytes = await Api.GetBytesAsync($"api/ksef/purchases/{id}/xml");
        await Js.InvokeVoidAsync("prilenix.downloadText", "faktura-ksef.xml",
            System.Text.Encoding.UTF8.GetString(bytes));
    });

    /// <summary>
    /// The buttons depend on Status. New offers register and reject, Registered links to the cost
    /// document, and every other status offers restore. The preview button and the KSeF number
    /// follow for all statuses.
    /// </summary>
    private RenderFragment<ListRow> Detail => row => builder =>
    {
        builder.OpenElement(222, "div");

        builder.OpenElement(223, "div");
        builder.AddAttribute(224, "class", "app-toolbar");
        switch (row.Enum<KsefPurchaseStatus>("Status"))
        {
            case KsefPurchaseStatus.New:
                builder.OpenComponent<SfButton>(225);
                builder.AddAttribute(226, "CssClass", "e-small e-primary");
                builder.AddAttribute(227, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this,
                    () => OpenRegisterAsync(row)));
                builder.AddAttribute(228, "ChildContent", (RenderFragment)(__builder2 =>
                {
                    __builder2.AddContent(229, L["Ksef.RegisterCost"]);
                }));
                builder.CloseComponent();
                builder.AddMarkupContent(230, "\n                    ");
                builder.OpenComponent<SfButton>(231);
                builder.AddAttribute(232, "CssClass", "e-small e-flat");
                builder.AddAttribute(233, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this,
                    () => OpenReject(row.Id)));
                builder.AddAttribute(234, "ChildContent", (RenderFragment)(__builder2 =>
                {
                    __builder2.AddContent(235, L["Ksef.Reject"]);
                }));
                builder.CloseComponent();
                break;
            case KsefPurchaseStatus.Registered:
                builder.OpenComponent<InternalLink>(236);
                // row.Text returns a nullable string. A missing CostDocumentId concatenates as
                // empty, giving just "finance/costs/".
                builder.AddAttribute(237, "Href", "finance/costs/" + row.Text("CostDocumentId"));
                builder.AddAttribute(238, "ChildContent", (RenderFragment)(__builder2 =>
                {
                    __builder2.AddContent(239, row.Text("CostDocumentNumber"));
                }));
                builder.CloseComponent();
                break;
            default:
                builder.OpenComponent<SfButton>(240);
                builder.AddAttribute(241, "CssClass", "e-small e-flat");
                builder.AddAttribute(242, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this,
                    () => RestoreAsync(row.Id)));
                builder.AddAttribute(243, "ChildContent", (RenderFragment)(__builder2 =>
                {
                    __builder2.AddContent(244, L["Ksef.Restore"]);
                }));
                builder.CloseComponent();
                break;
        }

        builder.OpenComponent<SfButton>(245);
        builder.AddAttribute(246, "CssClass", "e-small e-flat");
        builder.AddAttribute(247, "IconCss", "e-icons e-eye");
        builder.AddAttribute(248, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this,
            () => PreviewAsync(row.Id, Number(row))));
        builder.AddAttribute(249, "ChildContent", (RenderFragment)(__builder2 =>
        {
            __builder2.AddContent(250, L["Ksef.Purchase.Preview"]);
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(251, "\n            ");
        builder.OpenElement(252, "span");
        builder.AddAttribute(253, "class", "app-message");
        builder.AddContent(254, L["Ksef.Number"]);
        builder.AddContent(255, ": ");
        builder.AddContent(256, row.Text("KsefNumber"));
        builder.CloseElement();
        builder.CloseElement();

        // Only non-empty messages are shown. Describe turns the stored code into localized text,
        // which becomes the argument of the NotRegistered message.
        if (row.Text("Message") is { Length: > 0 } warning)
        {
            builder.OpenElement(257, "p");
            builder.AddAttribute(258, "class", "app-warning-text");
            builder.AddContent(259, L["Ksef.PurchaseRule.NotRegistered", Describe(warning)]);
            builder.CloseElement();
        }

        builder.CloseElement();
    };

    /// <summary>
    /// _busy covers only the start request. The import itself runs in the background, and
    /// OnOperationFinished reloads the grid when it completes.
    /// </summary>
    private async Task ImportAsync()
    {
        _busy = true;
        try
        {
            // Zadanie w tle — kontroler od razu zwraca operację.
            await StartInBackgroundAsync(() => Api.PostAsync<OperationDto>("api/ksef/purchases/import"));
        }
        finally { _busy = false; }
    }

    /// <summary>
    /// Returns a completed Task because the ribbon's Run expects a Task-returning delegate.
    /// </summary>
    private Task OpenFetch()
    {
        // Domyślnie bieżący rok do dziś, edytowalne — jak Sales.
        var today = DateOnly.FromDateTime(DateTime.Today);
        // From becomes 1 January of today's year and To becomes today. When opened on 1 January,
        // the range is that single day.
        _fetch = new KsefPurchaseFetchRequest { From = new DateOnly(today.Year, 1, 1), To = today };
        _fetchOpen = true;
        return Task.CompletedTask;
    }

    private async Task FetchAsync()
    {
        _busy = true;
        try
        {
            // Posts the current _fetch range. StartInBackgroundAsync may return null, which the
            // next line checks.
            var op = await StartInBackgroundAsync(()
                => Api.PostAsync<OperationDto>("api/ksef/purchases/fetch", _fetch));
            // With no operation returned, the dialog stays open so the range can be adjusted and
            // submitted again.
            if (op is not null) _fetchOpen = false;
        }
        finally { _busy = false; }
    }

    /// <summary>
    /// Handler for Operations.Finished. The event may fire outside the renderer's context, so the
    /// refresh is marshalled through InvokeAsync and the returned task is discarded. Only Kind
    /// "ksef.import" triggers it; any other kind is ignored.
    /// </summary>
    private void OnOperationFinished(OperationDto operation)
    {
        if (operation.Kind == "ksef.import")
            _ = InvokeAsync(RefreshAsync);
    }

    /// <summary>
    /// Removes the handler added in OnInitialized, so a disposed page no longer receives Finished
    /// events.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        Operations.Finished -= OnOperationFinished;
        base.Dispose(disposing);
    }

    /// <summary>
    /// Permission and confirmation are declared on the ribbon action. This method only starts the
    /// background job and does not touch _busy.
    /// </summary>
    private Task RegisterAllAsync()
        => StartInBackgroundAsync(() => Api.PostAsync<OperationDto>("api/ksef/purchases/register-by-rules"));

    /// <summary>
    /// Message stored by the register-all operation — locale code and optional parameters after ":",
    /// separated by "|", for example "KsefPurchase.CostNotFound:zakupu". The backend job cannot
    /// localize (no client culture), so the UI maps the code to a localized text.
    /// </summary>
    private string Describe(string message)
    {
        // With no colon, the whole message is the code and there are no arguments. For example,
        // "A.B" gives key "Error.A.B". "A.B:x|y" gives key "Error.A.B" with arguments "x" and "y".
        var separator = message.IndexOf(':');
        var args = separator < 0
            ? Array.Empty<object>()
            : message[(separator + 1)..].Split('|');

        try
        {
            // If the resource has more placeholders than the supplied arguments, formatting throws
            // FormatException, which is caught below.
            var text = L["Error." + (separator < 0 ? message : message[..separator]), args];
            // An unknown code falls back to the raw message text.
            return text.ResourceNotFound ? message : text.Value;
        }
        catch (FormatException)
        {
            return message;
        }
    }

    /// <summary>
    /// Sets _id and _number, clears _rule, loads centres, categories and the seller rule, builds
    /// _register, and then opens the dialog. Clearing _rule first stops a failed lookup from
    /// reusing the previous invoice's rule. The dialog opens even if the loads fail, using any
    /// choices loaded earlier.
    /// </summary>
    private async Task OpenRegisterAsync(ListRow row)
    {
        var id = row.Id;
        _id = id;
        _number = Number(row);
        _rule = null;
        await TryAsync(async () =>
        {
            _choices = await Api.GetAsync<CostChoicesDto>("api/finance/costs/choices");
            _rule = await Api.GetAsync<KsefPurchaseRuleDto?>(
                "api/ksef/purchase-rules/by-nip/" + Uri.EscapeDataString(row.Text("SellerNip") ?? ""));
        });
        // Only an active Cost rule pre-fills the form. Goods and inactive rules are ignored here,
        // although RegisterContent still warns about an active Goods rule.
        var rule = _rule is { IsActive: true, Kind: KsefPurchaseKind.Cost } ? _rule : null;
        // Without an applicable rule, category and description are null and AutoRegister is false.
        // The centre is whatever KsefPurchaseRules.OnlyCentre returns for the loaded centres.
        // Remember keeps its default from the new request.
        _register = new KsefRegisterCostRequest
        {
            CategoryId = rule?.CategoryId,
            PointOfSaleId = rule?.PointOfSaleId ?? KsefPurchaseRules.OnlyCentre(_choices.CostCentres),
            Description = rule?.Description,
            AutoRegister = rule?.AutoRegister ?? false,
        };
        // Full unless the rule supplies EffectiveDeduction.
        _deduction = rule?.EffectiveDeduction ?? VatDeduction.Full;
        _registerOpen = true;
        StateHasChanged();
    }

    /// <summary>
    /// Overwrites any deduction picked by hand with KsefPurchaseRules.Deduction for the chosen
    /// category. Clearing the category, or an id missing from the loaded list, passes a null
    /// category.
    /// </summary>
    private void CategoryChanged(Guid? id)
    {
        _register.CategoryId = id;
        _deduction = KsefPurchaseRules.Deduction(null,
            _choices.Categories.FirstOrDefault(c => c.Id == id));
    }

    private async Task RegisterAsync()
    {
        _busy = true;
        // Copied here because the deduction dropdown binds to _deduction, not to _register.
        _register.Deduction = _deduction;
        try
        {
            // TryAsync shows "Ksef.Registered" on success and returns true. Only then does the
            // dialog close and the grid reload; on failure the dialog stays open with its inputs
            // intact.
            if (await TryAsync(() => Api.PostAsync<KsefPurchaseDto>($"api/ksef/purchases/{_id}/register", _register), "Ksef.Registered"))
            {
                _registerOpen = false;
                await RefreshAsync();
            }
        }
        finally { _busy = false; }
    }

    /// <summary>
    /// Opens the reject dialog with an empty reason for the given purchase.
    /// </summary>
    private void OpenReject(Guid id)
    {
        _id = id;
        _reject = new KsefRejectRequest();
        _rejectOpen = true;
    }

    private async Task RejectAsync()
    {
        // Closes and refreshes only when TryAsync reports success, so a failed post keeps the
        // typed reason.
        if (await TryAsync(() => Api.PostAsync($"api/ksef/purchases/{_id}/reject", _reject), "Common.Saved"))
        {
            _rejectOpen = false;
            await RefreshAsync();
        }
    }

    private async Task RestoreAsync(Guid id)
    {
        // Posts an empty object as the body. On success the grid reloads.
        if (await TryAsync(() => Api.PostAsync($"api/ksef/purchases/{id}/restore", new { }), "Common.Saved"))
            await RefreshAsync();
    }

    /// <summary>
    /// Does nothing before the grid reference has been captured.
    /// </summary>
    private async Task RefreshAsync()
    {
        if (_grid is not null) await _grid.RefreshAsync();
    }
}
