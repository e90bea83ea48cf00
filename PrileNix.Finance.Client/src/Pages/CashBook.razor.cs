/*
 * Renders a cash or bank book page, choosing between the two from the address path rather than
 * from a route parameter. OnParametersSetAsync reads the type and permissions, then runs
 * LoadAsync, which fetches the registers of that type and hands off to SelectAsync. SelectAsync
 * picks the current register and builds the grid's RegisterId filter. Every change made through
 * the dialogs, or through an operation card, ends in RefreshAsync, which fetches the registers
 * again, reselects the same id and reloads the grid so balances and report status stay current. A
 * LocationChanged handler repeats the setup when the user moves between the cash and bank routes,
 * and the settlement query values open a prefilled income operation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Syncfusion.Blazor.Buttons;
using Syncfusion.Blazor.Calendars;
using Syncfusion.Blazor.DropDowns;
using Syncfusion.Blazor.Inputs;
using Syncfusion.Blazor.Popups;
using PrileNix.Contracts;
using PrileNix.Contracts.Client;
using PrileNix.Contracts.Client.Lists;
using PrileNix.Contracts.Lists;
using PrileNix.Contracts.Localization;
using PrileNix.Finance.Contracts;

namespace PrileNix.Finance.Client.Pages;

/// <summary>
/// Кассовая и банковская книга по <c>/finance/cash</c> и <c>/finance/bank</c>:
/// журнал операций выбранной кассы или счёта, текущий отчёт с остатками и
/// список отчётов. Отчёт открывается начальным остатком и закрывается конечным.
/// </summary>
[Authorize(Policy = "Permission:finance.cash.view")]
[Route("/finance/cash")]
[Route("/finance/bank")]
public class CashBook : PluginComponentBase
{
    /// <summary>
    /// Used both to read the register type from the current URI and to raise LocationChanged; the
    /// handler subscribed in OnInitialized is removed again in Dispose.
    /// </summary>
    [Inject] private NavigationManager Navigation { get; set; } = null!;

    /// <summary>
    /// Both query values are merged into one id list in OnParametersSetAsync, then set to null once
    /// handled so a later run in the same lifetime does not reopen the payment dialog.
    /// </summary>
    [SupplyParameterFromQuery(Name = "settlement")] public Guid? SettlementId { get; set; }
    [SupplyParameterFromQuery(Name = "settlements")] public string? SettlementIds { get; set; }

    /// <summary>
    /// Derived from the address by TypeFromAddress; it is also the anchor for detecting a cash/bank
    /// switch, because OnParametersSetAsync compares the new value with this one before overwriting
    /// it.
    /// </summary>
    private RegisterType _type;
    /// <summary>
    /// After SelectAsync this is an element of _registers, or null only when that list is empty;
    /// the whole toolbar, summary, grid and report table render only while it is set.
    /// </summary>
    private RegisterStateDto? _register;
    /// <summary>
    /// Stays false until the first register fetch has been attempted, so the no-registers message
    /// is not shown while loading; it is set even if the fetch fails.
    /// </summary>
    private bool _loaded;
    private bool _showReports;
    /// <summary>
    /// Both permission flags are re-queried on every parameter set and only decide which toolbar
    /// buttons are rendered and whether a settlement payment is started.
    /// </summary>
    private bool _canOperate;
    private bool _canClose;
    /// <summary>
    /// Captured by the grid's reference capture; it stays null until the grid has been rendered
    /// once, which is why RefreshAsync checks it.
    /// </summary>
    private ConfigurableGrid? _grid;
    /// <summary>
    /// The dialog is rendered outside the _register branch, so its reference is captured on every
    /// render even when no register exists.
    /// </summary>
    private OperationDialog _dialog = null!;
    /// <summary>
    /// Fixed grid filter on RegisterId equal to the selected register; rebuilt by SelectAsync and
    /// null when there is no register.
    /// </summary>
    private ListFilter? _filter;
    /// <summary>
    /// Two-way visibility flags of the open and close dialogs, set by OpenOpen/OpenClose and
    /// cleared by Cancel, the close icon or a successful post.
    /// </summary>
    private bool _openReport;
    private bool _closeReport;
    private List<RegisterStateDto> _registers = new();
    private List<CashReportDto> _reports = new();
    /// <summary>
    /// Form models bound to the dialog inputs; OpenOpen and OpenClose replace them with fresh
    /// instances each time a dialog is shown.
    /// </summary>
    private OpenReportRequest _open = new();
    private CloseReportRequest _close = new();

    private string Title => L[_type == RegisterType.Cash ? "Finance.Cash" : "Finance.Bank"];

    /// <summary>
    /// Hand-built render tree: each sequence number must stay fixed to its source position for
    /// Blazor's diffing, so new elements need new unused numbers rather than renumbering; numbers
    /// inside the report loop repeat per row by design.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(b => b.AddContent(2, Title)));
        builder.CloseComponent();

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "app-page-header");
        builder.OpenElement(6, "h1");
        builder.AddContent(7, Title);
        builder.CloseElement();
        // A selector is pointless with a single register, so it appears only when there are at
        // least two.
        if (_registers.Count > 1)
        {
            builder.OpenComponent<SfDropDownList<Guid?, RegisterStateDto>>(8);
            builder.AddComponentParameter(9, "DataSource", (IEnumerable<RegisterStateDto>)_registers);
            builder.AddComponentParameter(10, "Value", _register?.Id);
            builder.AddComponentParameter(11, "Width", "280px");
            builder.AddAttribute(12, "ChildContent", (RenderFragment)(b =>
            {
                b.OpenComponent<DropDownListFieldSettings>(13);
                b.AddComponentParameter(14, "Value", "Id");
                b.AddComponentParameter(15, "Text", "Name");
                b.CloseComponent();
                b.OpenComponent<DropDownListEvents<Guid?, RegisterStateDto>>(17);
                // A selection change goes straight to SelectAsync; a null value there falls back
                // to the first register.
                b.AddComponentParameter(18, "ValueChange",
                    EventCallback.Factory.Create<ChangeEventArgs<Guid?, RegisterStateDto>>(this, args => SelectAsync(args.Value)));
                b.CloseComponent();
            }));
            builder.CloseComponent();
        }
        builder.CloseElement();

        // The _loaded check keeps the empty-list message from flashing before the first fetch
        // finishes.
        if (_loaded && _registers.Count == 0)
        {
            builder.OpenElement(19, "p");
            builder.AddAttribute(20, "class", "app-message");
            builder.AddContent(21, (string)L[_type == RegisterType.Cash ? "Finance.Cash.NoRegisters" : "Finance.Bank.NoRegisters"]);
            builder.CloseElement();
        }
        else if (_register is not null)
        {
            // LastReport is null when no report was ever opened for the register; isOpen is true
            // only for an existing report in Open status.
            var report = _register.LastReport;
            var isOpen = report is not null && report.Status == CashReportStatus.Open;

            builder.OpenElement(22, "div");
            builder.AddAttribute(23, "class", "app-toolbar");
            builder.OpenElement(24, "strong");
            builder.AddContent(25, _register.Code);
            builder.AddMarkupContent(26, " – ");
            builder.AddContent(27, _register.Name);
            builder.CloseElement();
            if (isOpen)
            {
                builder.OpenElement(28, "span");
                builder.AddAttribute(29, "class", "app-message");
                builder.AddContent(30, (string)L["Finance.Report"]);
                builder.AddContent(31, " ");
                builder.AddContent(32, report!.Number);
                builder.AddMarkupContent(33, " · ");
                builder.AddContent(34, (string)L["Finance.Report.From"]);
                builder.AddContent(35, " ");
                builder.AddContent(36, report.FromDate.ToString("d"));
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(37, "span");
                builder.AddAttribute(38, "class", "app-error");
                builder.AddContent(39, (string)L["Finance.Report.NoneOpen"]);
                builder.CloseElement();
            }
            builder.AddMarkupContent(40, "<span class=\"app-spacer\"></span>");
            // With an open report, income/expense need operate permission and Close needs close
            // permission; without one, only close permission shows Open, plus Reopen when the
            // server allows it and a previous report exists.
            if (isOpen)
            {
                if (_canOperate)
                {
                    builder.OpenComponent<SfButton>(41);
                    builder.AddComponentParameter(42, "CssClass", "e-primary");
                    builder.AddComponentParameter(43, "OnClick",
                        EventCallback.Factory.Create<MouseEventArgs>(this, () => NewOperationAsync(CashDirection.Income)));
                    builder.AddAttribute(44, "ChildContent", (RenderFragment)(b => b.AddContent(45, (string)L["Finance.Operation.NewIncome"])));
                    builder.CloseComponent();
                    builder.OpenComponent<SfButton>(47);
                    builder.AddComponentParameter(48, "OnClick",
                        EventCallback.Factory.Create<MouseEventArgs>(this, () => NewOperationAsync(CashDirection.Expense)));
                    builder.AddAttribute(49, "ChildContent", (RenderFragment)(b => b.AddContent(50, (string)L["Finance.Operation.NewExpense"])));
                    builder.CloseComponent();
                }
                if (_canClose)
                {
                    builder.OpenComponent<SfButton>(51);
                    builder.AddComponentParameter(52, "CssClass", "e-flat");
                    builder.AddComponentParameter(53, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenClose));
                    builder.AddAttribute(54, "ChildContent", (RenderFragment)(b => b.AddContent(55, (string)L["Finance.Report.Close"])));
                    builder.CloseComponent();
                }
            }
            else if (_canClose)
            {
                builder.OpenComponent<SfButton>(56);
                builder.AddComponentParameter(57, "CssClass", "e-primary");
                builder.AddComponentParameter(58, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenOpen));
                builder.AddAttribute(59, "ChildContent", (RenderFragment)(b => b.AddContent(60, (string)L["Finance.Report.Open"])));
                builder.CloseComponent();
                if (_register.CanReopen && report is not null)
                {
                    builder.OpenComponent<SfButton>(61);
                    builder.AddComponentParameter(62, "CssClass", "e-flat");
                    builder.AddComponentParameter(63, "OnClick",
                        EventCallback.Factory.Create<MouseEventArgs>(this, () => ReopenAsync(report.Id)));
                    builder.AddAttribute(64, "ChildContent", (RenderFragment)(b => b.AddContent(65, (string)L["Finance.Report.Reopen", report.Number])));
                    builder.CloseComponent();
                }
            }
            // The last report can be printed whether it is open or closed.
            if (report is not null)
            {
                builder.OpenComponent<PrintButton>(66);
                builder.AddComponentParameter(67, "Definition", "finance.cash_report");
                builder.AddComponentParameter(68, "Id", report.Id);
                builder.AddComponentParameter(69, "Title", report.Number);
                builder.CloseComponent();
            }
            builder.CloseElement();

            // Income and expense are shown as given by the server; the code does not recompute the
            // balance from them.
            if (report is not null)
            {
                builder.OpenElement(70, "div");
                builder.AddAttribute(71, "class", "app-summary");
                builder.OpenElement(72, "div");
                builder.OpenElement(73, "span");
                builder.AddAttribute(74, "class", "app-label");
                builder.AddContent(75, (string)L["Finance.Report.Opening"]);
                builder.CloseElement();
                builder.AddContent(76, report.OpeningBalance.ToString("N2"));
                builder.CloseElement();
                builder.OpenElement(78, "div");
                builder.OpenElement(79, "span");
                builder.AddAttribute(80, "class", "app-label");
                builder.AddContent(81, (string)L["Enum.CashDirection.Income"]);
                builder.CloseElement();
                builder.AddContent(82, report.Income.ToString("N2"));
                builder.CloseElement();
                builder.OpenElement(84, "div");
                builder.OpenElement(85, "span");
                builder.AddAttribute(86, "class", "app-label");
                builder.AddContent(87, (string)L["Enum.CashDirection.Expense"]);
                builder.CloseElement();
                builder.AddContent(88, report.Expense.ToString("N2"));
                builder.CloseElement();
                builder.OpenElement(90, "div");
                builder.OpenElement(91, "span");
                builder.AddAttribute(92, "class", "app-label");
                // The same ClosingBalance value is labelled as the running balance while the
                // report is open and as the closing balance once it is closed.
                builder.AddContent(93, (string)L[report.Status == CashReportStatus.Open ? "Finance.Report.Balance" : "Finance.Report.Closing"]);
                builder.CloseElement();
                builder.OpenElement(94, "strong");
                builder.AddContent(95, report.ClosingBalance.ToString("N2"));
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }

            // Grid of the operations list; changing the register only swaps FixedFilter, and the
            // grid component itself is kept.
            builder.OpenComponent<ConfigurableGrid>(96);
            builder.AddComponentParameter(97, "ListKey", "finance.operations");
            builder.AddComponentParameter(98, "FixedFilter", _filter);
            builder.AddComponentParameter(99, "DetailTemplate", Detail);
            builder.AddComponentReferenceCapture(100, value => _grid = (ConfigurableGrid)value);
            builder.CloseComponent();

            builder.OpenElement(101, "div");
            builder.AddAttribute(102, "class", "app-toolbar");
            builder.OpenComponent<SfButton>(103);
            builder.AddComponentParameter(104, "CssClass", "e-flat");
            builder.AddComponentParameter(105, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleReportsAsync));
            builder.AddAttribute(106, "ChildContent", (RenderFragment)(b => b.AddContent(107, (string)L[_showReports ? "Finance.Reports.Hide" : "Finance.Reports.Show"])));
            builder.CloseComponent();
            builder.CloseElement();

            // _reports is filled by LoadReportsAsync when the table is toggled on, and again by
            // SelectAsync whenever the register changes while the table is visible.
            if (_showReports)
            {
                builder.OpenElement(108, "table");
                builder.AddAttribute(109, "class", "app-lines");
                builder.OpenElement(110, "thead");
                builder.OpenElement(111, "tr");
                builder.OpenElement(112, "th");
                builder.AddContent(113, (string)L["Common.Number"]);
                builder.CloseElement();
                builder.OpenElement(115, "th");
                builder.AddContent(116, (string)L["Finance.Report.Period"]);
                builder.CloseElement();
                builder.OpenElement(118, "th");
                builder.AddAttribute(119, "class", "app-number");
                builder.AddContent(120, (string)L["Finance.Report.Opening"]);
                builder.CloseElement();
                builder.OpenElement(122, "th");
                builder.AddAttribute(123, "class", "app-number");
                builder.AddContent(124, (string)L["Enum.CashDirection.Income"]);
                builder.CloseElement();
                builder.OpenElement(126, "th");
                builder.AddAttribute(127, "class", "app-number");
                builder.AddContent(128, (string)L["Enum.CashDirection.Expense"]);
                builder.CloseElement();
                builder.OpenElement(130, "th");
                builder.AddAttribute(131, "class", "app-number");
                builder.AddContent(132, (string)L["Finance.Report.Closing"]);
                builder.CloseElement();
                builder.OpenElement(134, "th");
                builder.AddContent(135, (string)L["Common.Status"]);
                builder.CloseElement();
                builder.AddMarkupContent(136, "<th></th>");
                builder.CloseElement();
                builder.CloseElement();
                builder.OpenElement(138, "tbody");
                foreach (var line in _reports)
                {
                    builder.OpenElement(139, "tr");
                    builder.OpenElement(140, "td");
                    builder.AddContent(141, line.Number);
                    builder.CloseElement();
                    builder.OpenElement(143, "td");
                    builder.AddContent(144, line.FromDate.ToString("d"));
                    builder.AddMarkupContent(145, " – ");
                    // An open report has no end date yet, so the period prints as the start date
                    // followed by a dash and nothing.
                    builder.AddContent(146, line.ToDate?.ToString("d") ?? "");
                    builder.CloseElement();
                    builder.OpenElement(148, "td");
                    builder.AddAttribute(149, "class", "app-number");
                    builder.AddContent(150, line.OpeningBalance.ToString("N2"));
                    builder.CloseElement();
                    builder.OpenElement(152, "td");
                    builder.AddAttribute(153, "class", "app-number");
                    builder.AddContent(154, line.Income.ToString("N2"));
                    builder.CloseElement();
                    builder.OpenElement(156, "td");
                    builder.AddAttribute(157, "class", "app-number");
                    builder.AddContent(158, line.Expense.ToString("N2"));
                    builder.CloseElement();
                    builder.OpenElement(160, "td");
                    builder.AddAttribute(161, "class", "app-number");
                    builder.AddContent(162, line.ClosingBalance.ToString("N2"));
                    builder.CloseElement();
                    builder.OpenElement(164, "td");
                    builder.AddContent(165, L.Enum(line.Status));
                    builder.CloseElement();
                    builder.OpenElement(167, "td");
                    builder.OpenComponent<PrintButton>(168);
                    builder.AddComponentParameter(169, "Definition", "finance.cash_report");
                    builder.AddComponentParameter(170, "Id", line.Id);
                    builder.AddComponentParameter(171, "Title", line.Number);
                    builder.CloseComponent();
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }
        }

        // OnSaved ignores the saved id and only triggers RefreshAsync, so balances and the journal
        // reload after any saved operation.
        builder.OpenComponent<OperationDialog>(172);
        builder.AddComponentParameter(173, "OnSaved", EventCallback.Factory.Create<Guid>(this, OnSavedAsync));
        builder.AddComponentReferenceCapture(174, value => _dialog = (OperationDialog)value);
        builder.CloseComponent();

        // Open-report dialog; Visible and VisibleChanged form a two-way binding with _openReport,
        // so closing via the icon also clears the flag.
        builder.OpenComponent<SfDialog>(176);
        builder.AddComponentParameter(177, "IsModal", true);
        builder.AddComponentParameter(178, "Width", "420px");
        builder.AddComponentParameter(179, "ShowCloseIcon", true);
        builder.AddComponentParameter(180, "Visible", _openReport);
        builder.AddComponentParameter(181, "VisibleChanged", EventCallback.Factory.Create<bool>(this, value => _openReport = value));
        builder.AddAttribute(182, "ChildContent", (RenderFragment)(b =>
        {
            b.OpenComponent<DialogTemplates>(183);
            b.AddAttribute(184, "Header", (RenderFragment)(h => h.AddContent(185, (string)L["Finance.Report.Open"])));
            b.AddAttribute(186, "Content", (RenderFragment)(c =>
            {
                c.OpenElement(187, "div");
                c.AddAttribute(188, "class", "app-field");
                c.OpenElement(189, "label");
                c.AddAttribute(190, "class", "app-label");
                c.AddContent(191, (string)L["Finance.Report.From"]);
                c.CloseElement();
                c.OpenComponent<SfDatePicker<DateOnly?>>(193);
                c.AddComponentParameter(194, "Value", _open.FromDate);
                c.AddComponentParameter(195, "ValueChanged", EventCallback.Factory.Create<DateOnly?>(this, value => _open.FromDate = value));
                c.AddComponentParameter(196, "ValueExpression", (Expression<Func<DateOnly?>>)(() => _open.FromDate));
                c.CloseComponent();
                c.CloseElement();
                // An opening balance can be entered only for a register with no prior report;
                // otherwise a message names the last report and its closing balance, e.g. a last
                // closing of 1250 shows as 1,250.00, as the figure the new report continues from.
                if (_register?.LastReport is null)
                {
                    c.OpenElement(197, "div");
                    c.AddAttribute(198, "class", "app-field");
                    c.OpenElement(199, "label");
                    c.AddAttribute(200, "class", "app-label");
                    c.AddContent(201, (string)L["Finance.Report.Opening"]);
                    c.CloseElement();
                    c.OpenComponent<SfNumericTextBox<decimal?>>(203);
                    c.AddComponentParameter(204, "ShowSpinButton", false);
                    c.AddComponentParameter(205, "Format", "N2");
                    c.AddComponentParameter(206, "Decimals", (int?)2);
                    c.AddComponentParameter(207, "ValidateDecimalOnType", true);
                    c.AddComponentParameter(208, "Value", _open.OpeningBalance);
                    c.AddComponentParameter(209, "ValueChanged", EventCallback.Factory.Create<decimal?>(this, value => _open.OpeningBalance = value));
                    c.AddComponentParameter(210, "ValueExpression", (Expression<Func<decimal?>>)(() => _open.OpeningBalance));
                    c.CloseComponent();
                    c.OpenElement(212, "p");
                    c.AddAttribute(213, "class", "app-message");
                    c.AddContent(214, (string)L["Finance.Report.OpeningHint"]);
                    c.CloseElement();
                    c.CloseElement();
                }
                else
                {
                    c.OpenElement(215, "p");
                    c.AddAttribute(216, "class", "app-message");
                    c.AddContent(217, (string)L["Finance.Report.ContinuesFrom",
                        _register.LastReport.Number, _register.LastReport.ClosingBalance.ToString("N2")]);
                    c.CloseElement();
                }
            }));
            b.AddAttribute(218, "FooterTemplate", (RenderFragment)(f =>
            {
                f.OpenComponent<SfButton>(219);
                f.AddComponentParameter(220, "CssClass", "e-primary");
                f.AddComponentParameter(221, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenReportAsync));
                f.AddAttribute(222, "ChildContent", (RenderFragment)(t => t.AddContent(223, (string)L["Finance.Report.Open"])));
                f.CloseComponent();
                f.OpenComponent<SfButton>(225);
                // Cancel only hides the dialog; the entered values are discarded because OpenOpen
                // builds a new request the next time.
                f.AddComponentParameter(226, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _openReport = false; }));
                f.AddAttribute(227, "ChildContent", (RenderFragment)(t => t.AddContent(228, (string)L["Common.Cancel"])));
                f.CloseComponent();
            }));
            b.CloseComponent();
        }));
        builder.CloseComponent();

        // Close-report dialog, built like the open dialog but asking only for the end date.
        builder.OpenComponent<SfDialog>(230);
        builder.AddComponentParameter(231, "IsModal", true);
        builder.AddComponentParameter(232, "Width", "420px");
        builder.AddComponentParameter(233, "ShowCloseIcon", true);
        builder.AddComponentParameter(234, "Visible", _closeReport);
        builder.AddComponentParameter(235, "VisibleChanged", EventCallback.Factory.Create<bool>(this, value => _closeReport = value));
        builder.AddAttribute(236, "ChildContent", (RenderFragment)(b =>
        {
            b.OpenComponent<DialogTemplates>(237);
            b.AddAttribute(238, "Header", (RenderFragment)(h => h.AddContent(239, (string)L["Finance.Report.Close"])));
            b.AddAttribute(240, "Content", (RenderFragment)(c =>
            {
                c.OpenElement(241, "div");
                c.AddAttribute(242, "class", "app-field");
                c.OpenElement(243, "label");
                c.AddAttribute(244, "class", "app-label");
                c.AddContent(245, (string)L["Finance.Report.To"]);
                c.CloseElement();
                c.OpenComponent<SfDatePicker<DateOnly?>>(247);
                c.AddComponentParameter(248, "Value", _close.ToDate);
                c.AddComponentParameter(249, "ValueChanged", EventCallback.Factory.Create<DateOnly?>(this, value => _close.ToDate = value));
                c.AddComponentParameter(250, "ValueExpression", (Expression<Func<DateOnly?>>)(() => _close.ToDate));
                c.CloseComponent();
                c.CloseElement();
                c.OpenElement(252, "p");
                c.AddAttribute(253, "class", "app-message");
                c.AddContent(254, (string)L["Finance.Report.CloseHint"]);
                c.CloseElement();
            }));
            b.AddAttribute(255, "FooterTemplate", (RenderFragment)(f =>
            {
                f.OpenComponent<SfButton>(256);
                f.AddComponentParameter(257, "CssClass", "e-primary");
                f.AddComponentParameter(258, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseReportAsync));
                f.AddAttribute(259, "ChildContent", (RenderFragment)(t => t.AddContent(260, (string)L["Finance.Report.Close"])));
                f.CloseComponent();
                f.OpenComponent<SfButton>(262);
                f.AddComponentParameter(263, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _closeReport = false; }));
                f.AddAttribute(264, "ChildContent", (RenderFragment)(t => t.AddContent(265, (string)L["Common.Cancel"])));
                f.CloseComponent();
            }));
            b.CloseComponent();
        }));
        builder.CloseComponent();
    }

    protected override void OnInitialized()
    {
        base.OnInitialized();
        // Needed because moving between the two routes keeps this component instance, so
        // parameters alone would leave _type stale.
        Navigation.LocationChanged += OnLocationChanged;
    }

    /// <summary>
    /// При переходе между маршрутами /finance/cash и /finance/bank страница не
    /// пересоздаётся (Blazor переиспользует компонент), и состояние _type
    /// устаревает: доступные регистры и якорь фильтра журнала показываются старого
    /// типа. Подписка на LocationChanged даёт повторное чтение типа из адреса.
    /// </summary>
    private void OnLocationChanged(object? sender, LocationChangedEventArgs e) =>
        _ = InvokeAsync(async () =>
        {
            // Only a real cash/bank switch reloads; other navigations, such as query changes on
            // the same route, are left to the normal parameter cycle.
            if (TypeFromAddress() != _type)
            {
                // The event comes from outside the renderer, so the work is marshalled with
                // InvokeAsync; OnParametersSetAsync sees the differing type, treats it as a first
                // load, and StateHasChanged then renders the new registers.
                await OnParametersSetAsync();
                StateHasChanged();
            }
        });

    /// <summary>
    /// Unsubscribing stops the NavigationManager from calling into a disposed component after the
    /// page is left.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
            Navigation.LocationChanged -= OnLocationChanged;
        base.Dispose(disposing);
    }

    /// <summary>
    /// ToBaseRelativePath strips the app base, so "finance/bank" or "finance/bank?settlement=..."
    /// gives Bank in any letter case; every other path, including "finance/cash", gives Cash.
    /// </summary>
    private RegisterType TypeFromAddress() =>
        Navigation.ToBaseRelativePath(Navigation.Uri).StartsWith("finance/bank", StringComparison.OrdinalIgnoreCase)
            ? RegisterType.Bank
            : RegisterType.Cash;

    protected override async Task OnParametersSetAsync()
    {
        var type = TypeFromAddress();
        // True on the very first run and on every type switch; in both cases the register list
        // must be fetched again for the new type.
        var first = !_loaded || type != _type;
        _type = type;
        _canOperate = await HasPermissionAsync("finance.cash.operate");
        _canClose = await HasPermissionAsync("finance.cash.close");

        // Clearing the selection makes LoadAsync choose the first register of the freshly loaded
        // list instead of looking for the previous id.
        if (first) { _register = null; await LoadAsync(); }

        // Переход к оплате из карточки расчёта: выбирается касса или счёт из
        // предложения сервера, и открывается операция с отобранными расчётами
        // и предложенной датой.
        var ids = (SettlementIds ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(x => Guid.TryParse(x, out var g) ? g : Guid.Empty).Where(g => g != Guid.Empty)
            .Concat(SettlementId is { } one ? [one] : Array.Empty<Guid>()).Distinct().ToList();
        // Without operate permission the ids are ignored, though still cleared below.
        if (ids.Count > 0 && _canOperate)
        {
            var chosen = new List<SettlementDto>();
            PaymentProposalDto? proposal = null;
            // The proposal and each settlement (one request per id, in order) are fetched inside
            // one TryAsync, so the dialog opens only when TryAsync reports success and a proposal
            // was returned.
            if (await TryAsync(async () =>
            {
                proposal = await Api.GetAsync<PaymentProposalDto>(
                    $"api/finance/cash/payment-proposal?settlements={string.Join(",", ids)}&type={_type}");
                foreach (var id in ids)
                    chosen.Add(await Api.GetAsync<SettlementDto>($"api/finance/settlements/{id}"));
            }) && proposal is not null)
            {
                // If the proposed register is not in the loaded list, SelectAsync falls back to
                // the first one, and the dialog opens for that register.
                await SelectAsync(proposal.RegisterId);
                if (_register is not null)
                    await _dialog.OpenAsync(_register, CashDirection.Income, chosen, proposal.Date, proposal.DateNote);
            }
            // Cleared whatever the outcome, so the same query values are not processed again.
            SettlementId = null;
            SettlementIds = null;
        }
    }

    private async Task LoadAsync()
    {
        // _registers is assigned only inside the successful call, and _loaded is set afterwards
        // either way.
        await TryAsync(async () =>
            _registers = await Api.GetAsync<List<RegisterStateDto>>($"api/finance/cash/registers?type={_type}"));
        _loaded = true;
        // Keeps the current selection when there is one, otherwise takes the first register; an
        // empty list leaves both register and filter null.
        await SelectAsync(_register?.Id ?? _registers.FirstOrDefault()?.Id);
    }

    private async Task SelectAsync(Guid? id)
    {
        // A null or unknown id falls back to the first register, so a stale id after a reload
        // still yields a selection as long as the list is not empty.
        _register = _registers.FirstOrDefault(r => r.Id == id) ?? _registers.FirstOrDefault();
        // The filter value is the register id as a string, matching the string Value field of
        // ListFilter.
        _filter = _register is not null
            ? new ListFilter { Path = "RegisterId", Operator = "equal", Value = _register.Id.ToString() }
            : null;
        // The report list is fetched only while it is visible; ToggleReportsAsync fetches it when
        // it is shown again.
        if (_showReports) await LoadReportsAsync();
    }

    /// <summary>
    /// Подробности строки журнала — карточка операции; изменения в ней
    /// обновляют остатки и журнал.
    /// </summary>
    private RenderFragment<ListRow> Detail => row => builder =>
    {
        builder.OpenComponent<OperationView>(0);
        builder.AddAttribute(1, nameof(OperationView.OperationId), row.Id);
        // Changes made inside an operation card run the same RefreshAsync as the dialogs, so
        // balances above the grid stay in line with the journal.
        builder.AddAttribute(2, nameof(OperationView.OnChanged),
            EventCallback.Factory.Create(this, RefreshAsync));
        builder.CloseComponent();
    };

    private async Task RefreshAsync()
    {
        // The id is taken before the list is replaced, because SelectAsync must find the register
        // in the new list to pick up its updated balances and LastReport.
        var current = _register?.Id;
        await TryAsync(async () =>
            _registers = await Api.GetAsync<List<RegisterStateDto>>($"api/finance/cash/registers?type={_type}"));
        await SelectAsync(current);
        // The grid reloads separately, as new register data alone does not change its FixedFilter.
        if (_grid is not null) await _grid.RefreshAsync();
    }

    private Task NewOperationAsync(CashDirection direction) =>
        _dialog.OpenAsync(_register, direction);

    private Task OnSavedAsync(Guid _) => RefreshAsync();

    private void OpenOpen()
    {
        // A fresh request each time, dated today with no opening balance, so values from an
        // earlier or failed attempt do not carry over.
        _open = new OpenReportRequest { FromDate = DateOnly.FromDateTime(DateTime.Today) };
        _openReport = true;
    }

    private async Task OpenReportAsync()
    {
        // The dialog closes and data reloads only when TryAsync reports success; otherwise the
        // dialog stays open with the entered values.
        if (await TryAsync(() => Api.PostAsync($"api/finance/cash/registers/{_register!.Id}/reports", _open), "Finance.Report.Opened"))
        {
            _openReport = false;
            await RefreshAsync();
        }
    }

    private void OpenClose()
    {
        // Defaults the end date to today on each opening of the close dialog.
        _close = new CloseReportRequest { ToDate = DateOnly.FromDateTime(DateTime.Today) };
        _closeReport = true;
    }

    private async Task CloseReportAsync()
    {
        // The Close button renders only when LastReport exists and is open, which is what the two
        // null-forgiving operators rely on.
        if (await TryAsync(() => Api.PostAsync($"api/finance/cash/reports/{_register!.LastReport!.Id}/close", _close), "Finance.Report.Closed"))
        {
            _closeReport = false;
            await RefreshAsync();
        }
    }

    private async Task ReopenAsync(Guid reportId)
    {
        // The reopen endpoint takes an empty JSON object as its body; after success, RefreshAsync
        // brings back the register with its report open again.
        if (await TryAsync(() => Api.PostAsync($"api/finance/cash/reports/{reportId}/reopen", new { }), "Finance.Report.Opened"))
            await RefreshAsync();
    }

    private async Task ToggleReportsAsync()
    {
        // Each time the table is shown the reports are fetched again, so it reflects opens and
        // closes made while it was hidden.
        _showReports = !_showReports;
        if (_showReports) await LoadReportsAsync();
    }

    /// <summary>
    /// Does nothing without a selected register; _reports is replaced only inside a successful
    /// call.
    /// </summary>
    private Task LoadReportsAsync() =>
        _register is null
            ? Task.CompletedTask
            : TryAsync(async () =>
                _reports = await Api.GetAsync<List<CashReportDto>>($"api/finance/cash/registers/{_register.Id}/reports"));
}
