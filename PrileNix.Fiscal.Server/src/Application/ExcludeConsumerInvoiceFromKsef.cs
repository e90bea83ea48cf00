using System.Globalization;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using PrileNix.Contracts.Server;
using PrileNix.Fiscal.Contracts;
using PrileNix.Fiscal.Server.Domain;
using PrileNix.Fiscal.Server.Infrastructure;
using PrileNix.Sales.Contracts;

namespace PrileNix.Fiscal.Server.Application;

/// <summary>
/// KSeF ("Nie wysyłaj faktur ze sprzedaży detalicznej") — a consumer sales invoice
/// issued on a cash register with a receipt printer is a till receipt, not a B2B
/// invoice: it leaves the e-invoice outbox. Runs synchronously inside the issue and
/// only when the register has a receipt printer: a register without a printer books
/// real invoices, so it keeps KSeF too.
/// </summary>
internal sealed class ExcludeConsumerInvoiceFromKsef(FiscalService fiscal, ISalesDocumentFlags flags)
    : IDomainEventHandler<SalesDocumentIssuedEvent>
{
    public async Task HandleAsync(SalesDocumentIssuedEvent issued, CancellationToken cancellationToken)
    {
        // Only numbered invoices that were not imported can leave KSeF.
        if (issued.Type is not SalesDocumentType.Invoice
            || issued.Imported) return;
        // With no receipt printer resolved for this type, buyer and point, the invoice stays in
        // KSeF.
        if (await fiscal.ReceiptPrinterAsync(issued.Type, issued.CustomerTaxId, issued.PointOfSaleId, cancellationToken)
            is null) return;
        await flags.MarkToReceiptAsync(issued.DocumentId, cancellationToken);
    }
}

/// <summary>
/// A sales document issued on a cash register with a receipt printer queues its
/// fiscal receipt there and prints it. The event fires after the issuing
/// transaction, so a flaky device doesn't undo a committed sale — the job waits
/// in the queue.
/// </summary>
internal sealed class PrintReceiptOfIssuedDocument(FiscalService fiscal)
    : IPostCommitEventHandler<SalesDocumentIssuedEvent>
{
    public async Task HandleAsync(SalesDocumentIssuedEvent issued, CancellationToken cancellationToken)
    {
        FiscalPrinter? printer = null;
        // Imported documents never print, so the printer stays null for them.
        if (!issued.Imported)
        {
            // Only this lookup passes the issue's ReceiptPrinterId along.
            printer = await fiscal.ReceiptPrinterAsync(issued.Type, issued.CustomerTaxId, issued.PointOfSaleId,
                cancellationToken, issued.ReceiptPrinterId);
        }
        if (printer is null) return;

        var jobId = await fiscal.EnqueueReceiptAsync(issued.DocumentId, issued.Number, printer.Id, cancellationToken);
        await fiscal.RunAsync(jobId, cancellationToken);
    }
}

/// <summary>
/// A finance-operation cash booking (change, opening float, deposit) prints on its
/// point's cash register printer the moment it commits. Sale documents print their
/// own fiscal slips (PrintReceiptOfIssuedDocument) and are left out here.
/// </summary>
internal sealed class RecordCashAtPrinter(
    FiscalService fiscal, ISalesDocumentReader documents, IPointOfSaleDirectory points, ISalesOrderLookup orders)
    : IPostCommitEventHandler<Finance.Contracts.CashOperationRecordedEvent>
{
    public async Task HandleAsync(Finance.Contracts.CashOperationRecordedEvent operation, CancellationToken cancellationToken)
    {
        // An operation without a point of sale never reaches a printer.
        if (operation.PointOfSaleId is not { } pointId) return;
        // a non-fiscal point's cash booking stays out of the printer queue
        var printer = await fiscal.PointPrinterAsync(pointId, null, cancellationToken,
            p => p.RegisterCash || p.OpenDrawer);
        if (printer is null) return;

        // a payment for a sales document whose register prints its receipt is left to that receipt
        if (operation.SourceDocumentId is { } documentId
            && await documents.GetAsync(documentId, cancellationToken) is { } document)
        {
            // The document carries a point code rather than an id, so all points are matched by
            // code. If none matches, null is passed as the point.
            var documentPoint = (await points.GetAllAsync(cancellationToken)).FirstOrDefault(p => p.Code == document.PointOfSaleCode);
            if (await fiscal.ReceiptPrinterAsync(document.Type, document.CustomerTaxId, documentPoint?.Id,
                cancellationToken) is not null) return;
        }

        // an income on an order that prints its own advance slip is left to that slip
        if (operation.Income
            && operation.SourceDocumentId is { } orderId
            && await orders.GetAsync(orderId, cancellationToken) is { } order
            && await fiscal.AdvancePrinterAsync(order.CustomerTaxId, pointId, order.PointOfSaleId,
                cancellationToken) is not null) return;

        // A drawer-only printer just opens the drawer, and no job is queued.
        if (!printer.RegisterCash)
        {
            // the device only moves the drawer, no slip — "szuflada — otwieranie"
            await fiscal.OpenDrawerAsync(printer.Id, operation.OperationId, operation.Number, cancellationToken);
            return;
        }

        var jobId = await fiscal.EnqueueCashAsync(printer.Id, operation.OperationId, operation.Number,
            operation.Income, operation.Amount, cancellationToken);
        await fiscal.RunAsync(jobId, cancellationToken);
    }
}

/// <summary>
/// A document issued with printing on prints its fiscal return slip on the printer
/// its point resolves to, when that printer prints returns.
/// </summary>
internal sealed class PrintReturnSlip(FiscalService fiscal) : IPostCommitEventHandler<SalesDocumentIssuedEvent>
{
    public async Task HandleAsync(SalesDocumentIssuedEvent issued, CancellationToken cancellationToken)
    {
        // Imported documents and ones issued without printing get no return slip.
        if (issued.Imported || issued.WithoutPrint) return;
        var printer = await fiscal.ReturnPrinterAsync(issued.Type, issued.PointOfSaleId, cancellationToken);
        // A printer that resolves but has PrintReturns off prints nothing.
        if (printer is null || !printer.PrintReturns) return;

        var jobId = await fiscal.EnqueueReturnSlipAsync(issued.DocumentId, issued.Number, printer.Id, cancellationToken);
        await fiscal.RunAsync(jobId, cancellationToken);
    }
}

/// <summary>
/// An advance payment on a sale order prints its own fiscal advance slip on the
/// printer resolved for the payment's and the order's points.
/// </summary>
internal sealed class PrintAdvanceReceipt(FiscalService fiscal) : IPostCommitEventHandler<Finance.Contracts.OrderPaymentReceivedEvent>
{
    public async Task HandleAsync(Finance.Contracts.OrderPaymentReceivedEvent payment, CancellationToken cancellationToken)
    {
        var printer = await fiscal.AdvancePrinterAsync(payment.CustomerTaxId, payment.PointOfSaleId,
            payment.OrderPointOfSaleId, cancellationToken);
        if (printer is null) return;
        var jobId = await fiscal.EnqueueAdvanceAsync(printer.Id, payment.PaymentId, payment.OrderId,
            payment.OrderNumber, payment.Amount, payment.PaymentMethod, cancellationToken);
        await fiscal.RunAsync(jobId, cancellationToken);
    }
}

/// <summary>
/// An advance invoice issued to a buyer without a tax id — the payment's advance
/// fiscal slip belongs to the invoice: the invoice is marked as a receipt and, once
/// the slip has printed, takes its fiscal number.
/// </summary>
internal sealed class TieAdvanceInvoiceToReceipt(FiscalDbContext db, ISalesDocumentFlags flags)
    : IDomainEventHandler<SalesAdvanceInvoiceIssuedEvent>
{
    public async Task HandleAsync(SalesAdvanceInvoiceIssuedEvent issued, CancellationToken cancellationToken)
    {
        // An invoice to a buyer with a tax id keeps its normal handling.
        if (!string.IsNullOrWhiteSpace(issued.CustomerTaxId)) return;
        // SingleOrDefault throws if two advance jobs share this payment id.
        var job = await db.Jobs.AsNoTracking().SingleOrDefaultAsync(j => j.DocumentId == issued.PaymentId
            && j.Kind == FiscalJobKind.AdvanceReceipt, cancellationToken);
        if (job is null) return;
        await flags.MarkToReceiptAsync(issued.DocumentId, cancellationToken);
        // The fiscal number is copied only once the slip has printed. Before that, only the
        // receipt mark is set.
        if (job.Status == FiscalJobStatus.Printed && job.FiscalNumber is not null)
            await flags.RecordFiscalReceiptAsync(issued.DocumentId, job.FiscalNumber,
                job.PrinterUniqueNumber, cancellationToken);
    }
}

/// <summary>
/// Prints the active printers' daily reports when the fiscal plugin's
/// "automatic_daily_report" setting is on.
/// </summary>
internal sealed class DailyReportJob(FiscalService fiscal, FiscalDbContext db, IPluginSettings settings)
    : IScheduledJob
{
    public async Task<JobResult> ExecuteAsync(JobContext context, CancellationToken cancellationToken)
    {
        var values = await settings.GetAsync("fiscal", cancellationToken);
        // A missing setting counts as off.
        if (!values.Flag("automatic_daily_report", false))
        {
            context.Log("Automatic daily reports are off.");
            // "0" reports that no reports were printed.
            return JobResult.Success("0");
        }

        var printed = 0;
        var failed = new List<string>();
        // Only active printers get a daily report.
        var printers = await db.Printers.AsNoTracking().Where(p => p.IsActive).ToListAsync(cancellationToken);
        foreach (var printer in printers)
        {
            var job = await fiscal.DailyReportAsync(printer.Id, cancellationToken);
            if (job.Status == FiscalJobStatus.Printed) printed++;
            else failed.Add($"{printer.Code}: {job.LastError}");
        }
        context.Log($"Daily reports: {printed} printed, {failed.Count} failed. {string.Join("; ", failed)}");
        // A single failed printer fails the whole run. On success the result is the printed count
        // as invariant-culture text, for example "3".
        return failed.Count == 0 ? JobResult.Success(printed.ToString(CultureInfo.InvariantCulture)) : JobResult.Failure(string.Join("; ", failed));
    }
}

/// <summary>
/// A print run interrupted by an app restart leaves its job sending; such jobs are
/// released at start so they can be printed again (a sent slip may already exist on
/// the device).
/// </summary>
internal sealed class ReleaseAbandonedJobs(IServiceScopeFactory scopes, ILogger<ReleaseAbandonedJobs> logger)
    : IHostedService
{
    public async Task StartAsync(CancellationToken cancellationToken)
    {
        try
        {
            await using var scope = scopes.CreateAsyncScope();
            var count = await scope.ServiceProvider.GetRequiredService<FiscalService>()
                .ReleaseAbandonedAsync(cancellationToken);
            // The warning is written only when at least one job was released.
            if (count > 0)
                logger.LogWarning("{Count} fiscal jobs were left printing by a stopped run; they can be printed again.", count);
        }
        catch (Exception ex)
        {
            // Any error here is logged at debug level and swallowed, so the app still starts.
            logger.LogDebug(ex, "Fiscal jobs not checked at start.");
        }
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}

/// <summary>
/// Starts the simulated printer when "Fiscal:SimulatorPort" is set (a loopback
/// stand-in for a POSNET device) and stops it with the app — configuration driven,
/// no code switch to forget on.
/// </summary>
internal sealed class PosnetSimulatorHost(IConfiguration configuration, ILogger<PosnetSimulatorHost> logger)
    : IHostedService
{
    private Posnet.PosnetSimulator? _simulator;

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // A missing, zero or negative port leaves the simulator off.
        if (configuration.GetValue<int?>("Fiscal:SimulatorPort") is > 0 and var port)
        {
            _simulator = new Posnet.PosnetSimulator(port);
            logger.LogInformation("Simulated POSNET printer listening on 127.0.0.1:{Port}.", _simulator.Port);
        }
        return Task.CompletedTask;
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        // Only a simulator that was started is disposed.
        if (_simulator is not null) await _simulator.DisposeAsync();
    }
}

/// <summary>Points of sale that print fiscal receipts for their sales documents.</summary>
internal sealed class FiscalReceiptPrinters(FiscalDbContext db) : Contracts.IFiscalReceiptPrinters
{
    /// <summary>
    /// Any active printer on the point counts, whatever its driver or flags.
    /// </summary>
    public Task<bool> HasReceiptPrinterAsync(Guid pointOfSaleId, CancellationToken cancellationToken = default) =>
        db.Printers.AsNoTracking().AnyAsync(p => p.PointOfSaleId == pointOfSaleId && p.IsActive, cancellationToken);
}
