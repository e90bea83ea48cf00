/*
 * Blazor page for managing fiscal printers through the backend HTTP API. A list shows the
 * printers, and per-row actions fetch a printer's status, print a daily report, record cash in or
 * out, or open the cash drawer. Each action refreshes the printers and the recent fiscal jobs via
 * LoadAsync, and failed jobs can be printed again. A modal editor creates or updates a printer,
 * tests its connection and maps VAT rate codes to printer letters. The _busy flag blocks
 * overlapping actions, and each dialog is visible while its backing field (_cashPrinter, _edit) is
 * non-null. The render tree is built by hand, and each helper wraps its output in a region.
 */
using System.Linq.Expressions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Syncfusion.Blazor.Buttons;
using Syncfusion.Blazor.DropDowns;
using Syncfusion.Blazor.Grids;
using Syncfusion.Blazor.Inputs;
using Syncfusion.Blazor.Popups;
using PrileNix.Contracts.Client;
using PrileNix.Contracts.Client.Forms;
using PrileNix.Contracts.Client.Lists;
using PrileNix.Contracts.Lists;
using PrileNix.Contracts.Localization;
using PrileNix.Fiscal.Contracts;
using PrileNix.Contracts.Dictionaries;
using Microsoft.AspNetCore.Components.Web;
using PrileNix.Sales.Contracts;

namespace PrileNix.Fiscal.Client.Pages;

/// <summary>
/// The page as a whole needs this policy; the edit, add and drawer actions also carry their own
/// permission keys on top of it.
/// </summary>
[Authorize(Policy = "Permission:fiscal.print")]
[Route("/fiscal/printers")]
public class FiscalPrinters : PluginComponentBase
{
    /// <summary>
    /// Row actions handed to the printer list. Inline ones have a placement of Inline, the rest go
    /// to Menu, and the order values 10–50 fix their sequence.
    /// </summary>
    private readonly IReadOnlyList<ListAction<FiscalPrinterDto>> _actions;

    public FiscalPrinters()
    {
        // The list is built in the constructor and not in a field initializer, because each action
        // wraps an instance method (StatusAsync, Edit, …) through Rendered, and a field
        // initializer cannot reference instance members.
        _actions =
        [
            SimpleListActions.Action<FiscalPrinterDto>(
                "fiscal.printer.status", "Fiscal.Status",
                "e-icons e-circle-info", Rendered(StatusAsync),
                placement: ListActionPlacement.Inline, order: 10),
            SimpleListActions.Action<FiscalPrinterDto>(
                "fiscal.printer.daily-report", "Fiscal.DailyReport",
                "e-icons e-print", Rendered(DailyReportAsync),
                placement: ListActionPlacement.Inline, order: 20),
            SimpleListActions.Action<FiscalPrinterDto>(
                "fiscal.printer.cash-in", "Fiscal.CashIn", "e-icons e-sum",
                Rendered(printer => OpenCash(printer, true)),
                placement: ListActionPlacement.Menu, order: 30),
            SimpleListActions.Action<FiscalPrinterDto>(
                "fiscal.printer.cash-out", "Fiscal.CashOut", "e-icons e-sum",
                Rendered(printer => OpenCash(printer, false)),
                placement: ListActionPlacement.Menu, order: 40),
            SimpleListActions.Action<FiscalPrinterDto>(
                "fiscal.printer.drawer", "Fiscal.OpenDrawer", "e-icons e-open-link",
                Rendered(DrawerAsync), placement: ListActionPlacement.Menu, when: p => p.HasDrawer,
                permission: "fiscal.drawer", order: 45),
            SimpleListActions.Action<FiscalPrinterDto>(
                "fiscal.printer.edit", "Common.Edit",
                "e-icons e-edit", Rendered(Edit),
                placement: ListActionPlacement.Inline,
                permission: "fiscal.printers.manage", order: 50)
        ];
    }

    /// <summary>
    /// Filled by LoadAsync, which replaces both lists as a whole.
    /// </summary>
    private List<FiscalPrinterDto> _printers = [];
    private List<FiscalJobDto> _jobs = [];
    /// <summary>
    /// Points of sale and VAT rates are only loaded when the editor opens (Edit). Until then they
    /// stay empty lists, so the dropdown and the VAT mapping table render with no rows.
    /// </summary>
    private List<PointOfSaleDto> _points = [];
    private List<VatRateDto> _rates = [];
    /// <summary>
    /// True while an API operation runs. Rendered ignores row actions while it is set, and the
    /// Save, Test, Cash and retry buttons render disabled. Every method that sets it clears it in a
    /// finally block.
    /// </summary>
    private bool _busy;

    /// <summary>
    /// Last fetched printer status. The status panel is rendered only while this is non-null, and
    /// it stays on screen until another status call replaces it.
    /// </summary>
    private FiscalPrinterStatusDto? _status;
    /// <summary>
    /// Name of the printer the status belongs to, shown in the status heading.
    /// </summary>
    private string? _statusOf;

    /// <summary>
    /// Printer the cash dialog targets. Non-null means the cash dialog is open, and setting it back
    /// to null closes it.
    /// </summary>
    private FiscalPrinterDto? _cashPrinter;
    /// <summary>
    /// Request bound to the cash dialog's amount box. OpenCash replaces it on every open, so the
    /// amount starts from the request's default each time.
    /// </summary>
    private FiscalCashRequest _cash = new();

    /// <summary>
    /// Request bound to the editor form. Non-null means the edit dialog is open, and null closes
    /// it.
    /// </summary>
    private SaveFiscalPrinterRequest? _edit;
    /// <summary>
    /// Id of the printer being edited. Null means a new printer, which switches SaveAsync from PUT
    /// to POST, enables the Code box and changes the dialog title.
    /// </summary>
    private Guid? _editId;
    /// <summary>
    /// Unique number known for the edited printer, shown next to the Test button.
    /// </summary>
    private string? _editUnique;
    /// <summary>
    /// Whether the edited printer was already the default when the editor opened. In that case the
    /// IsDefault checkbox is disabled.
    /// </summary>
    private bool _editDefault;

    /// <summary>
    /// Result of the last connection test. Edit clears it, so a new editor session starts without
    /// old test output.
    /// </summary>
    private FiscalPrinterInfoDto? _test;
    /// <summary>
    /// Printer VAT letters, indexed from 0. The same index is the int stored in VatLetters and the
    /// position used when showing the status' VAT rates.
    /// </summary>
    private static readonly string[] Letters = ["A", "B", "C", "D", "E", "F", "G"];

    /// <summary>
    /// Localization keys of the job table headers, in column order. RenderJobs adds one more empty
    /// header for the action column.
    /// </summary>
    private static readonly string[] JobHeaders =
    [
        "Common.Date", "Fiscal.Printer", "Fiscal.JobKind", "Fiscal.CreatedBy", "Fiscal.Document",
        "Fiscal.Amount", "Common.Status", "Fiscal.ReceiptNumber", "Fiscal.LastError"
    ];

    /// <summary>
    /// Renders the title, header and hint, then the printer list, the optional status panel, the
    /// job table and both dialogs. Each part sits in its own region so its internal sequence
    /// numbers can restart at 0.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", Text("Fiscal.Title"));
        builder.CloseComponent();

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "app-page-header");
        builder.OpenElement(4, "h1");
        builder.AddContent(5, L["Fiscal.Title"].Value);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(6, "p");
        builder.AddAttribute(7, "class", "app-message");
        builder.AddContent(8, L["Fiscal.Hint"].Value);
        builder.CloseElement();

        builder.OpenRegion(9);
        RenderPrinters(builder);
        builder.CloseRegion();

        // The status block appears only after a successful status fetch has set _status.
        if (_status is { } status)
        {
            builder.OpenRegion(10);
            RenderStatus(builder, status);
            builder.CloseRegion();
        }

        builder.OpenRegion(11);
        RenderJobs(builder);
        builder.CloseRegion();

        builder.OpenRegion(12);
        RenderCashDialog(builder);
        builder.CloseRegion();

        builder.OpenRegion(13);
        RenderEditDialog(builder);
        builder.CloseRegion();
    }

    /// <summary>
    /// Wraps a row action: a click made while another operation holds _busy is dropped. After run
    /// completes, StateHasChanged re-renders the page so that an opened dialog, a loaded status or
    /// reloaded lists show up.
    /// </summary>
    private Func<FiscalPrinterDto, Task> Rendered(Func<FiscalPrinterDto, Task> run)
        => async printer =>
        {
            if (_busy)
            {
                return;
            }

            await run(printer);
            StateHasChanged();
        };

    /// <summary>
    /// Overload for synchronous actions such as OpenCash. It adapts them to the async form and
    /// completes at once, so they get the same busy guard and re-render.
    /// </summary>
    private Func<FiscalPrinterDto, Task> Rendered(Action<FiscalPrinterDto> run)
        => Rendered(printer =>
        {
            run(printer);
            return Task.CompletedTask;
        });

    /// <summary>
    /// Sends the editor's current driver, host and port to the test endpoint. PrinterId is passed
    /// as null for a new printer. The Test button only exists inside the open editor, so _edit is
    /// non-null here.
    /// </summary>
    private async Task TestAsync()
    {
        _busy = true;
        try
        {
            // The unsaved form values are tested, not the stored printer, so the user can check a
            // connection before saving.
            var request = new FiscalPrinterTestRequest
            {
                Driver = _edit!.Driver,
                Host = _edit.Host,
                Port = _edit.Port,
                PrinterId = _editId
            };
            await TryAsync(async () =>
            {
                _test = await Api.PostAsync<FiscalPrinterInfoDto>(
                    "api/fiscal/printers/test", request);
            });
            // A unique number reported by the test is kept only for an existing printer. For a new
            // printer, _editUnique stays null and nothing is shown beside the Test button.
            if (_test?.UniqueNumber is { } unique && _editId is not null)
            {
                _editUnique = unique;
            }
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>Ponuka písmen koľajníc — záporné číslo znamená automatické väzby.</summary>
    private List<SelectOption<int>> LetterOptions
    {
        get
        {
            // Option -1 (the automatic entry) comes first, followed by the letters with their
            // array index as value, so A=0 … G=6.
            var options = new List<SelectOption<int>>
            {
                new(-1, L["Fiscal.VatAuto"].Value)
            };
            // For example, selecting "C" yields value 2, which SetLetter stores for that rate
            // code.
            options.AddRange(Letters.Select((letter, i) => new SelectOption<int>(i, letter)));
            return options;
        }
    }

    /// <summary>
    /// Loads printers and jobs once when the page initializes.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        base.OnInitialized();
        await LoadAsync();
    }

    /// <summary>
    /// Both requests run inside one TryAsync, one after the other. If the printer request throws,
    /// the jobs request is not reached and _jobs keeps its previous contents.
    /// </summary>
    private async Task LoadAsync() => await TryAsync(async () =>
    {
        _printers = await Api.GetAsync<List<FiscalPrinterDto>>("api/fiscal/printers");
        _jobs = await Api.GetAsync<List<FiscalJobDto>>("api/fiscal/jobs");
    });

    /// <summary>
    /// Formats a rate for the status panel: null shows "—", exactly 100 shows the localized exempt
    /// label, and any other value keeps up to two decimals. For example, 20.50 becomes "20.5%",
    /// with the decimal separator of the current culture.
    /// </summary>
    private string RateText(decimal? rate)
        => rate is null ? "—"
            : rate == 100m ? L["Fiscal.VatExempt"].Value
            : $"{rate:0.##}%";

    /// <summary>
    /// Fetches the status of one printer into _status under the "Fiscal.Busy.Status" message and
    /// records which printer it was for.
    /// </summary>
    private async Task StatusAsync(FiscalPrinterDto printer)
    {
        _busy = true;
        try
        {
            await RunAsync(async () =>
            {
                _status = await Api.GetAsync<FiscalPrinterStatusDto>(
                    $"api/fiscal/printers/{printer.Id}/status");
            }, "Fiscal.Busy.Status");
            // This is assigned after RunAsync regardless of its outcome.
            _statusOf = printer.Name;
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// Asks the server to print a daily report. The job returned describes the outcome, and Report
    /// turns it into a notification.
    /// </summary>
    private async Task DailyReportAsync(FiscalPrinterDto printer)
    {
        _busy = true;
        try
        {
            FiscalJobDto? job = null;
            // A notification is shown only when RunAsync reports success and a job came back. A
            // printed job gives a success message, and any other status gives an error.
            if (await RunAsync(async () =>
                {
                    job = await Api.PostAsync<FiscalJobDto>(
                        $"api/fiscal/printers/{printer.Id}/daily-report", null);
                }, "Fiscal.Busy.Printing") && job is not null)
            {
                Report(job, "Fiscal.DailyReportPrinted");
            }
            // Reloading runs even when the request failed, so the job table can show whatever job
            // the server recorded.
            await LoadAsync();
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// Same flow as DailyReportAsync, against the drawer endpoint and with the drawer-opened
    /// success message.
    /// </summary>
    private async Task DrawerAsync(FiscalPrinterDto printer)
    {
        _busy = true;
        try
        {
            FiscalJobDto? job = null;
            if (await RunAsync(async () =>
                {
                    job = await Api.PostAsync<FiscalJobDto>(
                        $"api/fiscal/printers/{printer.Id}/drawer", null);
                }, "Fiscal.Busy.Printing") && job is not null)
            {
                Report(job, "Fiscal.DrawerOpened");
            }
            await LoadAsync();
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// Opens the cash dialog by setting _cashPrinter. cashIn picks the direction stored in In,
    /// which also chooses the header and button texts.
    /// </summary>
    private void OpenCash(FiscalPrinterDto printer, bool cashIn)
    {
        _cash = new FiscalCashRequest { In = cashIn };
        _cashPrinter = printer;
    }

    /// <summary>
    /// Posts the dialog's request to the printer's cash endpoint. It works on a local copy of
    /// _cashPrinter so that closing the dialog meanwhile cannot change the target URL.
    /// </summary>
    private async Task CashAsync()
    {
        var printer = _cashPrinter;
        if (printer is null)
        {
            return;
        }
        _busy = true;
        try
        {
            FiscalJobDto? job = null;
            if (await RunAsync(async () =>
                {
                    job = await Api.PostAsync<FiscalJobDto>(
                        $"api/fiscal/printers/{printer.Id}/cash", _cash);
                }, "Fiscal.Busy.Printing") && job is not null)
            {
                Report(job, "Fiscal.CashPrinted");
                // The dialog closes only when the job actually printed. Otherwise it stays open
                // with the same amount, so the user can try again.
                if (job.Status == FiscalJobStatus.Printed)
                {
                    _cashPrinter = null;
                }
            }
            await LoadAsync();
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// Asks the server to retry a job. The returned job is reported like a fresh print, and the job
    /// list is reloaded either way.
    /// </summary>
    private async Task RetryAsync(FiscalJobDto job)
    {
        _busy = true;
        try
        {
            FiscalJobDto? result = null;
            if (await RunAsync(async () =>
                {
                    result = await Api.PostAsync<FiscalJobDto>($"api/fiscal/jobs/{job.Id}/retry", null);
                }, "Fiscal.Busy.Printing") && result is not null)
            {
                Report(result, "Fiscal.JobPrinted");
            }
            await LoadAsync();
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// Success shows the given localized key. Any other status shows the job's LastError, or the
    /// localized status name when there is no error text.
    /// </summary>
    private void Report(FiscalJobDto job, string successKey)
    {
        if (job.Status == FiscalJobStatus.Printed)
        {
            Notifier.Success(L[successKey]);
        }
        else
        {
            Notifier.Error(job.LastError ?? L.Enum(job.Status));
        }
    }

    /// <summary>
    /// Opens the editor for a printer, or for a new one when printer is null (the Add ribbon
    /// button). It first loads the lookup lists the form needs.
    /// </summary>
    private async Task Edit(FiscalPrinterDto? printer)
    {
        await TryAsync(async () =>
        {
            // Inactive points of sale are left out, except the one the edited printer is already
            // assigned to, so its current selection still appears in the dropdown.
            _points = (await Api.GetAsync<List<PointOfSaleDto>>("api/sales/points-of-sale"))
                .Where(p => p.IsActive || p.Id == printer?.PointOfSaleId)
                .ToList();
            // Only VAT rates valid on today's local date are offered for letter mapping.
            _rates = (await Api.GetAsync<List<VatRateDto>>("api/dictionaries/vat-rates"))
                .Where(r => r.IsValidOn(DateOnly.FromDateTime(DateTime.Today))).ToList();
        });
        // These fields are set even if the lookups above failed. In that case the dialog opens
        // with whatever lists were loaded before.
        _editId = printer?.Id;
        _editUnique = printer?.UniqueNumber;
        _editDefault = printer?.IsDefault ?? false;
        _test = null;
        // A new printer preselects the first point of sale, or Guid.Empty when none came back. An
        // existing one is copied field by field, and VatLetters goes into a new dictionary, so
        // mapping edits do not touch the listed DTO until the save.
        _edit = printer is null
            ? new SaveFiscalPrinterRequest
            {
                PointOfSaleId = _points.FirstOrDefault()?.Id ?? Guid.Empty
            }
            : new SaveFiscalPrinterRequest
            {
                Code = printer.Code,
                Name = printer.Name,
                Driver = printer.Driver,
                Host = printer.Host,
                Port = printer.Port,
                PointOfSaleId = printer.PointOfSaleId,
                IsActive = printer.IsActive,
                RegisterCash = printer.RegisterCash,
                HasDrawer = printer.HasDrawer,
                OpenDrawer = printer.OpenDrawer,
                PrintReturns = printer.PrintReturns,
                IsDefault = printer.IsDefault,
                PrintDiscounts = printer.PrintDiscounts,
                VatLetters = printer.VatLetters.ToDictionary(l => l.Key, l => l.Value)
            };
    }

    /// <summary>Písmeno koľajnice sadzby — automatické väzby reprezentuje mapa bez kódu.</summary>
    private static int Letter(SaveFiscalPrinterRequest edit, string code)
        => edit.VatLetters.TryGetValue(code, out var letter) ? letter : -1;

    /// <summary>
    /// Writes a dropdown choice into the mapping. Any negative value (the automatic option) removes
    /// the code, so VatLetters only ever holds explicit letters. For example, choosing "B" for a
    /// rate code stores 1, and choosing auto again removes the key.
    /// </summary>
    private static void SetLetter(SaveFiscalPrinterRequest edit, string code, int letter)
    {
        if (letter < 0)
        {
            edit.VatLetters.Remove(code);
            return;
        }
        edit.VatLetters[code] = letter;
    }

    /// <summary>
    /// Saves the editor. An existing printer is sent with PUT to its own URL, and a new one with
    /// POST to the collection; both pass "Common.Saved" to TryAsync.
    /// </summary>
    private async Task SaveAsync()
    {
        var edit = _edit;
        if (edit is null)
        {
            return;
        }
        _busy = true;
        try
        {
            var ok = _editId is { } id
                ? await TryAsync(() => Api.PutAsync($"api/fiscal/printers/{id}", edit), "Common.Saved")
                : await TryAsync(() => Api.PostAsync("api/fiscal/printers", edit), "Common.Saved");
            // The dialog closes and the list reloads only when TryAsync reports success. On
            // failure the form stays open with the entered values.
            if (ok)
            {
                _edit = null;
                await LoadAsync();
            }
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// Renders the printer list: items, refresh callback, row actions, an inactive predicate that
    /// marks rows whose IsActive is false, a free-text search key, the Add ribbon button and the
    /// grid columns.
    /// </summary>
    private void RenderPrinters(RenderTreeBuilder builder)
    {
        // The Add button opens an empty editor through Edit(null) and is tied to the
        // "fiscal.printers.manage" permission key.
        IReadOnlyList<RibbonAction> ribbon =
        [
            RibbonAction.Create("fiscal.printer.new", "Fiscal.AddPrinter",
                () => Edit(null), "fiscal.printers.manage", null)
        ];

        builder.OpenComponent<SimpleList<FiscalPrinterDto>>(0);
        builder.AddComponentParameter(1, "Items", _printers);
        builder.AddComponentParameter(2, "OnRefresh", new Func<Task>(LoadAsync));
        builder.AddComponentParameter(3, "Actions", _actions);
        builder.AddComponentParameter(4, "Inactive", new Func<FiscalPrinterDto, bool>(p => !p.IsActive));
        // Search runs over code, name, point of sale name and host joined with spaces.
        builder.AddComponentParameter(5, "SearchText", new Func<FiscalPrinterDto, string>(
            p => p.Code + " " + p.Name + " " + p.PointOfSaleName + " " + p.Host));
        builder.AddComponentParameter(6, "RibbonActions", ribbon);
        // Columns are passed as a render fragment of GridColumn components. Each AddColumn call
        // gets its own region index, 0–7.
        builder.AddAttribute(7, "Columns", (RenderFragment)(columns =>
        {
            AddColumn(columns, 0, "Code", "Common.Code", "Width", "120", printer => code =>
            {
                code.OpenElement(0, "code");
                code.AddContent(1, printer.Code);
                code.CloseElement();
            });
            AddColumn(columns, 1, "Name", "Common.Name", "MinWidth", "200");
            AddColumn(columns, 2, "PointOfSaleName", "Fiscal.PointOfSale", "Width", "200");
            // The address column shows host and port together as "host:port", although its field
            // is Host.
            AddColumn(columns, 3, "Host", "Fiscal.Address", "Width", "180",
                printer => address => address.AddContent(0, $"{printer.Host}:{printer.Port}"));
            AddColumn(columns, 4, "IsDefault", "Fiscal.Default", "Width", "120", printer => Badge(printer.IsDefault));
            AddColumn(columns, 5, "IsActive", "Common.Active", "Width", "110", printer => Badge(printer.IsActive));
            AddColumn(columns, 6, "RegisterCash", "Fiscal.RegisterCash", "Width", "140", printer => Badge(printer.RegisterCash));
            AddColumn(columns, 7, "HasDrawer", "Fiscal.Drawer", "Width", "120", printer => Badge(printer.HasDrawer));
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Adds one grid column. widthName picks which parameter receives width ("Width" or
    /// "MinWidth"). Without a template the column is left to the grid's default display of field.
    /// </summary>
    private void AddColumn(RenderTreeBuilder builder, int sequence, string field, string headerKey,
        string widthName, string width, Func<FiscalPrinterDto, RenderFragment>? template = null)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<GridColumn>(0);
        builder.AddComponentParameter(1, "Field", field);
        builder.AddComponentParameter(2, "HeaderText", L[headerKey].Value);
        builder.AddComponentParameter(3, widthName, width);
        if (template is not null)
        {
            // The grid hands the template an untyped row context. It is cast back to
            // FiscalPrinterDto, which holds because the list is typed to that DTO.
            builder.AddAttribute(4, "Template", (RenderFragment<object>)(context => template((FiscalPrinterDto)context)));
        }
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Renders a YesNoBadge for a boolean column.
    /// </summary>
    private static RenderFragment Badge(bool value) => builder =>
    {
        builder.OpenComponent<YesNoBadge>(0);
        builder.AddComponentParameter(1, "Value", value);
        builder.CloseComponent();
    };

    /// <summary>
    /// Renders the status panel: a heading with the printer name, a ready or not-ready badge, an
    /// optional message, the VAT rates reported by the printer and the last receipt number, if any.
    /// </summary>
    private void RenderStatus(RenderTreeBuilder builder, FiscalPrinterStatusDto status)
    {
        builder.OpenElement(0, "h3");
        builder.AddContent(1, L["Fiscal.Status"].Value);
        builder.AddContent(2, ": ");
        builder.AddContent(3, _statusOf);
        builder.CloseElement();

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "app-summary");
        builder.OpenElement(6, "div");
        Label(builder, 7, "Common.Status");
        builder.OpenElement(8, "span");
        // The badge's colour class and text both follow Ready.
        builder.AddAttribute(9, "class", status.Ready ? "app-badge app-badge-success" : "app-badge app-badge-danger");
        builder.AddContent(10, L[status.Ready ? "Fiscal.Ready" : "Fiscal.NotReady"].Value);
        builder.CloseElement();
        if (status.Message is { } message)
        {
            builder.OpenElement(11, "span");
            builder.AddAttribute(12, "class", "app-message");
            builder.AddContent(13, message);
            builder.CloseElement();
        }
        builder.CloseElement();
        // The VAT line is skipped when the printer reports no rates.
        if (status.VatRates.Count > 0)
        {
            builder.OpenElement(14, "div");
            Label(builder, 15, "Fiscal.VatRates");
            // Rates are positional: the i-th rate is labelled with Letters[i]. For example, rates
            // [20, 10, null] render as "A: 20%, B: 10%, C: —".
            builder.AddContent(16, string.Join(", ", status.VatRates.Select((r, i) => Letters[i] + ": " + RateText(r))));
            builder.CloseElement();
        }
        if (status.LastReceiptNumber is { } last)
        {
            builder.OpenElement(17, "div");
            Label(builder, 18, "Fiscal.LastReceipt");
            builder.AddContent(19, last);
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Renders a localized label span inside its own region, so callers can pass any sequence
    /// number.
    /// </summary>
    private void Label(RenderTreeBuilder builder, int sequence, string key)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", "app-label");
        builder.AddContent(2, L[key].Value);
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Renders the fiscal jobs heading, a refresh button that reloads printers and jobs, and a
    /// table with one row per job in _jobs order.
    /// </summary>
    private void RenderJobs(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "h2");
        builder.AddContent(1, L["Fiscal.Jobs"].Value);
        builder.CloseElement();

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "app-toolbar");
        builder.OpenComponent<SfButton>(4);
        builder.AddComponentParameter(5, "CssClass", "e-small e-flat");
        builder.AddComponentParameter(6, "IconCss", "e-icons e-refresh");
        builder.AddComponentParameter(7, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadAsync));
        builder.AddAttribute(8, "ChildContent", Text("Common.Refresh"));
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(9, "table");
        builder.AddAttribute(10, "class", "app-lines");
        builder.OpenElement(11, "thead");
        builder.OpenElement(12, "tr");
        foreach (var key in JobHeaders)
        {
            builder.OpenElement(13, "th");
            // Only the amount header gets the numeric class, matching the class on the amount
            // cells.
            if (key == "Fiscal.Amount")
            {
                builder.AddAttribute(14, "class", "app-number");
            }
            builder.AddContent(15, L[key].Value);
            builder.CloseElement();
        }
        // Empty header cell for the column that holds retry buttons.
        builder.AddMarkupContent(16, "<th></th>");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(17, "tbody");
        foreach (var job in _jobs)
        {
            builder.OpenElement(18, "tr");
            // Creation time is converted to local time and shown in the current culture's general
            // short date/time format.
            Cell(builder, 19, job.CreatedAt.ToLocalTime().ToString("g"));
            Cell(builder, 20, job.PrinterName);
            Cell(builder, 21, L.Enum(job.Kind));
            Cell(builder, 22, job.CreatedBy);
            Cell(builder, 23, job.DocumentNumber);
            // A job without an amount gets an empty cell. Otherwise it shows two decimals with
            // group separators.
            Cell(builder, 24, job.Amount?.ToString("N2"), "app-number");
            builder.OpenElement(25, "td");
            builder.OpenElement(26, "span");
            // DocumentFiscalPanel.Css supplies the CSS class for the status text, so the job
            // status is styled from that shared helper.
            builder.AddAttribute(27, "class", DocumentFiscalPanel.Css(job.Status));
            builder.AddContent(28, L.Enum(job.Status));
            builder.CloseElement();
            builder.CloseElement();
            Cell(builder, 29, job.FiscalNumber);
            // The error cell is blanked for printed jobs.
            Cell(builder, 30, job.Status == FiscalJobStatus.Printed ? "" : job.LastError, "app-error");
            builder.OpenElement(31, "td");
            builder.AddAttribute(32, "class", "app-actions");
            // Retry is offered only for failed jobs that are not drawer openings, and it is
            // disabled while another operation runs.
            if (job.Status == FiscalJobStatus.Failed && job.Kind != FiscalJobKind.OpenDrawer)
            {
                builder.OpenComponent<SfButton>(33);
                builder.AddComponentParameter(34, "CssClass", "e-small e-flat");
                builder.AddComponentParameter(35, "IconCss", "e-icons e-refresh");
                builder.AddComponentParameter(36, "Disabled", _busy);
                builder.AddComponentParameter(37, "OnClick",
                    EventCallback.Factory.Create<MouseEventArgs>(this, () => RetryAsync(job)));
                builder.AddAttribute(38, "ChildContent", Text("Fiscal.PrintAgain"));
                builder.CloseComponent();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Adds a table cell inside its own region; the class attribute is added only when cssClass is
    /// given.
    /// </summary>
    private static void Cell(RenderTreeBuilder builder, int sequence, object? content, string? cssClass = null)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "td");
        if (cssClass is not null)
        {
            builder.AddAttribute(1, "class", cssClass);
        }
        builder.AddContent(2, content);
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Modal cash dialog. It is visible while _cashPrinter is set, and the close icon, the Cancel
    /// button and a successful print all close it by clearing that field.
    /// </summary>
    private void RenderCashDialog(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SfDialog>(0);
        builder.AddComponentParameter(1, "Visible", _cashPrinter is not null);
        // Only the hide direction is handled here; the dialog is opened only by OpenCash.
        builder.AddComponentParameter(2, "VisibleChanged", EventCallback.Factory.Create<bool>(this, visible =>
        {
            if (!visible)
            {
                _cashPrinter = null;
            }
        }));
        builder.AddComponentParameter(3, "IsModal", true);
        builder.AddComponentParameter(4, "Width", "380px");
        builder.AddComponentParameter(5, "ShowCloseIcon", true);
        // The dialog content sits inside DialogTemplates, with separate header, content and footer
        // fragments.
        builder.AddAttribute(6, "ChildContent", (RenderFragment)(dialog =>
        {
            dialog.OpenComponent<DialogTemplates>(0);
            dialog.AddAttribute(1, "Header", (RenderFragment)(header =>
            {
                header.AddContent(0, L[_cash.In ? "Fiscal.CashIn" : "Fiscal.CashOut"].Value);
                header.AddContent(1, " – ");
                header.AddContent(2, _cashPrinter?.Name);
            }));
            dialog.AddAttribute(2, "Content", (RenderFragment)(content =>
                Field(content, 0, "Fiscal.Amount", amount =>
                {
                    amount.OpenComponent<SfNumericTextBox<decimal>>(0);
                    amount.AddComponentParameter(1, "Min", 0m);
                    amount.AddComponentParameter(2, "Format", "N2");
                    amount.AddComponentParameter(3, "Decimals", (int?)2);
                    amount.AddComponentParameter(4, "ValidateDecimalOnType", true);
                    amount.AddComponentParameter(5, "ShowSpinButton", false);
                    // The amount box writes straight into _cash.Amount. Min 0 and two decimals
                    // keep typed input to non-negative cents.
                    amount.AddComponentParameter(6, "Value", _cash.Amount);
                    amount.AddComponentParameter(7, "ValueChanged",
                        EventCallback.Factory.Create<decimal>(this, value => _cash.Amount = value));
                    // ValueExpression gives the component the bound field's expression, which it
                    // requires alongside Value/ValueChanged for two-way binding.
                    amount.AddComponentParameter(8, "ValueExpression", (Expression<Func<decimal>>)(() => _cash.Amount));
                    amount.CloseComponent();
                })));
            dialog.AddAttribute(3, "FooterTemplate", (RenderFragment)(footer =>
            {
                footer.OpenComponent<SfButton>(0);
                footer.AddComponentParameter(1, "CssClass", "e-primary");
                // The confirm button stays disabled for a zero amount and while another operation
                // runs.
                footer.AddComponentParameter(2, "Disabled", _busy || _cash.Amount <= 0m);
                footer.AddComponentParameter(3, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CashAsync));
                footer.AddAttribute(4, "ChildContent", Text(_cash.In ? "Fiscal.CashIn" : "Fiscal.CashOut"));
                footer.CloseComponent();
                footer.OpenComponent<SfButton>(5);
                footer.AddComponentParameter(6, "OnClick",
                    EventCallback.Factory.Create<MouseEventArgs>(this, () => _cashPrinter = null));
                footer.AddAttribute(7, "ChildContent", Text("Common.Cancel"));
                footer.CloseComponent();
            }));
            dialog.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Modal editor dialog. It is visible while _edit is non-null, and Cancel, the close icon and a
    /// successful SaveAsync all close it by clearing _edit.
    /// </summary>
    private void RenderEditDialog(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SfDialog>(0);
        builder.AddComponentParameter(1, "Visible", _edit is not null);
        builder.AddComponentParameter(2, "VisibleChanged", EventCallback.Factory.Create<bool>(this, visible =>
        {
            if (!visible)
            {
                _edit = null;
            }
        }));
        builder.AddComponentParameter(3, "IsModal", true);
        builder.AddComponentParameter(4, "Width", "560px");
        builder.AddComponentParameter(5, "ShowCloseIcon", true);
        builder.AddAttribute(6, "ChildContent", (RenderFragment)(dialog =>
        {
            dialog.OpenComponent<DialogTemplates>(0);
            dialog.AddAttribute(1, "Header", (RenderFragment)(header =>
                header.AddContent(0, L[_editId is null ? "Fiscal.AddPrinter" : "Fiscal.EditPrinter"].Value)));
            dialog.AddAttribute(2, "Content", (RenderFragment)(content =>
            {
                // The form is rendered only while a request exists, so RenderEditForm never sees
                // null.
                if (_edit is { } edit)
                {
                    RenderEditForm(content, edit);
                }
            }));
            dialog.AddAttribute(3, "FooterTemplate", (RenderFragment)(footer =>
            {
                footer.OpenComponent<SfButton>(0);
                footer.AddComponentParameter(1, "CssClass", "e-primary");
                footer.AddComponentParameter(2, "Disabled", _busy);
                footer.AddComponentParameter(3, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
                footer.AddAttribute(4, "ChildContent", Text("Common.Save"));
                footer.CloseComponent();
                footer.OpenComponent<SfButton>(5);
                footer.AddComponentParameter(6, "OnClick",
                    EventCallback.Factory.Create<MouseEventArgs>(this, () => _edit = null));
                footer.AddAttribute(7, "ChildContent", Text("Common.Cancel"));
                footer.CloseComponent();
            }));
            dialog.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Builds the editor form from edit. Every input writes back into that same request object,
    /// which SaveAsync later sends as it is.
    /// </summary>
    private void RenderEditForm(RenderTreeBuilder builder, SaveFiscalPrinterRequest edit)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "app-form-columns");
        // Code can only be typed for a new printer; an existing printer's code is shown read-only.
        Field(builder, 2, "Common.Code",
            TextBox(edit.Code, value => edit.Code = value, () => edit.Code, enabled: _editId is null));
        Field(builder, 3, "Common.Name", TextBox(edit.Name, value => edit.Name = value, () => edit.Name));
        builder.CloseElement();

        Field(builder, 4, "Fiscal.PointOfSale", point =>
        {
            point.OpenComponent<SfDropDownList<Guid, PointOfSaleDto>>(0);
            point.AddComponentParameter(1, "DataSource", _points);
            point.AddComponentParameter(2, "Value", edit.PointOfSaleId);
            point.AddComponentParameter(3, "ValueChanged",
                EventCallback.Factory.Create<Guid>(this, value => edit.PointOfSaleId = value));
            point.AddComponentParameter(4, "ValueExpression", (Expression<Func<Guid>>)(() => edit.PointOfSaleId));
            // The dropdown binds to PointOfSaleDto.Id as value and shows Name.
            point.AddAttribute(5, "ChildContent", FieldSettings("Id", "Name"));
            point.CloseComponent();
        });

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "app-form-columns");
        Field(builder, 7, "Fiscal.Host",
            TextBox(edit.Host, value => edit.Host = value, () => edit.Host, placeholder: "192.168.1.50"));
        Field(builder, 8, "Fiscal.Port", port =>
        {
            port.OpenComponent<SfNumericTextBox<int>>(0);
            // Port input limited to the TCP range 1–65535, with no decimals or spin buttons.
            port.AddComponentParameter(1, "Min", 1);
            port.AddComponentParameter(2, "Max", 65535);
            port.AddComponentParameter(3, "Format", "0");
            port.AddComponentParameter(4, "ShowSpinButton", false);
            port.AddComponentParameter(5, "Value", edit.Port);
            port.AddComponentParameter(6, "ValueChanged", EventCallback.Factory.Create<int>(this, value => edit.Port = value));
            port.AddComponentParameter(7, "ValueExpression", (Expression<Func<int>>)(() => edit.Port));
            port.CloseComponent();
        });
        builder.CloseElement();

        CheckBox(builder, 9, "Common.Active", edit.IsActive, value => edit.IsActive = value, () => edit.IsActive);
        // When the printer was already the default on opening, this checkbox is disabled, so the
        // default flag cannot be cleared from here.
        CheckBox(builder, 10, "Fiscal.DefaultHint", edit.IsDefault, value => edit.IsDefault = value, () => edit.IsDefault,
            disabled: _editDefault);
        CheckBox(builder, 11, "Fiscal.PrintDiscountsHint", edit.PrintDiscounts,
            value => edit.PrintDiscounts = value, () => edit.PrintDiscounts);
        CheckBox(builder, 12, "Fiscal.RegisterCashHint", edit.RegisterCash,
            value => edit.RegisterCash = value, () => edit.RegisterCash);
        CheckBox(builder, 13, "Fiscal.HasDrawer", edit.HasDrawer, value => edit.HasDrawer = value, () => edit.HasDrawer);
        // The open-drawer option is shown only when the printer has a drawer. Unticking HasDrawer
        // hides it but leaves OpenDrawer at its last value in the request.
        if (edit.HasDrawer)
        {
            CheckBox(builder, 14, "Fiscal.OpenDrawerHint", edit.OpenDrawer,
                value => edit.OpenDrawer = value, () => edit.OpenDrawer);
        }
        CheckBox(builder, 15, "Fiscal.PrintReturnsHint", edit.PrintReturns,
            value => edit.PrintReturns = value, () => edit.PrintReturns);

        builder.OpenElement(16, "div");
        builder.AddAttribute(17, "class", "app-toolbar");
        builder.OpenComponent<SfButton>(18);
        builder.AddComponentParameter(19, "IconCss", "e-icons e-refresh");
        // Testing needs a non-blank host and no running operation.
        builder.AddComponentParameter(20, "Disabled", _busy || string.IsNullOrWhiteSpace(edit.Host));
        builder.AddComponentParameter(21, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, TestAsync));
        builder.AddAttribute(22, "ChildContent", Text("Fiscal.Test"));
        builder.CloseComponent();
        // Shows the unique number either copied from the printer when the editor opened or
        // reported by a test of an existing printer.
        if (_editUnique is { } unique)
        {
            builder.OpenElement(23, "span");
            builder.AddAttribute(24, "class", "app-message");
            builder.AddContent(25, L["Fiscal.Info.KnownUnique", unique].Value);
            builder.CloseElement();
        }
        builder.CloseElement();

        // Test output: a failed connection shows only the error text. A successful one shows a
        // confirmation and a table of the reported info items.
        if (_test is { } test)
        {
            if (!test.Connected)
            {
                builder.OpenElement(26, "p");
                builder.AddAttribute(27, "class", "app-error");
                builder.AddContent(28, test.Error);
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(29, "p");
                builder.AddAttribute(30, "style", "color: var(--app-success)");
                builder.AddContent(31, L["Fiscal.TestOk"].Value);
                builder.CloseElement();
                builder.OpenElement(32, "table");
                builder.AddAttribute(33, "class", "app-lines");
                builder.OpenElement(34, "tbody");
                // Items are grouped by Group in order of first appearance, and each group gets a
                // localized heading row spanning both columns.
                foreach (var group in test.Items.GroupBy(i => i.Group))
                {
                    builder.OpenElement(35, "tr");
                    builder.OpenElement(36, "th");
                    builder.AddAttribute(37, "colspan", "2");
                    builder.AddContent(38, L["Fiscal.Info.Group." + group.Key].Value);
                    builder.CloseElement();
                    builder.CloseElement();
                    foreach (var item in group)
                    {
                        builder.OpenElement(39, "tr");
                        builder.OpenElement(40, "td");
                        builder.AddContent(41, L[item.LabelKey].Value);
                        builder.CloseElement();
                        builder.OpenElement(42, "td");
                        builder.AddAttribute(43, "class", item.Warning ? "app-error" : "");
                        builder.AddAttribute(44, "style", "white-space: pre-line");
                        // The value text is chosen in order: a localization key if present, then
                        // the raw value, then the localized "not available" text. Warning items
                        // get the error class.
                        builder.AddContent(45, item.ValueKey is { } valueKey
                            ? L[valueKey].Value
                            : item.Value ?? L["Fiscal.Info.NotAvailable"].Value);
                        builder.CloseElement();
                        builder.CloseElement();
                    }
                }
                builder.CloseElement();
                builder.CloseElement();
            }
        }

        builder.OpenElement(46, "h3");
        builder.AddContent(47, L["Fiscal.VatMapping"].Value);
        builder.CloseElement();
        builder.OpenElement(48, "p");
        builder.AddAttribute(49, "class", "app-message");
        builder.AddContent(50, L["Fiscal.VatMappingHint"].Value);
        builder.CloseElement();
        builder.OpenElement(51, "table");
        builder.AddAttribute(52, "class", "app-lines");
        builder.OpenElement(53, "tbody");
        // One row per VAT rate valid today: code, display name and a letter dropdown.
        foreach (var rate in _rates)
        {
            builder.OpenElement(54, "tr");
            builder.OpenElement(55, "td");
            builder.OpenElement(56, "code");
            builder.AddContent(57, rate.Code);
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(58, "td");
            builder.AddContent(59, FormText.Pick(L, rate.Names, null, rate.Code));
            builder.CloseElement();
            builder.OpenElement(60, "td");
            builder.AddAttribute(61, "style", "width: 160px");
            builder.OpenComponent<SfDropDownList<int, SelectOption<int>>>(62);
            // LetterOptions builds a new option list on each access, so each row gets its own
            // list.
            builder.AddComponentParameter(63, "DataSource", LetterOptions);
            // An unmapped code yields -1, which selects the automatic option.
            builder.AddComponentParameter(64, "Value", Letter(edit, rate.Code));
            // The handler captures this row's rate code, so a change updates only that code's
            // entry.
            builder.AddComponentParameter(65, "ValueChanged",
                EventCallback.Factory.Create<int>(this, value => SetLetter(edit, rate.Code, value)));
            builder.AddAttribute(66, "ChildContent", FieldSettings("Value", "Text"));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Renders a labelled field: a localized label followed by the given input fragment, inside its
    /// own region.
    /// </summary>
    private void Field(RenderTreeBuilder builder, int sequence, string labelKey, RenderFragment input)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "app-field");
        builder.OpenElement(2, "label");
        builder.AddAttribute(3, "class", "app-label");
        builder.AddContent(4, L[labelKey].Value);
        builder.CloseElement();
        builder.AddContent(5, input);
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Builds a bound text box fragment. Enabled and Placeholder are passed only when supplied, so
    /// the component keeps its own defaults otherwise.
    /// </summary>
    private RenderFragment TextBox(string value, Action<string> changed, Expression<Func<string>> expression,
        bool? enabled = null, string? placeholder = null) => builder =>
    {
        builder.OpenComponent<SfTextBox>(0);
        if (enabled is { } isEnabled)
        {
            builder.AddComponentParameter(1, "Enabled", isEnabled);
        }
        if (placeholder is not null)
        {
            builder.AddComponentParameter(2, "Placeholder", placeholder);
        }
        builder.AddComponentParameter(3, "Value", value);
        builder.AddComponentParameter(4, "ValueChanged", EventCallback.Factory.Create<string>(this, changed));
        builder.AddComponentParameter(5, "ValueExpression", expression);
        builder.CloseComponent();
    };

    /// <summary>
    /// Renders a bound checkbox in its own field block. Disabled is passed only when the caller
    /// supplies it.
    /// </summary>
    private void CheckBox(RenderTreeBuilder builder, int sequence, string labelKey, bool value,
        Action<bool> changed, Expression<Func<bool>> expression, bool? disabled = null)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "app-field");
        builder.OpenComponent<SfCheckBox<bool>>(2);
        if (disabled is { } isDisabled)
        {
            builder.AddComponentParameter(3, "Disabled", isDisabled);
        }
        builder.AddComponentParameter(4, "Label", L[labelKey].Value);
        builder.AddComponentParameter(5, "Checked", value);
        builder.AddComponentParameter(6, "CheckedChanged", EventCallback.Factory.Create<bool>(this, changed));
        builder.AddComponentParameter(7, "CheckedExpression", expression);
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Tells a dropdown which item properties hold the value and the display text, for example
    /// Id/Name for points of sale or Value/Text for letter options.
    /// </summary>
    private static RenderFragment FieldSettings(string value, string text) => builder =>
    {
        builder.OpenComponent<DropDownListFieldSettings>(0);
        builder.AddComponentParameter(1, "Value", value);
        builder.AddComponentParameter(2, "Text", text);
        builder.CloseComponent();
    };

    /// <summary>
    /// Localized text fragment, used for ChildContent of titles and buttons.
    /// </summary>
    private RenderFragment Text(string key) => builder => builder.AddContent(0, L[key].Value);
}
