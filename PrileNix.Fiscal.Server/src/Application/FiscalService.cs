using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Configuration;
using PrileNix.Contracts.Server;
using PrileNix.Contracts.Dictionaries;
using PrileNix.Domain;
using PrileNix.Sales.Contracts;
using PrileNix.Fiscal.Contracts;
using PrileNix.Fiscal.Server.Domain;
using PrileNix.Fiscal.Server.Infrastructure;
using PrileNix.Fiscal.Server.Posnet;
using PrileNix.Contracts.Logs;

using System.Text.Json;

namespace PrileNix.Fiscal.Server.Application;

/// <summary>
/// Keeps printers per point of sale and runs fiscal jobs, one at a time per claim. Any number
/// returned from a print is recorded.
/// </summary>
public sealed class FiscalService
{
    private FiscalDbContext _db;
    private IUnitOfWork _unitOfWork;
    private IEnumerable<IFiscalDriver> _drivers;
    private ISalesDocumentReader _documents;
    private IPointOfSaleDirectory _points;
    private IReferenceData _referenceData;
    private IPluginSettings _settings;
    private ICurrentUser _user;
    private IBusinessCalendar _calendar;
    private IStringLocalizer _localizer;
    private ILogger<FiscalService> _logger;
    private TimeProvider _clock;
    private ICurrentDatabase? _database;
    private IConfiguration? _configuration;
    private ISalesDocumentFlags? _flags;
    private ISystemLog? _log;
    private IAdvanceInvoices? _advances;

    private const int JobListLimit = 200;

    public FiscalService(
        FiscalDbContext db, IUnitOfWork unitOfWork, IEnumerable<IFiscalDriver> drivers,
        ISalesDocumentReader documents, IPointOfSaleDirectory points, IReferenceData referenceData,
        IPluginSettings settings, ICurrentUser user, IBusinessCalendar calendar, IStringLocalizer localizer,
        ILogger<FiscalService> logger, TimeProvider clock, ICurrentDatabase? database = null,
        IConfiguration? configuration = null, ISalesDocumentFlags? flags = null,
        ISystemLog? log = null, IAdvanceInvoices? advances = null)
    { _db = db; _unitOfWork = unitOfWork; _drivers = drivers; _documents = documents; _points = points; _referenceData = referenceData; _settings = settings;
        _user = user; _calendar = calendar; _localizer = localizer; _logger = logger; _clock = clock; _database = database; _configuration = configuration;
        _flags = flags; _log = log; _advances = advances; }

    // --- Printers ---

    public async Task<IReadOnlyList<FiscalPrinterDto>> PrintersAsync(CancellationToken cancellationToken)
    {
        var points = await _points.GetAllAsync(cancellationToken);
        var names = points.ToDictionary(p => p.Id, p => p.Name);
        // A printer whose point is not in the directory is listed with no point name.
        return (await _db.Printers.AsNoTracking().OrderBy(p => p.Code).ToListAsync(cancellationToken))
            .Select(p => Map(p, names.GetValueOrDefault(p.PointOfSaleId))).ToList();
    }

    /// <summary>Creates a printer (the sales point must exist) or edits one; a point may have several printers,
    /// one of them its default.</summary>
    public Task<Guid> SaveAsync(Guid? id, SaveFiscalPrinterRequest request, CancellationToken cancellationToken) =>
        _unitOfWork.ExecuteAsync(async ct =>
        {
            var points = await _points.GetAllAsync(ct);
            if (points.All(p => p.Id != request.PointOfSaleId))
                throw new DomainException("fiscal_point_unknown");

            if (_drivers.All(d => d.Name != request.Driver))
                throw new DomainException("fiscal_driver_unknown", request.Driver);

            FiscalPrinter printer;
            if (id is { } existing)
                printer = await _db.Printers.SingleOrDefaultAsync(p => p.Id == existing, ct)
                    ?? throw new NotFoundException(nameof(FiscalPrinter), existing);
            else
            {
                printer = new FiscalPrinter(request.Code, request.PointOfSaleId);

                // Code uniqueness is checked only on creation. An edit keeps the code it was
                // created with, because Update takes no code.
                if (await _db.Printers.AnyAsync(p => p.Code == printer.Code, ct))
                    throw new DomainException("fiscal_printer_code_taken", printer.Code);

                _db.Printers.Add(printer);
            }

            // Taken before Update so they still hold the printer's former point and flag. A point
            // change is detected by comparing them afterwards.
            var leftPoint = printer.PointOfSaleId;
            var wasDefault = printer.IsDefault;
            var others = await _db.Printers.Where(p => p.PointOfSaleId == request.PointOfSaleId && p.Id != printer.Id).ToListAsync(ct);
            // A point without a default printer takes this one as its default whether or not the flag was set.
            var isDefault = request.IsDefault || others.All(o => !o.IsDefault);

            // Existing defaults of the target point are cleared and saved first. The partial
            // unique index would reject the save if this printer became default while another
            // still was.
            if (isDefault && others.Any(o => o.IsDefault))
            {
                // The partial unique index allows no two defaults at once, so the ones standing go first.
                others.ForEach(o => o.SetDefault(false));
                await _db.SaveChangesAsync(ct);
            }

            printer.Update(request.Name, request.Driver, request.Host, request.Port, request.PointOfSaleId,
                request.IsActive, request.RegisterCash, request.VatLetters);
            printer.SetExtras(request.HasDrawer, request.OpenDrawer, request.PrintReturns);
            printer.SetDefault(isDefault);
            printer.SetPrintDiscounts(request.PrintDiscounts);

            // A default moved to another point leaves its old point another default, in the same save.
            if (wasDefault && leftPoint != printer.PointOfSaleId)
            {
                var standing = await _db.Printers
                    .Where(p => p.PointOfSaleId == leftPoint && p.Id != printer.Id).ToListAsync(ct);

                // The moved printer's change to non-default on the old point must be saved before
                // another printer there becomes default. Otherwise the index briefly sees two
                // defaults on the old point. When no printer is left there, the old point simply
                // has no default.
                if (Preferred(standing) is { } next)
                {
                    // A partial unique index forbids two defaults even for a moment.
                    await _db.SaveChangesAsync(ct);
                    next.SetDefault(true);
                }
            }

            return printer.Id;
        }, cancellationToken);

    /// <summary>What the printer says about itself — version, counters, and its VAT rates.</summary>
    public async Task<FiscalPrinterStatusDto> StatusAsync(Guid printerId, CancellationToken cancellationToken)
    {
        var printer = await PrinterAsync(printerId, cancellationToken);

        try { return await Driver(printer).StatusAsync(Endpoint(printer), cancellationToken); }
        catch (PosnetException ex) { return new FiscalPrinterStatusDto(false, Describe(ex), Array.Empty<decimal?>(), null); }
    }

    /// <summary>Connects to a printer that may not be saved yet and reads what it says about itself, so the
    /// address can be checked before it is written down. A failure is a result the form shows, not an error.</summary>
    public async Task<FiscalPrinterInfoDto> TestAsync(FiscalPrinterTestRequest request, CancellationToken cancellationToken)
    {
        // With several drivers of one name, the one registered last is used, the same rule as
        // Driver.
        var driver = _drivers.LastOrDefault(d => d.Name == request.Driver)
            ?? throw new DomainException("fiscal_driver_unknown", request.Driver);

        // Ports outside 1–65535 and a blank host are rejected before any connection.
        if (string.IsNullOrWhiteSpace(request.Host) || request.Port is < 1 or > 65535)
            throw new DomainException("fiscal_printer_port_invalid");

        var endpoint = new FiscalEndpoint(request.Host.Trim(), request.Port);

        FiscalPrinterInfoDto info;
        // A driver failure is returned to the form as a result with the message. Nothing is saved.
        try { info = await driver.InfoAsync(endpoint, _clock.GetUtcNow(), cancellationToken); }
        catch (PosnetException ex)
        {
            return new FiscalPrinterInfoDto(false, Describe(ex), null, Array.Empty<FiscalInfoItem>());
        }

        // Testing a saved printer doubles as taking its unique number, and noting a swapped device.
        if (request.PrinterId is { } printerId && info.UniqueNumber is { } unique)
            await _unitOfWork.ExecuteAsync(async ct =>
            {
                var printer = await _db.Printers.SingleOrDefaultAsync(p => p.Id == printerId, ct)
                    ?? throw new NotFoundException(nameof(FiscalPrinter), printerId);
                var earlier = printer.NoteUniqueNumber(unique);
                Replaced(printer, earlier, unique);
            }, cancellationToken);

        return info;
    }

    /// <summary>A changed unique number means a different printer — logged and noted in the system log.</summary>
    private void Replaced(FiscalPrinter printer, string? earlier, string unique)
    {
        // Nothing is logged when NoteUniqueNumber returned no earlier number, so a first reading
        // is silent.
        if (earlier is null) return;

        _logger.LogWarning("Fiscal printer {Printer}: unique number {Earlier} → {Unique}",
            printer.Code, earlier, unique);
        _log?.Write(new SystemLogEvent(SystemLogLevel.Warning, "fiscal.printer", "Log.fiscal.unique_changed",
            printer.Name, earlier, unique) { Link = "fiscal/printers" });
    }

    /// <summary>The printer of this sales point that prints a receipt for a document of that kind; null when none
    /// applies — an invoice gets a receipt only for a buyer without a tax number and when the settings ask for it.
    /// When <paramref name="chosen"/> names a printer of the point it is the one.</summary>
    public async Task<FiscalPrinter?> ReceiptPrinterAsync(SalesDocumentType type, string? customerTaxId,
        Guid? pointOfSaleId, CancellationToken cancellationToken, Guid? chosen = null)
    {
        // Only invoices and receipts get a fiscal receipt, and only with a known point.
        if (pointOfSaleId is not { } pointId || type is not (SalesDocumentType.Invoice or SalesDocumentType.Receipt))
            return null;

        if (type is SalesDocumentType.Invoice && (!string.IsNullOrWhiteSpace(customerTaxId) ||
            !(await _settings.GetAsync("fiscal", cancellationToken)).Flag("receipt_for_consumer_invoice", false)))
            return null;

        return await PointPrinterAsync(pointId, chosen, cancellationToken);
    }

    /// <summary>The active printer of this point, narrowed by <paramref name="which"/>; when
    /// <paramref name="chosen"/> names one of them it is the one, otherwise the default, then any.</summary>
    public async Task<FiscalPrinter?> PointPrinterAsync(Guid pointOfSaleId, Guid? chosen, CancellationToken cancellationToken,
        Func<FiscalPrinter, bool>? which = null)
    {
        var printers = (await _db.Printers.AsNoTracking()
            .Where(p => p.PointOfSaleId == pointOfSaleId && p.IsActive).ToListAsync(cancellationToken))
            .Where(which ?? (_ => true)).ToList();

        // A chosen id that is not an active printer of this point (after the filter) falls back to
        // the preferred printer. PrintDocumentAsync relies on that by comparing the id it gets
        // back.
        return printers.FirstOrDefault(p => p.Id == chosen) ?? Preferred(printers);
    }

    /// <summary>The printer a point uses by default: the one marked so, otherwise the first by code.</summary>
    public static FiscalPrinter? Preferred(IEnumerable<FiscalPrinter> printers) =>
        printers.OrderByDescending(p => p.IsDefault).ThenBy(p => p.Code, StringComparer.Ordinal).FirstOrDefault();

    /// <summary>The active printers of a point, default first, and whether an invoice without a tax number
    /// is printed as a receipt.</summary>
    public async Task<FiscalPointPrintersDto> PointPrintersAsync(Guid pointOfSaleId, CancellationToken cancellationToken)
    {
        var printers = (await _db.Printers.AsNoTracking()
                .Where(p => p.PointOfSaleId == pointOfSaleId && p.IsActive).ToListAsync(cancellationToken))
            .OrderByDescending(p => p.IsDefault).ThenBy(p => p.Code, StringComparer.Ordinal)
            .Select(p => new FiscalPointPrinterDto(p.Id, p.Name, p.IsDefault))
            .ToList();

        return new FiscalPointPrintersDto(printers, (await _settings.GetAsync("fiscal", cancellationToken))
            .Flag("receipt_for_consumer_invoice", false));
    }

    /// <summary>The printer an advance receipt should use, if any: that of the point where the money was taken,
    /// otherwise that of the order's point. A buyer with a tax number gets none.</summary>
    public async Task<FiscalPrinter?> AdvancePrinterAsync(string? customerTaxId, Guid? pointOfSaleId, Guid? orderPointOfSaleId,
        CancellationToken cancellationToken)
    {
        if (!string.IsNullOrWhiteSpace(customerTaxId)) return null;

        // The point where the money was taken comes first, then the order's point. OfType drops a
        // missing id.
        foreach (var point in new[] { pointOfSaleId, orderPointOfSaleId }.OfType<Guid>())
            if (await PointPrinterAsync(point, null, cancellationToken) is { } printer) return printer;

        return null;
    }

    public Task<Guid> EnqueueAdvanceAsync(Guid printerId, Guid paymentId, Guid orderId, string orderNumber,
        decimal amount, string? paymentMethod, CancellationToken cancellationToken) =>
        _unitOfWork.ExecuteAsync(async ct =>
        {
            // A worker retrying the same payment must not queue the receipt twice.
            if (await _db.Jobs.SingleOrDefaultAsync(j => j.DocumentId == paymentId && j.Kind == FiscalJobKind.AdvanceReceipt, ct)
                is { } existing)
                return existing.Id;

            var job = FiscalJob.Advance(printerId, paymentId, orderId, orderNumber, amount, paymentMethod,
                _user.UserName, _clock.GetUtcNow());
            _db.Jobs.Add(job);
            return job.Id;
        }, cancellationToken);

    /// <summary>The fiscal state of a payment's advance receipt.</summary>
    public async Task<FiscalJobDto?> AdvanceOfPaymentAsync(Guid paymentId, CancellationToken cancellationToken)
    {
        var job = await _db.Jobs.AsNoTracking().SingleOrDefaultAsync(j => j.DocumentId == paymentId && j.Kind == FiscalJobKind.AdvanceReceipt, cancellationToken);
        // The job's printer must exist, or SingleAsync throws.
        return job is null ? null : Map(job, (await _db.Printers.AsNoTracking().SingleAsync(p => p.Id == job.PrinterId, cancellationToken)).Name);
    }

    public Task<Guid> EnqueueReceiptAsync(Guid documentId, string? documentNumber, Guid printerId, CancellationToken cancellationToken) =>
        EnqueueAsync(printerId, FiscalJobKind.Receipt, documentId, documentNumber, null, cancellationToken);

    // --- Documents ---

    /// <summary>The fiscal state of a document: its receipt job and printer, or the printer that would take it;
    /// while it is not printed, the other printers of its point to choose from.</summary>
    public async Task<DocumentFiscalDto> ForDocumentAsync(Guid documentId, CancellationToken cancellationToken)
    {
        var job = await _db.Jobs.AsNoTracking()
            .SingleOrDefaultAsync(j => j.DocumentId == documentId && j.Kind == FiscalJobKind.Receipt, cancellationToken);

        var printer = job is null ? null : await _db.Printers.AsNoTracking()
            .SingleOrDefaultAsync(p => p.Id == job.PrinterId, cancellationToken);

        var pointId = printer?.PointOfSaleId;

        if (job is null && await _documents.GetAsync(documentId, cancellationToken) is { } document)
        {
            pointId = await PointIdAsync(document.PointOfSaleCode, cancellationToken);
            printer = await ReceiptPrinterAsync(document.Type, document.CustomerTaxId, pointId, cancellationToken);
        }

        IReadOnlyList<FiscalPointPrinterDto> printers = Array.Empty<FiscalPointPrinterDto>();

        // Alternatives are listed only while the receipt can still go elsewhere: no job yet, or
        // one pending or failed. A single printer is not offered as a choice.
        if (printer is not null && pointId is { } id &&
            job?.Status is null or FiscalJobStatus.Pending or FiscalJobStatus.Failed)
            printers = (await PointPrintersAsync(id, cancellationToken)).Printers;

        return new DocumentFiscalDto(job?.Id, job?.Status, job?.FiscalNumber, job?.LastError, printer?.Name,
            job is not null || printer is not null)
        {
            PrinterUniqueNumber = job?.PrinterUniqueNumber,
            PrinterId = printer?.Id,
            Printers = printers.Count > 1 ? printers : Array.Empty<FiscalPointPrinterDto>(),
            Uncertain = job is { CounterBefore: not null, Status: FiscalJobStatus.Failed }
        };
    }

    /// <summary>Prints a fiscal receipt for a document on its sales point's printer (idempotent — a job already
    /// queued is run again); <paramref name="printerId"/> picks another printer of the point.</summary>
    public async Task<DocumentFiscalDto> PrintDocumentAsync(Guid documentId, CancellationToken cancellationToken, Guid? printerId = null)
    {
        var job = await _db.Jobs.AsNoTracking()
            .SingleOrDefaultAsync(j => j.DocumentId == documentId && j.Kind == FiscalJobKind.Receipt, cancellationToken);
        var jobId = job?.Id;

        if (job is null)
        {
            var document = await _documents.GetAsync(documentId, cancellationToken)
                ?? throw new NotFoundException("SalesDocument", documentId);

            var pointId = await PointIdAsync(document.PointOfSaleCode, cancellationToken);

            var printer = await ReceiptPrinterAsync(document.Type, document.CustomerTaxId, pointId, cancellationToken, printerId)
                ?? throw new DomainException("fiscal_no_printer");

            // The resolved printer differs from the chosen one only when the choice was not an
            // active printer of the document's point.
            if (printerId is { } chosen && printer.Id != chosen)
                throw new DomainException("fiscal_printer_not_of_point");

            jobId = await EnqueueReceiptAsync(document.Id, document.Number, printer.Id, cancellationToken);
        }
        else if (printerId is { } other && other != job.PrinterId)
        {
            await _unitOfWork.ExecuteAsync(async ct =>
            {
                var current = await _db.Printers.AsNoTracking().SingleAsync(p => p.Id == job.PrinterId, ct);

                if (!await _db.Printers.AnyAsync(p => p.Id == other && p.IsActive && p.PointOfSaleId == current.PointOfSaleId, ct))
                    throw new DomainException("fiscal_printer_not_of_point");

                (await _db.Jobs.SingleAsync(j => j.Id == job.Id, ct)).MoveTo(other);
            }, cancellationToken);
        }

        // Set on every path that reaches here: by the existing job, by the new enqueue, or by the
        // move branch, which keeps the existing id.
        await RunAsync(jobId!.Value, cancellationToken);

        return await ForDocumentAsync(documentId, cancellationToken);
    }

    private async Task<Guid?> PointIdAsync(string pointOfSaleCode, CancellationToken cancellationToken) =>
        (await _points.GetAllAsync(cancellationToken)).FirstOrDefault(p => p.Code == pointOfSaleCode)?.Id;

    // --- Day report ---

    public async Task<FiscalJobDto> DailyReportAsync(Guid printerId, CancellationToken cancellationToken)
    {
        var printer = await PrinterAsync(printerId, cancellationToken);
        var enqueued = await EnqueueAsync(printer.Id, FiscalJobKind.DailyReport, null, null, null, cancellationToken);

        return await RunAsync(enqueued, cancellationToken);
    }

    // --- Cash movements ---

    public async Task<FiscalJobDto> CashAsync(Guid printerId, FiscalCashRequest request, CancellationToken cancellationToken)
    {
        // Zero and negative amounts are refused, and direction comes from In. Rounding keeps two
        // places with halves away from zero. Example: 10.005 becomes 10.01.
        if (request.Amount <= 0) throw new DomainException("fiscal_cash_amount");

        var printer = await PrinterAsync(printerId, cancellationToken);

        var enqueued = await EnqueueAsync(printer.Id, request.In ? FiscalJobKind.CashIn : FiscalJobKind.CashOut,
            null, null, Math.Round(request.Amount, 2, MidpointRounding.AwayFromZero), cancellationToken);

        return await RunAsync(enqueued, cancellationToken);
    }

    /// <summary>The till movement of an operation, queued at the printer (idempotent).</summary>
    public Task<Guid> EnqueueCashAsync(Guid printerId, Guid operationId, string operationNumber, bool cashIn,
        decimal amount, CancellationToken cancellationToken) =>
        EnqueueAsync(printerId, cashIn ? FiscalJobKind.CashIn : FiscalJobKind.CashOut,
            operationId, operationNumber, amount, cancellationToken);

    public async Task<IReadOnlyList<FiscalJobDto>> JobsAsync(Guid? printerId, CancellationToken cancellationToken)
    {
        var printers = (await _db.Printers.AsNoTracking().ToDictionaryAsync(p => p.Id, p => p.Name, cancellationToken));

        // Only the 200 newest jobs, optionally of one printer. A job whose printer is gone shows
        // "?".
        return (await _db.Jobs.AsNoTracking()
                .Where(j => printerId == null || j.PrinterId == printerId)
                .OrderByDescending(j => j.CreatedAt).Take(JobListLimit).ToListAsync(cancellationToken))
            .Select(j => Map(j, printers.GetValueOrDefault(j.PrinterId, "?"))).ToList();
    }

    /// <summary>Executes the job's command: claims it, sends through the driver, records the result.</summary>
    public async Task<FiscalJobDto> RunAsync(Guid jobId, CancellationToken cancellationToken)
    {
        // A job that cannot be claimed (already printed or underway) is only reported.
        var claimed = await _unitOfWork.ExecuteAsync(async ct =>
        {
            var tracked = await _db.Jobs.SingleOrDefaultAsync(j => j.Id == jobId, ct)
                ?? throw new NotFoundException(nameof(FiscalJob), jobId);

            return tracked.Start();
        }, cancellationToken);

        // Both paths end by reading the job fresh. An unclaimed job is returned as it stands, and
        // the caller sees its status rather than an error.
        if (claimed)
        {
            var job = await _db.Jobs.AsNoTracking().SingleAsync(j => j.Id == jobId, cancellationToken);
            var printer = await _db.Printers.AsNoTracking().SingleAsync(p => p.Id == job.PrinterId, cancellationToken);

            string? number = null;
            string? unique = null;
            string? error = null;

            try
            {
                (number, unique) = await PrintAsync(job, printer, cancellationToken);
            }
            catch (PosnetException ex) { error = Describe(ex); }
            catch (DomainException ex) { error = _localizer["Error." + ex.Code, ex.Arguments]; }

            if (error != null)
                _logger.LogWarning(
                    "Fiscal job {Job} ({Kind}) at {Printer} failed: {Error}",
                    job.Id, job.Kind, printer.Code, error);

            // The outcome is written in a separate unit of work from the claim. A failure is
            // stored on the job with the localized message, and success stores the number and
            // unique number together with the document's receipt flag.
            await _unitOfWork.ExecuteAsync(async ct =>
            {
                var tracked = await _db.Jobs.SingleAsync(j => j.Id == jobId, ct);

                if (error == null)
                {
                    tracked.Printed(number, _clock.GetUtcNow(), unique);

                    // The unique number the printer reported is noted on it; a changed one is logged.
                    if (unique != null)
                    {
                        var issuer = await _db.Printers.SingleAsync(p => p.Id == tracked.PrinterId, ct);
                        Replaced(issuer, issuer.NoteUniqueNumber(unique), unique);
                    }

                    // The sales document is told its fiscal number only for receipt jobs, and only
                    // when the printer returned a number.
                    if (tracked.Kind == FiscalJobKind.Receipt && tracked.DocumentId is { } documentId &&
                        number is not null && _flags is not null)
                        await _flags.RecordFiscalReceiptAsync(documentId, number, unique, ct);
                }
                else tracked.Failed(error);
            }, cancellationToken);

            // The printer's cash drawer opens after a printed job whose payment takes cash into the till.
            if (error == null && printer.OpenDrawer && await TakesCashAsync(job, cancellationToken))
                await OpenDrawerAsync(printer.Id, job.DocumentId, job.DocumentNumber, cancellationToken);
        }

        var result = await _db.Jobs.AsNoTracking().SingleAsync(j => j.Id == jobId, cancellationToken);
        var resultPrinter = await _db.Printers.AsNoTracking().SingleAsync(p => p.Id == result.PrinterId, cancellationToken);
        return Map(result, resultPrinter.Name);
    }

    /// <summary>Runs a job again; drawer openings are not retried.</summary>
    public async Task<FiscalJobDto> RetryAsync(Guid jobId, CancellationToken cancellationToken)
    {
        // Drawer jobs are refused here, so a failed opening is not repeated by a retry.
        if (await _db.Jobs.AnyAsync(j => j.Id == jobId && j.Kind == FiscalJobKind.OpenDrawer, cancellationToken))
            throw new DomainException("fiscal_drawer_retry");

        return await RunAsync(jobId, cancellationToken);
    }

    /// <summary>Jobs left running (the process went down halfway) — marked abandoned, to be retried.</summary>
    public Task<int> ReleaseAbandonedAsync(CancellationToken cancellationToken) =>
        _unitOfWork.ExecuteAsync(async ct =>
        {
            // Every job still Running is marked, whoever started it. The returned count is the
            // number marked, zero when none.
            var stuck = await _db.Jobs.Where(j => j.Status == FiscalJobStatus.Printing).ToListAsync(ct);

            stuck.ForEach(j => j.Abandoned());

            return stuck.Count;
        }, cancellationToken);

    // --- Internals ---

    private async Task<(string?, string?)> PrintAsync(FiscalJob job, FiscalPrinter printer, CancellationToken cancellationToken)
    {
        var driver = Driver(printer);
        var endpoint = Endpoint(printer);

        await EnsureTestPrintingAsync(printer, driver, endpoint, cancellationToken);

        switch (job.Kind)
        {
            case FiscalJobKind.DailyReport:
                await driver.DailyReportAsync(endpoint, _calendar.Today, cancellationToken);

                return (null, null);
            case FiscalJobKind.OpenDrawer:
                await driver.OpenDrawerAsync(endpoint, cancellationToken);

                return (null, null);
            case FiscalJobKind.ReturnSlip:
                // Return slip jobs are always queued with a document, so the id is present.
                var skipped = await driver.PrintFormAsync(endpoint, await ReturnSlipAsync(job.DocumentId!.Value, cancellationToken), cancellationToken);

                // A non-null result is the reason the printer left the QR code out. The slip
                // itself counts as printed.
                if (skipped != null)
                {
                    _logger.LogWarning("Fiscal printer {Printer}: the QR code was left out: {Reason}", printer.Code, skipped);
                    _log?.Write(new SystemLogEvent(SystemLogLevel.Warning, "fiscal.printer", "Log.fiscal.qr_skipped",
                        printer.Name, skipped) { Link = "fiscal/printers" });
                }

                return (null, null);
            case FiscalJobKind.CashIn:
            case FiscalJobKind.CashOut:
                // A cash job without an amount is sent as zero.
                await driver.CashAsync(endpoint, job.Amount.GetValueOrDefault(), job.Kind == FiscalJobKind.CashIn, cancellationToken);

                return (null, null);
        }

        // The receipt is built before the counter is read or anything is recorded. A build failure
        // (an unmapped VAT letter, a total mismatch, an unprinted advance) therefore leaves the
        // job without a CounterBefore and nothing sent.
        var receipt = job.Kind == FiscalJobKind.AdvanceReceipt
            ? await AdvanceReceiptAsync(job, printer, driver, endpoint, cancellationToken)
            : await ReceiptAsync(job.DocumentId!.Value, printer, driver, endpoint, cancellationToken);

        var counter = await driver.ReceiptCounterAsync(endpoint, cancellationToken);

        // A retry after an attempt that may have printed: when the printer's receipt counter has moved past every
        // receipt printed there since, this one went out already — its number is read back instead of printing twice.
        if (job.CounterBefore is { } before && counter > before)
        {
            var others = await _db.Jobs.AsNoTracking().CountAsync(j => j.PrinterId == printer.Id && j.Id != job.Id
                && (j.Kind == FiscalJobKind.Receipt || j.Kind == FiscalJobKind.AdvanceReceipt)
                && j.Status == FiscalJobStatus.Printed && j.CounterBefore >= before, cancellationToken);

            if (counter >= before + 1 + others)
            {
                var status = await driver.StatusAsync(endpoint, cancellationToken);
                var last = status.LastReceiptNumber?.ToString(System.Globalization.CultureInfo.InvariantCulture);

                return (last, await driver.UniqueNumberAsync(endpoint, cancellationToken));
            }
        }

        // Recorded before the printer is touched — a connection that dies now cannot leave the job
        // without the marker a retry needs to avoid printing the receipt twice.
        await _unitOfWork.ExecuteAsync(async ct =>
        {
            var tracked = await _db.Jobs.SingleAsync(j => j.Id == job.Id, ct);

            tracked.Sending(counter);

            // An advance keeps its lines, so the final receipt can settle them per VAT letter.
            if (job.Kind == FiscalJobKind.AdvanceReceipt)
                tracked.KeepLines(JsonSerializer.Serialize(receipt.Lines));
        }, cancellationToken);

        var result = await driver.PrintReceiptAsync(endpoint, receipt, cancellationToken);

        return (result.FiscalNumber ?? result.Number?.ToString(System.Globalization.CultureInfo.InvariantCulture), result.UniqueNumber);
    }

    private async Task<FiscalReceipt> ReceiptAsync(Guid documentId, FiscalPrinter printer, IFiscalDriver driver,
        FiscalEndpoint endpoint, CancellationToken cancellationToken)
    {
        var document = await _documents.GetAsync(documentId, cancellationToken)
            ?? throw new NotFoundException("SalesDocument", documentId);

        var vatRates = await _referenceData.VatRatesByCodeAsync(cancellationToken);
        var letters = printer.Letters();

        IReadOnlyList<decimal?>? statusRates = null;

        var lines = new List<FiscalLine>();

        foreach (var line in document.Lines)
        {
            var code = DictionaryRules.VatCodeOf(line.VatCode, line.VatRate);

            // A rate without a mapped letter goes to the printer's own letter of the same rate.
            if (!letters.TryGetValue(code, out var letter))
            {
                statusRates ??= (await driver.StatusAsync(endpoint, cancellationToken)).VatRates;
                letter = Letter(vatRates.GetValueOrDefault(code), line.VatRate, statusRates)
                    ?? throw new DomainException("fiscal_vat_unmapped", code);
            }

            // Without discount printing, the price is the line's gross price and the discount is
            // zero. When Discounted finds nothing to print, the gross price is used too.
            var (listPrice, discount) = printer.PrintDiscounts
                ? Discounted(line.ListPrice, line.DiscountPercent, line.Quantity, line.VatRate, line.GrossValue, document.PriceBasis)
                : (line.GrossPrice, 0m);

            lines.Add(new FiscalLine(line.ProductName, line.Quantity, discount > 0 ? listPrice : line.GrossPrice,
                line.GrossValue, letter) { Discount = discount });
        }

        // Decimal equality with no tolerance. One cent of difference between the printed lines and
        // the document total stops the receipt with the document's number.
        if (lines.Sum(l => l.Total) != document.GrossTotal)
            throw new DomainException("fiscal_receipt_total", document.Number);

        var settled = await AdvancesToSettleAsync(document, lines, cancellationToken);

        var method = document.PaymentMethod;
        PaymentKind? kind = method is null ? null
            : (await _referenceData.GetPaymentMethodsAsync(cancellationToken)).FirstOrDefault(m => m.Code == method)?.Kind;

        // Only letters and digits are kept. Example: "12-34 56" becomes "123456". A number with
        // none of them is sent as no tax id.
        var taxId = new string((document.CustomerTaxId ?? "").Where(char.IsLetterOrDigit).ToArray());

        // The amount due is the document total less the advances already fiscalized. Example: a
        // total of 200.00 with 50.00 of advances is paid as 150.00.
        return new FiscalReceipt(lines, document.GrossTotal - settled.Sum(a => a.Amount), PaymentType(kind),
            taxId.Length == 0 ? null : taxId)
        { Advances = settled };
    }

    /// <summary>The advances to settle on a document about to be printed: what the order's advance receipts took
    /// per VAT letter, never more than the document's lines of that letter. An advance not printed yet stops it.</summary>
    private async Task<IReadOnlyList<FiscalAdvance>> AdvancesToSettleAsync(SalesDocumentDetailDto document,
        IReadOnlyList<FiscalLine> lines, CancellationToken cancellationToken)
    {
        if (document.OrderId is not { } orderId) return Array.Empty<FiscalAdvance>();

        var advances = await _db.Jobs.AsNoTracking()
            .Where(j => j.Kind == FiscalJobKind.AdvanceReceipt && j.OrderId == orderId).ToListAsync(cancellationToken);

        // Any advance job of the order that is not Printed, failed or still queued, blocks the
        // final receipt. Its number is given, or the document's if it has none.
        if (advances.FirstOrDefault(j => j.Status != FiscalJobStatus.Printed) is { } unprinted)
            throw new DomainException("fiscal_advance_pending", unprinted.DocumentNumber ?? document.Number);

        var settled = new List<FiscalAdvance>();

        // Advance lines come from the JSON kept by KeepLines. A job without lines counts as none.
        // Grouping is by VAT letter.
        foreach (var letter in advances
                     .SelectMany(j => JsonSerializer.Deserialize<List<FiscalLine>>(j.Lines ?? "[]") ?? new List<FiscalLine>())
                     .GroupBy(l => l.Vat))
        {
            var advanced = letter.Sum(l => l.Total);
            var printed = lines.Where(l => l.Vat == letter.Key).Sum(l => l.Total);

            // Example: 50.00 advanced at a letter and 120.00 printed at it settles (letter, 50.00,
            // 120.00). Advancing 130.00 against 120.00 stops the receipt.
            if (advanced > printed) throw new DomainException("fiscal_advance_exceeds", document.Number);
            settled.Add(new(letter.Key, advanced, printed));
        }

        return settled;
    }

    /// <summary>The receipt of a paid advance: one line per VAT part of the order's advance, settled with the
    /// payment method. The parts are computed for the day the job was queued.</summary>
    private async Task<FiscalReceipt> AdvanceReceiptAsync(FiscalJob job, FiscalPrinter printer, IFiscalDriver driver,
        FiscalEndpoint endpoint, CancellationToken cancellationToken)
    {
        if (_advances is null || job.OrderId is not { } orderId || job.Amount is not { } amount)
            throw new DomainException("fiscal_advance_unavailable");

        // The day is taken from the job's creation time in the business zone. A retry on a later
        // day therefore splits the advance by the same day's VAT parts.
        var day = DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(job.CreatedAt, _calendar.Zone).DateTime);
        var preview = await _advances.PreviewAsync(orderId, amount, day, cancellationToken);
        var vatRates = await _referenceData.VatRatesByCodeAsync(cancellationToken);
        var letters = printer.Letters();

        IReadOnlyList<decimal?>? statusRates = null;

        var name = "Zaliczka zam. " + preview.OrderNumber;

        var lines = new List<FiscalLine>();

        foreach (var part in preview.Parts)
        {
            var code = DictionaryRules.VatCodeOf(part.VatCode, part.VatRate);

            if (!letters.TryGetValue(code, out var letter))
            {
                statusRates ??= (await driver.StatusAsync(endpoint, cancellationToken)).VatRates;
                letter = Letter(vatRates.GetValueOrDefault(code), part.VatRate, statusRates)
                    ?? throw new DomainException("fiscal_vat_unmapped", code);
            }

            lines.Add(new FiscalLine(name, 1m, part.Gross, part.Gross, letter));
        }

        var method = job.PaymentMethod;
        PaymentKind? kind = method is null ? null
            : (await _referenceData.GetPaymentMethodsAsync(cancellationToken)).FirstOrDefault(m => m.Code == method)?.Kind;

        // An advance receipt always carries no tax id, since AdvancePrinterAsync gives no printer
        // to buyers with one.
        return new FiscalReceipt(lines, lines.Sum(l => l.Total), PaymentType(kind), null);
    }

    /// <summary>The cash drawers the user may open by hand — the active printers of the user's sales points
    /// with a cash drawer, ordered by code.</summary>
    public async Task<IReadOnlyList<FiscalDrawerDto>> DrawersAsync(CancellationToken cancellationToken)
    {
        // A user without an id gets no drawers. OpenDrawerByHandAsync then refuses any printer
        // unless anyPoint.
        var mine = _user.UserId is { } id ? await _points.GetIdsForUserAsync(id, cancellationToken) : Array.Empty<Guid>();

        var points = (await _points.GetAllAsync(cancellationToken)).ToDictionary(p => p.Id, p => p.Name);

        return (await _db.Printers.AsNoTracking()
                .Where(p => p.IsActive && p.HasDrawer && mine.Contains(p.PointOfSaleId))
                .OrderBy(p => p.Code).ToListAsync(cancellationToken))
            .Select(p => new FiscalDrawerDto(p.Id, p.Name, points.GetValueOrDefault(p.PointOfSaleId))).ToList();
    }

    /// <summary>Opens the cash drawer by hand — printers with a drawer, of the user's sales points unless
    /// <paramref name="anyPoint"/>, and a line in the audit log.</summary>
    public async Task<FiscalJobDto> OpenDrawerByHandAsync(Guid printerId, bool anyPoint, CancellationToken cancellationToken)
    {
        var printer = await PrinterAsync(printerId, cancellationToken);

        if (!printer.HasDrawer) throw new DomainException("fiscal_drawer_none", printer.Name);

        if (!anyPoint && (await DrawersAsync(cancellationToken)).All(d => d.PrinterId != printerId))
            throw new DomainException("fiscal_drawer_point", printer.Name);

        // The audit line is written before the drawer job runs, so it appears even when the
        // opening fails.
        _log?.Write(SystemLogEvent.Audit("fiscal.drawer", "Log.fiscal.drawer", printer.Name, _user.UserName ?? ""));

        return await OpenDrawerAsync(printerId, null, null, cancellationToken);
    }

    /// <summary>Opens a printer's cash drawer as a job (after a receipt, or on request).</summary>
    public async Task<FiscalJobDto> OpenDrawerAsync(Guid printerId, Guid? documentId, string? documentNumber, CancellationToken cancellationToken)
    {
        var enqueued = await EnqueueAsync(printerId, FiscalJobKind.OpenDrawer, documentId, documentNumber, null, cancellationToken);

        return await RunAsync(enqueued, cancellationToken);
    }

    /// <summary>Whether the job's payment puts cash into the till: cash movements do, advances and receipts
    /// by their payment method.</summary>
    private async Task<bool> TakesCashAsync(FiscalJob job, CancellationToken cancellationToken)
    {
        // Cash in and cash out both resolve to the "Cash" code. Receipts use their document's
        // method, and advances use the method stored on the job. Other kinds look up the
        // "Transfer" code. The result is cash only if the reference data gives that code the cash
        // kind.
        var method = job.Kind switch
        {
            FiscalJobKind.CashIn or FiscalJobKind.CashOut => "Cash",
            FiscalJobKind.AdvanceReceipt => job.PaymentMethod,
            FiscalJobKind.Receipt => (await _documents.GetAsync(job.DocumentId!.Value, cancellationToken))?.PaymentMethod,
            _ => "Transfer"
        };

        return method is not null
            && (await _referenceData.GetPaymentMethodsAsync(cancellationToken))
                .FirstOrDefault(m => m.Code == method) is { Kind: PaymentKind.Cash };
    }

    // --- Return slips ---

    /// <summary>The printer of a point that prints return slips for a document of that kind; null for other kinds.</summary>
    public async Task<FiscalPrinter?> ReturnPrinterAsync(SalesDocumentType type, Guid? pointOfSaleId, CancellationToken cancellationToken) =>
        type == SalesDocumentType.ReceiptReturn && pointOfSaleId is { } pointId
            ? await PointPrinterAsync(pointId, null, cancellationToken)
            : null;

    private async Task<FiscalPrinter?> ReturnPrinterAsync(SalesDocumentDetailDto document, CancellationToken cancellationToken) =>
        await ReturnPrinterAsync(document.Type, await PointIdAsync(document.PointOfSaleCode, cancellationToken), cancellationToken);

    /// <summary>The state of a document's return slip and the printer that takes it.</summary>
    public async Task<DocumentFiscalDto> ReturnSlipStateAsync(Guid documentId, CancellationToken cancellationToken)
    {
        var job = await _db.Jobs.AsNoTracking()
            .SingleOrDefaultAsync(j => j.DocumentId == documentId && j.Kind == FiscalJobKind.ReturnSlip, cancellationToken);
        var document = await _documents.GetAsync(documentId, cancellationToken)
            ?? throw new NotFoundException("SalesDocument", documentId);
        var printer = await ReturnPrinterAsync(document, cancellationToken);

        return new DocumentFiscalDto(job?.Id, job?.Status, null, job?.LastError, printer?.Name,
            job is not null || printer is not null);
    }

    /// <summary>Prints a document's return slip — again each time it is asked for.</summary>
    public async Task<DocumentFiscalDto> PrintReturnSlipAsync(Guid documentId, CancellationToken cancellationToken)
    {
        var document = await _documents.GetAsync(documentId, cancellationToken)
            ?? throw new NotFoundException("SalesDocument", documentId);
        var printer = await ReturnPrinterAsync(document, cancellationToken)
            ?? throw new DomainException("fiscal_no_printer");

        var id = await EnqueueReturnSlipAsync(document.Id, document.Number, printer.Id, cancellationToken);

        // EnqueueAsync returns the document's existing slip job. Again puts that job back so
        // RunAsync can claim it, which makes every request print a new slip.
        await _unitOfWork.ExecuteAsync(async ct =>
            (await _db.Jobs.SingleAsync(j => j.Id == id, ct)).Again(), cancellationToken);

        await RunAsync(id, cancellationToken);

        return await ReturnSlipStateAsync(documentId, cancellationToken);
    }

    public Task<Guid> EnqueueReturnSlipAsync(Guid documentId, string? documentNumber, Guid printerId, CancellationToken cancellationToken) =>
        EnqueueAsync(printerId, FiscalJobKind.ReturnSlip, documentId, documentNumber, null, cancellationToken);

    /// <summary>
    /// Only document-bound jobs are deduplicated: one job per document and kind. Reports and cash
    /// movements by hand pass no document id and always queue a new job. SingleOrDefault throws if
    /// two jobs for the same document and kind already exist.
    /// </summary>
    private Task<Guid> EnqueueAsync(Guid printerId, FiscalJobKind kind, Guid? documentId, string? documentNumber,
        decimal? amount, CancellationToken cancellationToken) =>
        _unitOfWork.ExecuteAsync(async ct =>
        {
            // The same document asked again (a double tap, another screen) keeps its one job.
            if (documentId is { } id && await _db.Jobs.SingleOrDefaultAsync(j => j.DocumentId == id && j.Kind == kind, ct)
                    is { } existing)
                return existing.Id;

            var job = new FiscalJob(printerId, kind, documentId, documentNumber, amount, _user.UserName, _clock.GetUtcNow());
            _db.Jobs.Add(job);

            return job.Id;
        }, cancellationToken);

    private async Task<FiscalPrinter> PrinterAsync(Guid id, CancellationToken cancellationToken) =>
        await _db.Printers.AsNoTracking().SingleOrDefaultAsync(p => p.Id == id, cancellationToken)
            ?? throw new NotFoundException(nameof(FiscalPrinter), id);

    private IFiscalDriver Driver(FiscalPrinter printer) =>
        _drivers.LastOrDefault(d => d.Name == printer.Driver)
        ?? throw new DomainException("fiscal_driver_unknown", printer.Driver);

    private static FiscalEndpoint Endpoint(FiscalPrinter printer) => new(printer.Host, printer.Port);

    /// <summary>Against a test database only the configured simulator or a printer outside fiscal mode may print;
    /// a printer that cannot say which mode it is in is refused too.</summary>
    private async Task EnsureTestPrintingAsync(FiscalPrinter printer, IFiscalDriver driver,
        FiscalEndpoint endpoint, CancellationToken cancellationToken)
    {
        // Runs before every kind of job, reports and drawer openings included. Without a database
        // service, IsTest is not true and nothing is checked.
        if (_database?.IsTest != true || IsSimulator(printer.Host, printer.Port)) return;

        // A null mode means the printer could not say, and on a test database that is refused the
        // same as fiscal mode.
        if (await driver.FiscalModeAsync(endpoint, cancellationToken) is { } fiscal)
        {
            if (fiscal) throw new DomainException("test_database_fiscal_blocked", printer.Name);
        }
        else throw new DomainException("test_database_fiscal_unknown", printer.Name);
    }

    /// <summary>The configured simulator port (Fiscal:SimulatorPort) on a local host.</summary>
    private bool IsSimulator(string host, int printerPort) =>
        _configuration?.GetValue<int?>("Fiscal:SimulatorPort") is { } port && port > 0
        && printerPort == port && host.Trim().ToLowerInvariant() is "localhost" or "127.0.0.1" or "::1";

    /// <summary>
    /// Code -2 is described with the connection message and its detail, and -1 with the frame
    /// message. Other codes use their own localized text with the code appended, or a generic text
    /// carrying the code.
    /// </summary>
    private string Describe(PosnetException ex) => ex.Code switch
    {
        -2 => _localizer["Fiscal.Error.Connection", ex.Detail ?? ""].Value,
        -1 => _localizer["Fiscal.Error.Frame"].Value,
        _ => _localizer["Fiscal.Error." + ex.Code] is { ResourceNotFound: false } found
            ? $"{found.Value} ({ex.Code})"
            : _localizer["Fiscal.Error.Printer", ex.Code].Value
    };

    private static FiscalPrinterDto Map(FiscalPrinter p, string? pointName) => new(p.Id, p.Code, p.Name, p.Driver, p.Host, p.Port,
        p.PointOfSaleId, pointName, p.IsActive, p.RegisterCash, p.Letters())
    {
        UniqueNumber = p.UniqueNumber,
        HasDrawer = p.HasDrawer,
        OpenDrawer = p.OpenDrawer,
        PrintReturns = p.PrintReturns,
        IsDefault = p.IsDefault,
        PrintDiscounts = p.PrintDiscounts
    };

    private static FiscalJobDto Map(FiscalJob j, string printerName) => new(j.Id, j.PrinterId, printerName, j.Kind,
        j.Status, j.DocumentId, j.DocumentNumber, j.Amount, j.FiscalNumber, j.Attempts, j.LastError, j.CreatedAt, j.PrintedAt)
    { PrinterUniqueNumber = j.PrinterUniqueNumber, CreatedBy = j.CreatedBy };

    /// <summary>The body of a return slip: header, the lines refunded, the refund, the reason, the
    /// original fiscal number — with the configured QR code.</summary>
    private async Task<FiscalForm> ReturnSlipAsync(Guid documentId, CancellationToken cancellationToken)
    {
        var document = await _documents.GetAsync(documentId, cancellationToken)
            ?? throw new NotFoundException("SalesDocument", documentId);

        var culture = System.Globalization.CultureInfo.GetCultureInfo("pl-PL");
        var issued = TimeZoneInfo.ConvertTime(document.IssuedAt, _calendar.Zone);

        var method = document.PaymentMethod is { } code
            ? (await _referenceData.GetPaymentMethodsAsync(cancellationToken)).FirstOrDefault(m => m.Code == code) : null;

        var lines = new List<FiscalFormLine>
        {
            new("Zwrot nr: " + document.Number, FiscalFormStyle.Bold),
            new("Data: " + issued.ToString("dd.MM.yyyy HH:mm", culture), FiscalFormStyle.Normal)
        };

        if (document.Correction is { } origin)
            lines.Add(new("Do paragonu: " + origin.OriginalNumber, FiscalFormStyle.Normal));

        if (document.CorrectedFiscalNumber is { Length: > 0 } fiscal)
            lines.Add(new("Nr paragonu fiskalnego: " + fiscal, FiscalFormStyle.Normal));

        lines.Add(new("", FiscalFormStyle.Separator));

        // Lines with neither quantity nor value are left off. Amounts are printed without their
        // sign.
        foreach (var line in document.Lines.Where(l => l.Quantity != 0 || l.GrossValue != 0))
        {
            lines.AddRange(Wrap(line.ProductName).Select(t => new FiscalFormLine(t, FiscalFormStyle.Normal)));

            var qty = Math.Abs(line.Quantity).ToString("0.####", culture) + " x " + line.GrossPrice.ToString("N2", culture);
            lines.Add(new(Sides(qty, Math.Abs(line.GrossValue).ToString("N2", culture)), FiscalFormStyle.Normal));
        }

        lines.Add(new("", FiscalFormStyle.Separator));
        lines.Add(new(Sides("DO ZWROTU:", Math.Abs(document.GrossTotal).ToString("N2", culture) + " PLN"), FiscalFormStyle.Bold));

        if (method is not null)
            lines.Add(new("Forma zwrotu: " + (method.Names.GetValueOrDefault("pl") ?? method.Code), FiscalFormStyle.Normal));

        if (document.Correction?.ReasonText is { Length: > 0 } reason)
            lines.AddRange(Wrap("Przyczyna: " + reason).Select(t => new FiscalFormLine(t, FiscalFormStyle.Normal)));

        if (document.Correction?.PersonName is { Length: > 0 } person)
            lines.Add(new("Odbiorca: " + person, FiscalFormStyle.Normal));

        lines.AddRange([
            new("", FiscalFormStyle.Blank),
            new("", FiscalFormStyle.Blank),
            new(Sides("Podpis klienta:", "...................."), FiscalFormStyle.Normal),
            new("", FiscalFormStyle.Blank),
            new(Sides("Podpis sprzedawcy:", "...................."), FiscalFormStyle.Normal)]);

        return new FiscalForm("POTWIERDZENIE ZWROTU TOWARU", lines, await QrAsync(document, cancellationToken));
    }

    private async Task<string?> QrAsync(SalesDocumentDetailDto document, CancellationToken cancellationToken)
    {
        var settings = await _settings.GetAsync("fiscal", cancellationToken);

        if (!settings.Flag("form_qr", false)) return null;

        var template = settings.Text("form_qr_template");

        // Placeholders match case-insensitively. An empty template prints the document number
        // alone, and missing values become empty text.
        return (template is { Length: > 0 } ? template : "{numer}")
            .Replace("{numer}", document.Number, StringComparison.OrdinalIgnoreCase)
            .Replace("{data}", TimeZoneInfo.ConvertTime(document.IssuedAt, _calendar.Zone)
                .ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase)
            .Replace("{kwota}", Math.Abs(document.GrossTotal).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase)
            .Replace("{paragon}", document.Correction?.OriginalNumber ?? "", StringComparison.OrdinalIgnoreCase)
            .Replace("{nr_fiskalny}", document.CorrectedFiscalNumber ?? "", StringComparison.OrdinalIgnoreCase)
            .Trim();
    }

    /// <summary>A line with its two ends pushed to both ends of the printer's 40 columns.</summary>
    public static string Sides(string left, string right)
    {
        const int width = PosnetDriver.FormWidth;
        // Example: right "12,50" leaves 34 columns, and the left is cut or padded to 35 for a
        // 40-character line. A right part longer than 39 cuts the left to nothing, and the line
        // runs past 40.
        var space = width - right.Length - 1;

        return (left.Length > space ? left[..Math.Max(0, space)] : left).PadRight(Math.Max(0, space) + 1) + right;
    }

    public static IReadOnlyList<string> Wrap(string text)
    {
        var lines = new List<string>();
        var line = "";

        foreach (var word in text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
        {
            // A word longer than the printer's width is broken up.
            var rest = word;
            // Closes the current line when the next word does not fit after a space. It runs at
            // most once per word.
            while (line.Length > 0 && line.Length + 1 + rest.Length > PosnetDriver.FormWidth)
            {
                lines.Add(line);
                line = "";
            }

            // Example: a 95-character word gives lines of 40 and 40, and the last 15 stay open for
            // the next word.
            while (rest.Length > PosnetDriver.FormWidth)
            {
                lines.Add(rest[..PosnetDriver.FormWidth]);
                rest = rest[PosnetDriver.FormWidth..];
            }

            line = line.Length == 0 ? rest : line + " " + rest;
        }

        if (line.Length > 0) lines.Add(line);

        return lines;
    }

    /// <summary>The gross list price and the discount of a discounted line, for printers that print discounts;
    /// zeros when the line carries no discount to print.</summary>
    public static (decimal ListPrice, decimal Discount) Discounted(decimal listPrice, decimal discountPercent, decimal quantity,
        decimal vatRate, decimal grossValue, PriceBasis basis)
    {
        // Example: net basis, list 10.00 at 23% gives 12.30 gross. Times 3 that is 36.90, and a
        // line value of 33.21 leaves a 3.69 discount. A non-positive input gives zeros.
        if (discountPercent <= 0 || listPrice <= 0 || quantity <= 0 || grossValue <= 0) return (0, 0);

        var grossPrice = basis == PriceBasis.Gross
            ? listPrice
            : Math.Round(listPrice * (1 + vatRate / 100), 2, MidpointRounding.AwayFromZero);
        var full = Math.Round(grossPrice * quantity, 2, MidpointRounding.AwayFromZero);
        var discount = full - grossValue;

        // A discount that is not positive or would consume the whole value returns zeros, and the
        // line is printed at its gross price.
        return discount > 0 && discount < full ? (grossPrice, discount) : (0, 0);
    }

    /// <summary>The printer's payment form of a payment kind.</summary>
    private static int PaymentType(PaymentKind? kind) => kind switch
    {
        PaymentKind.Cheque => 2,
        PaymentKind.Transfer => 8,
        PaymentKind.Card => 6,
        _ => 0
    };

    /// <summary>The index of the printer's VAT rate that matches a rate: exempt rates sit at 100, zero rates
    /// at 0; a rate outside VAT has none.</summary>
    public static int? Letter(VatRateDto? rate, decimal value, IReadOnlyList<decimal?> printerRates)
    {
        // Example: printer rates [23, 8, 5, 0, 100] put exempt at index 4 and zero rates at 3. A
        // missing rate matches by its numeric value.
        decimal? wanted = rate?.Kind switch
        {
            VatRateKind.Exempt => 100m,
            VatRateKind.Domestic0 or VatRateKind.Export0 or VatRateKind.IntraCommunity0 => 0m,
            VatRateKind.NotSubjectAbroad or VatRateKind.ReverseCharge or VatRateKind.NotSubjectArt100 => null,
            _ => value
        };

        // Kinds outside VAT never get a letter, so their lines stop the receipt.
        if (wanted is null) return null;

        for (var i = 0; i < printerRates.Count; i++)
            if (printerRates[i] == wanted) return i;

        return null;
    }
}
