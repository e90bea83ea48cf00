/*
 * Pays a set of settlement records in one pass. The user picks a register type and register, the
 * server returns a preview of what would be paid and on which dates, and the same request is then
 * posted to settle. OpenAsync resets the dialog, probes the payment-proposal endpoint to choose
 * the type and a suggested register, loads the open registers and requests the first preview. Each
 * later change of type, register, date mode or date re-runs the preview through RefreshAsync, and
 * Request builds both the preview and the settle payloads from the same fields. After a successful
 * settle the dialog closes and OnSettled is raised.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Syncfusion.Blazor.Buttons;
using Syncfusion.Blazor.Calendars;
using Syncfusion.Blazor.DropDowns;
using Syncfusion.Blazor.Popups;
using PrileNix.Contracts.Client;
using PrileNix.Contracts.Localization;
using PrileNix.Finance.Contracts;

namespace PrileNix.Finance.Client;

/// <summary>Массовая оплата начислений: выбор кассы или банка и режима даты, предпросмотр и проведение.</summary>
public class SettleManyDialog : PluginComponentBase
{
    /// <summary>
    /// Raised only after a settle request returns a result; cancelling or closing the dialog does
    /// not raise it.
    /// </summary>
    [Parameter] public EventCallback OnSettled { get; set; }

    /// <summary>Разрешает выбрать проведение всех начислений одной операцией.</summary>
    [Parameter] public bool AllowOneOperation { get; set; }

    /// <summary>
    /// Holds the selected register as a nullable id. Null means no open register exists for the
    /// type or none is chosen yet, and RefreshAsync turns that into an error message instead of a
    /// preview.
    /// </summary>
    private readonly RequestModel _request = new();
    private List<RegisterStateDto> _registers = new();
    /// <summary>
    /// Ids from the last OpenAsync call, without duplicates. They go into the proposal query and
    /// every preview and settle request, and their count is shown in the dialog title.
    /// </summary>
    private IReadOnlyList<Guid> _ids = Array.Empty<Guid>();
    /// <summary>
    /// _open drives dialog visibility and _busy disables the settle button while settling.
    /// _oneOperation holds the checkbox value, which reaches the request only when
    /// AllowOneOperation is set.
    /// </summary>
    private bool _open, _busy, _oneOperation;
    private DateOnly? _date;
    /// <summary>
    /// _type stores a RegisterType name as text because it is bound to radio buttons valued "Cash"
    /// and "Bank" and is sent as-is in the registers query. _mode stores a SettleDateMode name;
    /// text that does not parse as one, such as the empty text set by OpenAsync, sends no mode, so
    /// the server picks it.
    /// </summary>
    private string _type = RegisterType.Cash.ToString(), _mode = "Today";
    /// <summary>
    /// Last successful preview. It is null when none has loaded yet or the last attempt failed, and
    /// a null preview keeps the settle button disabled.
    /// </summary>
    private SettleManyPreviewDto? _preview;
    private string? _error;

    /// <summary>
    /// Must be called to show the dialog. The first StateHasChanged shows it with cleared results
    /// before any server call runs, and the last one shows the loaded registers and preview.
    /// </summary>
    public async Task OpenAsync(IReadOnlyList<Guid> ids)
    {
        // ToList builds a new list, so later changes to the caller's collection do not reach the
        // dialog; duplicate ids are dropped here.
        _ids = ids.Distinct().ToList();
        _preview = null;
        _error = null;
        _oneOperation = false;
        // Resetting the date to today means switching to Chosen mode starts from today rather than
        // a date from an earlier opening.
        _date = DateOnly.FromDateTime(DateTime.Today);
        // Empty text does not parse as a SettleDateMode, so the first preview sends no date mode
        // and RefreshAsync then adopts the one the server returns.
        _mode = "";
        _request.RegisterId = null;
        _open = true;
        StateHasChanged();
        PaymentProposalDto? proposal = null;
        // Вид регистра, с которым осмыслен источник оплаты выбранных строк (рассчитано сервером).
        foreach (var type in new[] { RegisterType.Bank, RegisterType.Cash })
        {
            // Bank is probed before Cash, and the first type whose proposal request succeeds wins
            // and stops the loop. Any exception counts as no proposal for that type; if both fail,
            // proposal stays null and _type keeps its previous value. Two ids are sent as
            // settlements=<id1>,<id2>&type=Bank.
            try
            {
                proposal = await Api.GetAsync<PaymentProposalDto>(
                    $"api/finance/cash/payment-proposal?settlements={string.Join(",", _ids)}&type={type}");
                // Records the type that produced the proposal; it sets the checked radio and the
                // registers query that follows.
                _type = type.ToString();
                break;
            }
            catch (Exception)
            {
                // нет подходящего казначейства — пробуем следующий вид
            }
        }
        // Registers are loaded only once _type is settled, so the list belongs to the type that
        // produced the proposal.
        await LoadRegistersAsync();
        // The server's suggested register wins. Otherwise the first open register of the type is
        // used, or null when the list is empty, which RefreshAsync reports as an error.
        _request.RegisterId = proposal?.RegisterId ?? _registers.FirstOrDefault()?.Id;
        await RefreshAsync();
        StateHasChanged();
    }

    /// <summary>Смена вида: перезагружает казначейства с открытым отчётом и выбирает первое.</summary>
    private async Task TypeChangedAsync()
    {
        await LoadRegistersAsync();
        // The previous selection is replaced because the dropdown now lists only what the server
        // returned for the new type.
        _request.RegisterId = _registers.FirstOrDefault()?.Id;
        await RefreshAsync();
    }

    /// <summary>
    /// The return value of TryAsync is ignored here. If the request throws, the assignment below is
    /// not reached and _registers is not replaced.
    /// </summary>
    private Task LoadRegistersAsync() => TryAsync(async () =>
    {
        var all = await Api.GetAsync<List<RegisterStateDto>>($"api/finance/cash/registers?type={_type}");
        // Keeps only registers whose latest report exists and is open, so a register with no
        // report or a closed last report cannot be picked.
        _registers = all.Where(r => r.LastReport != null && r.LastReport.Status == CashReportStatus.Open).ToList();
    });

    /// <summary>
    /// Builds the payload shared by preview and settle. A null register becomes Guid.Empty, but
    /// RefreshAsync never posts in that case, and settling needs a preview first. The date is sent
    /// only in Chosen mode, so a date left from that mode is not sent in another. OneOperation is
    /// true only when the parameter allows it and the box is checked.
    /// </summary>
    private SettleManyRequest Request() => new()
    {
        SettlementIds = _ids.ToList(),
        RegisterId = _request.RegisterId ?? Guid.Empty,
        DateMode = Enum.TryParse<SettleDateMode>(_mode, out var m) ? m : (SettleDateMode?)null,
        Date = _mode == nameof(SettleDateMode.Chosen) ? _date : null,
        OneOperation = AllowOneOperation && _oneOperation,
    };

    private async Task RefreshAsync()
    {
        // Without a register there is nothing to preview. The message key depends on _type: the
        // cash key only when _type equals Cash's name, the bank key for any other text.
        if (_request.RegisterId == null)
        {
            _preview = null;
            _error = L[_type == RegisterType.Cash.ToString() ? "Error.payment_no_open_cash_report" : "Error.payment_no_open_bank_report"];
            return;
        }
        // In Chosen mode with the date cleared, no request is sent, and the previous preview and
        // error stay as they were.
        if (_mode == nameof(SettleDateMode.Chosen) && _date == null)
            return;
        try
        {
            // Posts the same payload that SettleAsync will send, built from the current fields.
            _preview = await Api.PostAsync<SettleManyPreviewDto>("api/finance/cash/settle-many/preview", Request());
            // The server's effective date mode is written back into _mode, so the radio group
            // shows the mode the preview was built with. This is how the empty mode set by
            // OpenAsync becomes a checked radio.
            _mode = _preview.DateMode.ToString();
            _error = null;
        }
        catch (ApiException ex)
        {
            // Only ApiException is caught here; its message replaces the table, and any other
            // exception propagates to the caller.
            _preview = null;
            _error = ex.Message;
        }
    }

    /// <summary>
    /// Runs from the settle button, which is enabled only when the current preview can settle and
    /// no error is shown.
    /// </summary>
    private async Task SettleAsync()
    {
        // _busy is reset in the finally block, so the button becomes usable again whether the
        // request fails, throws or succeeds.
        _busy = true;
        try
        {
            SettleManyResultDto? result = null;
            // Both the TryAsync result and the captured value must hold. The lambda assigns result
            // only when the post completes, so result stays null otherwise.
            if (await TryAsync(async () => result = await Api.PostAsync<SettleManyResultDto>("api/finance/cash/settle-many", Request())) && result != null)
            {
                // The amount uses two decimals with the current culture's group separator; 1250.5
                // becomes 1,250.50 under en-US.
                var line = L["Finance.SettleMany.Done", result.Settled, result.Amount.ToString("N2"), result.Operations].Value;
                // Skipped numbers are joined with ", ". Two skipped rows numbered 17 and 21 append
                // the count 2 and "17, 21" to the success text.
                Notifier.Success(result.Skipped.Count == 0 ? line
                    : $"{line} {L["Finance.SettleMany.SkippedSome", result.Skipped.Count, string.Join(", ", result.Skipped.Select(s => s.Number))]}");
                // Only a returned result closes the dialog; on failure it stays open with the same
                // selection. It is marked closed before OnSettled is awaited.
                _open = false;
                await OnSettled.InvokeAsync();
            }
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// Renders a modal dialog with the type radios and register dropdown, the date-mode radios and
    /// optional date picker, and the optional one-operation checkbox. Below them it shows either
    /// the error or the preview table, with settle and cancel buttons in the footer. The first
    /// integer in each builder call is a sequence number that must stay the same for that position
    /// across renders so Blazor can diff the tree.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<SfDialog>(0);
        __builder.AddComponentParameter(1, "IsModal", (bool)(true));
        __builder.AddComponentParameter(2, "Width", (string)("min(980px, 96vw)"));
        __builder.AddComponentParameter(3, "ShowCloseIcon", (bool)(true));
        __builder.AddComponentParameter(4, "Visible", (bool)(_open));
        // Visibility changes coming from the dialog itself, such as its close icon, are written
        // back into _open so the field matches what is shown.
        __builder.AddComponentParameter(5, "VisibleChanged", (global::Microsoft.AspNetCore.Components.EventCallback<bool>)(global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<bool>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, (bool __value) => { _open = __value; }, _open))));
        __builder.AddAttribute(6, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
            __builder2.OpenComponent<DialogTemplates>(7);
            __builder2.AddAttribute(8, "Header", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                // The title counts distinct ids, so duplicates passed to OpenAsync are not
                // counted.
                __builder3.AddContent(9, L["Finance.SettleMany.Title", _ids.Count]);
            }));
            __builder2.AddAttribute(10, "Content", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                __builder3.OpenElement(11, "div");
                __builder3.AddAttribute(12, "class", "app-form-columns");
                __builder3.OpenElement(13, "div");
                __builder3.AddAttribute(14, "class", "app-field");
                __builder3.OpenElement(15, "label");
                __builder3.AddAttribute(16, "class", "app-label");
                __builder3.AddContent(17, L["Finance.SettleMany.Register"]);
                __builder3.CloseElement();
                __builder3.AddMarkupContent(18, "\n                    ");
                __builder3.OpenElement(19, "div");
                __builder3.AddAttribute(20, "class", "app-toolbar-row");
                __builder3.OpenComponent<SfRadioButton<string>>(21);
                __builder3.AddComponentParameter(22, "Label", (string)(L["Enum.RegisterType.Cash"]));
                __builder3.AddComponentParameter(23, "Name", (string)("settle-many-type"));
                // Radio values must equal RegisterType names, because _type is sent in the
                // registers query and compared with RegisterType.Cash.ToString() in RefreshAsync.
                __builder3.AddComponentParameter(24, "Value", (string)("Cash"));
                __builder3.AddComponentParameter(25, "Checked", (string)(_type));
                // A click first stores the new type, then TypeChangedAsync reloads the registers
                // and the preview for it.
                __builder3.AddComponentParameter(26, "CheckedChanged", (global::Microsoft.AspNetCore.Components.EventCallback<string>)(global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredBindSetter(__value => { _type = __value; return global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.InvokeAsynchronousDelegate(TypeChangedAsync); }, _type), _type))));
                __builder3.AddComponentParameter(27, "CheckedExpression", (System.Linq.Expressions.Expression<System.Func<string>>)(() => _type));
                __builder3.CloseComponent();
                __builder3.AddMarkupContent(28, "\n                        ");
                __builder3.OpenComponent<SfRadioButton<string>>(29);
                __builder3.AddComponentParameter(30, "Label", (string)(L["Enum.RegisterType.Bank"]));
                __builder3.AddComponentParameter(31, "Name", (string)("settle-many-type"));
                __builder3.AddComponentParameter(32, "Value", (string)("Bank"));
                __builder3.AddComponentParameter(33, "Checked", (string)(_type));
                __builder3.AddComponentParameter(34, "CheckedChanged", (global::Microsoft.AspNetCore.Components.EventCallback<string>)(global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredBindSetter(__value => { _type = __value; return global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.InvokeAsynchronousDelegate(TypeChangedAsync); }, _type), _type))));
                __builder3.AddComponentParameter(35, "CheckedExpression", (System.Linq.Expressions.Expression<System.Func<string>>)(() => _type));
                __builder3.CloseComponent();
                __builder3.CloseElement();
                __builder3.AddMarkupContent(36, "\n                    ");
                // The nullable Guid value lets the list show its placeholder when no open register
                // exists; options use Id as value and Name as text.
                __builder3.OpenComponent<SfDropDownList<Guid?, RegisterStateDto>>(37);
                __builder3.AddComponentParameter(38, "DataSource", (global::System.Collections.Generic.IEnumerable<PrileNix.Finance.Contracts.RegisterStateDto>)(_registers));
                __builder3.AddComponentParameter(39, "Placeholder", (string)(L["Finance.SettleMany.NoRegister"]));
                __builder3.AddComponentParameter(40, "Value", (Guid?)(_request.RegisterId));
                // Picking a register stores its id and then re-runs the preview.
                __builder3.AddComponentParameter(41, "ValueChanged", (global::Microsoft.AspNetCore.Components.EventCallback<System.Nullable<System.Guid>>)(global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<System.Nullable<System.Guid>>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredBindSetter(__value => { _request.RegisterId = __value; return global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.InvokeAsynchronousDelegate(RefreshAsync); }, _request.RegisterId), _request.RegisterId))));
                __builder3.AddComponentParameter(42, "ValueExpression", (System.Linq.Expressions.Expression<System.Func<System.Nullable<System.Guid>>>)(() => _request.RegisterId));
                __builder3.AddAttribute(43, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
                    __builder4.OpenComponent<DropDownListFieldSettings>(44);
                    __builder4.AddComponentParameter(45, "Value", (string)("Id"));
                    __builder4.AddComponentParameter(46, "Text", (string)("Name"));
                    __builder4.CloseComponent();
                }));
                __builder3.CloseComponent();
                __builder3.CloseElement();
                __builder3.AddMarkupContent(47, "\n                ");
                __builder3.OpenElement(48, "div");
                __builder3.AddAttribute(49, "class", "app-field");
                __builder3.OpenElement(50, "label");
                __builder3.AddAttribute(51, "class", "app-label");
                __builder3.AddContent(52, L["Finance.SettleMany.Date"]);
                __builder3.CloseElement();
                // One radio per SettleDateMode value, labelled through L.Enum and valued by its
                // name, so a mode picked here is always a parseable enum name.
                foreach (var v in Enum.GetValues<PrileNix.Finance.Contracts.SettleDateMode>())
                {
                    __builder3.OpenElement(53, "div");
                    __builder3.OpenComponent<SfRadioButton<string>>(54);
                    __builder3.AddComponentParameter(55, "Label", (string)(L.Enum(v)));
                    __builder3.AddComponentParameter(56, "Name", (string)("settle-many-date"));
                    __builder3.AddComponentParameter(57, "Value", (string)(v.ToString()));
                    __builder3.AddComponentParameter(58, "Checked", (string)(_mode));
                    // Each change stores the mode and re-runs the preview; switching to Chosen
                    // keeps the current _date.
                    __builder3.AddComponentParameter(59, "CheckedChanged", (global::Microsoft.AspNetCore.Components.EventCallback<string>)(global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredBindSetter(__value => { _mode = __value; return global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.InvokeAsynchronousDelegate(RefreshAsync); }, _mode), _mode))));
                    __builder3.AddComponentParameter(60, "CheckedExpression", (System.Linq.Expressions.Expression<System.Func<string>>)(() => _mode));
                    __builder3.CloseComponent();
                    __builder3.CloseElement();
                }
                // The picker appears only in Chosen mode, matching Request, which sends a date
                // only in that mode.
                if (_mode == nameof(SettleDateMode.Chosen))
                {
                    __builder3.OpenComponent<SfDatePicker<DateOnly?>>(61);
                    // Dates after today cannot be picked.
                    __builder3.AddComponentParameter(62, "Max", (DateTime)(DateTime.Today));
                    __builder3.AddComponentParameter(63, "Width", (string)("180px"));
                    __builder3.AddComponentParameter(64, "Value", (System.Nullable<System.DateOnly>)(_date));
                    __builder3.AddComponentParameter(65, "ValueChanged", (global::Microsoft.AspNetCore.Components.EventCallback<System.Nullable<System.DateOnly>>)(global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<System.Nullable<System.DateOnly>>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredBindSetter(__value => { _date = __value; return global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.InvokeAsynchronousDelegate(RefreshAsync); }, _date), _date))));
                    __builder3.AddComponentParameter(66, "ValueExpression", (System.Linq.Expressions.Expression<System.Func<System.Nullable<System.DateOnly>>>)(() => _date));
                    __builder3.CloseComponent();
                }
                __builder3.CloseElement();
                __builder3.CloseElement();
                // The checkbox and its hint render only when the parent allows one operation.
                if (AllowOneOperation)
                {
                    __builder3.OpenElement(67, "div");
                    __builder3.AddAttribute(68, "class", "app-field");
                    __builder3.OpenComponent<SfCheckBox<bool>>(69);
                    __builder3.AddComponentParameter(70, "Label", (string)(L["Finance.SettleMany.OneOperation"]));
                    __builder3.AddComponentParameter(71, "Checked", (bool)(_oneOperation));
                    // Toggling only stores the flag and does not re-run the preview; the next
                    // Request call reads it.
                    __builder3.AddComponentParameter(72, "CheckedChanged", (global::Microsoft.AspNetCore.Components.EventCallback<bool>)(global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<bool>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, (bool __value) => { _oneOperation = __value; }, _oneOperation))));
                    __builder3.AddComponentParameter(73, "CheckedExpression", (System.Linq.Expressions.Expression<System.Func<bool>>)(() => _oneOperation));
                    __builder3.CloseComponent();
                    __builder3.AddMarkupContent(74, "\n                    ");
                    __builder3.OpenElement(75, "p");
                    __builder3.AddAttribute(76, "class", "app-message");
                    __builder3.AddContent(77, L["Finance.SettleMany.OneOperationHint"]);
                    __builder3.CloseElement();
                    __builder3.CloseElement();
                }
                // An error hides the preview table; every place that sets _error in this class
                // also clears _preview.
                if (_error != null)
                {
                    __builder3.OpenElement(78, "p");
                    __builder3.AddAttribute(79, "class", "app-error");
                    __builder3.AddContent(80, _error);
                    __builder3.CloseElement();
                }
                else if (_preview is { } preview)
                {
                    __builder3.OpenElement(81, "table");
                    __builder3.AddAttribute(82, "class", "app-lines");
                    __builder3.OpenElement(83, "thead");
                    __builder3.OpenElement(84, "tr");
                    __builder3.OpenElement(85, "th");
                    __builder3.AddContent(86, L["Common.Number"]);
                    __builder3.CloseElement();
                    __builder3.AddMarkupContent(87, "\n                            ");
                    __builder3.OpenElement(88, "th");
                    __builder3.AddContent(89, L["Finance.Partner"]);
                    __builder3.CloseElement();
                    __builder3.AddMarkupContent(90, "\n                            ");
                    __builder3.OpenElement(91, "th");
                    __builder3.AddContent(92, L["Finance.Settlement.IssueDate"]);
                    __builder3.CloseElement();
                    __builder3.AddMarkupContent(93, "\n                            ");
                    __builder3.OpenElement(94, "th");
                    __builder3.AddContent(95, L["Finance.Settlement.DueDate"]);
                    __builder3.CloseElement();
                    __builder3.AddMarkupContent(96, "\n                            ");
                    __builder3.OpenElement(97, "th");
                    __builder3.AddAttribute(98, "class", "app-number");
                    __builder3.AddContent(99, L["Finance.Settlement.Remaining"]);
                    __builder3.CloseElement();
                    __builder3.AddMarkupContent(100, "\n                            ");
                    __builder3.OpenElement(101, "th");
                    __builder3.AddContent(102, L["Finance.SettleMany.PaymentDate"]);
                    __builder3.CloseElement();
                    __builder3.AddMarkupContent(103, "\n                            <th></th>");
                    __builder3.CloseElement();
                    __builder3.CloseElement();
                    __builder3.AddMarkupContent(104, "\n                    ");
                    __builder3.OpenElement(105, "tbody");
                    foreach (var line in preview.Lines)
                    {
                        __builder3.OpenElement(106, "tr");
                        // Skipped rows stay in the table but are greyed out with app-inactive.
                        __builder3.AddAttribute(107, "class", line.Skipped ? "app-inactive" : "");
                        __builder3.OpenElement(108, "td");
                        __builder3.AddContent(109, line.Number);
                        __builder3.CloseElement();
                        __builder3.AddMarkupContent(110, "\n                                ");
                        __builder3.OpenElement(111, "td");
                        __builder3.AddContent(112, line.CustomerName);
                        __builder3.CloseElement();
                        __builder3.AddMarkupContent(113, "\n                                ");
                        __builder3.OpenElement(114, "td");
                        __builder3.AddContent(115, line.IssueDate.ToString("d"));
                        __builder3.CloseElement();
                        __builder3.AddMarkupContent(116, "\n                                ");
                        __builder3.OpenElement(117, "td");
                        __builder3.AddContent(118, line.DueDate.ToString("d"));
                        __builder3.CloseElement();
                        __builder3.AddMarkupContent(119, "\n                                ");
                        __builder3.OpenElement(120, "td");
                        __builder3.AddAttribute(121, "class", "app-number");
                        __builder3.AddContent(122, line.Amount.ToString("N2"));
                        __builder3.AddContent(123, " ");
                        __builder3.AddContent(124, line.Currency);
                        __builder3.CloseElement();
                        __builder3.AddMarkupContent(125, "\n                                ");
                        __builder3.OpenElement(126, "td");
                        // A null payment date leaves the cell empty.
                        __builder3.AddContent(127, line.Date?.ToString("d"));
                        __builder3.CloseElement();
                        __builder3.AddMarkupContent(128, "\n                                ");
                        __builder3.OpenElement(129, "td");
                        // Problem is a localization key. A blocking problem shows as a danger
                        // badge, a skipped row's problem as a plain badge, and any other as a
                        // message.
                        if (line.Problem != null)
                        {
                            __builder3.OpenElement(130, "span");
                            __builder3.AddAttribute(131, "class", line.Blocking ? "app-badge app-badge-danger" : line.Skipped ? "app-badge" : "app-message");
                            __builder3.AddContent(132, L[line.Problem]);
                            __builder3.CloseElement();
                        }
                        __builder3.CloseElement();
                        __builder3.CloseElement();
                    }
                    __builder3.CloseElement();
                    __builder3.CloseElement();
                    __builder3.AddMarkupContent(133, "\n                ");
                    __builder3.OpenElement(134, "p");
                    // When the batch cannot settle, the text says it is blocked if any line
                    // blocks, otherwise that there is nothing to settle. When it can settle, it
                    // shows the count and the total with two decimals.
                    __builder3.AddAttribute(135, "class", preview.CanSettle ? "app-message" : "app-error");
                    __builder3.AddContent(136, !preview.CanSettle
                        ? (preview.Lines.Any(l => l.Blocking) ? L["Finance.SettleMany.Blocked"] : L["Error.settle_many_nothing"])
                        : L["Finance.SettleMany.Summary", preview.Count, preview.Total.ToString("N2")]);
                    __builder3.CloseElement();
                }
            }));
            __builder2.AddAttribute(137, "FooterTemplate", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                __builder3.OpenComponent<SfButton>(138);
                __builder3.AddComponentParameter(139, "CssClass", (string)("e-primary"));
                // Disabled while settling, when no preview exists (the null-conditional yields
                // null, which is not true), when the preview cannot settle, or when an error is
                // shown.
                __builder3.AddComponentParameter(140, "Disabled", (bool)(_busy || _preview?.CanSettle != true || _error != null));
                __builder3.AddComponentParameter(141, "OnClick", (global::Microsoft.AspNetCore.Components.EventCallback<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>)(global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, SettleAsync)));
                __builder3.AddAttribute(142, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
                    __builder4.AddContent(143, L["Finance.SettleMany.Do"]);
                }));
                __builder3.CloseComponent();
                __builder3.AddMarkupContent(144, "\n            ");
                __builder3.OpenComponent<SfButton>(145);
                // Cancel only hides the dialog; its state stays until the next OpenAsync resets
                // it.
                __builder3.AddComponentParameter(146, "OnClick", (global::Microsoft.AspNetCore.Components.EventCallback<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>)(global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => { _open = false; })));
                __builder3.AddAttribute(147, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
                    __builder4.AddContent(148, L["Common.Cancel"]);
                }));
                __builder3.CloseComponent();
            }));
            __builder2.CloseComponent();
        }));
        __builder.CloseComponent();
    }

    /// <summary>Модель формы: выбранная касса или банковский счёт (редактируемое поле).</summary>
    private sealed class RequestModel
    {
        /// <summary>
        /// Request reads this value and sends Guid.Empty when it is null.
        /// </summary>
        public Guid? RegisterId { get; set; }
    }
}
