using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Hosting;
using PrileNix.Contracts.Api;
using PrileNix.Contracts.Localization;
using PrileNix.Contracts.Server;
using PrileNix.Contracts.Settings;
using PrileNix.Fiscal.Contracts;
using PrileNix.Fiscal.Server.Application;
using PrileNix.Fiscal.Server.Infrastructure;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using PrileNix.Fiscal.Server.Domain;
using PrileNix.Fiscal.Server.Posnet;
using PrileNix.Finance.Contracts;
using PrileNix.Sales.Contracts;

namespace PrileNix.Fiscal.Server;

/// <summary>
/// The fiscal printing plugin — printers, receipts and the daily report. Registered through
/// CoreAssemblies; being an add-on, it's allowed to reference Sales.Contracts (its core references are locked
/// down by a test). It prints the document sales produced, over the drivers the transports provide — it never
/// touches a printer directly.
/// </summary>
public sealed class FiscalPlugin : IServerPlugin
{
    public void ConfigureServices(PluginServiceContext context)
    {
        var services = context.Services;
        services.AddPluginDbContext<FiscalDbContext>();
        // Cleans up leftover print jobs when a test database copy is made.
        services.AddScoped<ITestCopyCleaner, FiscalTestCopyCleaner>();
        services.AddPermissions(FiscalPermissions.All);
        services.AddLocalizationResources(typeof(FiscalPermissions).Assembly);
        services.AddHelpResources(GetType().Assembly);
        services.AddScoped<FiscalService>();
        services.AddScoped<IFiscalReceiptPrinters, FiscalReceiptPrinters>();
        services.AddScoped<IFiscalTill, FiscalTill>();
        // Singleton: a single driver instance serves every request and scope, so it can't depend
        // on the scoped services registered here.
        services.AddSingleton<IFiscalDriver, PosnetDriver>();
        // A consumer invoice under an SLIP receipt is not sent to KSeF by default — the receipt already
        // covers the buyer (a business buyer gets a real VAT invoice).
        services.AddDomainEventHandler<SalesDocumentIssuedEvent, ExcludeConsumerInvoiceFromKsef>();
        // The sales app asks the printer before editing a document that's already been printed.
        services.AddScoped<ISalesDocumentEditGuard, PrintedDocumentGuard>();
        services.AddScoped<ISalesDocumentCancelGuard, FiscalCancelGuard>();
        services.AddDomainEventHandler<SalesDocumentCancelledEvent, FiscalDocumentCancelledHandler>();
        // Prints the issued document — after it's in the database, because a broker may take a while.
        services.AddPostCommitEventHandler<SalesDocumentIssuedEvent, PrintReceiptOfIssuedDocument>();
        services.AddPostCommitEventHandler<SalesDocumentIssuedEvent, PrintReturnSlip>();
        // The advance receipt prints once its payment is in the books, never just because the order was
        // saved — issued documents see their payments the same way.
        services.AddPostCommitEventHandler<OrderPaymentReceivedEvent, PrintAdvanceReceipt>();
        // A cash receipt for the advance — the document points at the receipt it was settled with.
        services.AddDomainEventHandler<SalesAdvanceInvoiceIssuedEvent, TieAdvanceInvoiceToReceipt>();
        // The cash receipt is printed once the operation has been recorded.
        services.AddPostCommitEventHandler<CashOperationRecordedEvent, RecordCashAtPrinter>();
        // The cron expression fires at 23:50 every day.
        services.AddScheduledJob<DailyReportJob>("fiscal.daily-report", "Job.fiscal.daily-report", "50 23 * * *", TimeSpan.FromMinutes(5), false);
        services.AddHostedService<ReleaseAbandonedJobs>();
        services.AddHostedService<PosnetSimulatorHost>();
        services.AddPluginSettings("fiscal", "Fiscal.Title", "fiscal.printers.manage")
            .Field("receipt_for_consumer_invoice", "Fiscal.Settings.ReceiptForConsumerInvoice", ParameterType.Boolean, "false")
            .Field("automatic_daily_report", "Fiscal.Settings.AutomaticDailyReport", ParameterType.Boolean, "false")
            .Field("form_qr", "Fiscal.Settings.FormQr", ParameterType.Boolean, "false")
            .Field("form_qr_template", "Fiscal.Settings.FormQrTemplate", ParameterType.Text, "{numer}");
    }

    public void MapEndpoints(IEndpointRouteBuilder endpoints)
    {
        endpoints.MapGet("/printers", async (FiscalService fiscal, CancellationToken ct) =>
            await fiscal.PrintersAsync(ct)).RequirePermission("fiscal.print");

        // A null id makes SaveAsync create a printer. The new id comes back in the body with 200,
        // not 201 Created.
        endpoints.MapPost("/printers", async (SaveFiscalPrinterRequest request, FiscalService fiscal, CancellationToken ct) =>
            Results.Ok(new CreatedResponse(await fiscal.SaveAsync(null, request, ct))))
            .RequirePermission("fiscal.printers.manage");

        endpoints.MapPut("/printers/{id:guid}", async (Guid id, SaveFiscalPrinterRequest request, FiscalService fiscal, CancellationToken ct) =>
        {
            await fiscal.SaveAsync(id, request, ct);
            return Results.NoContent();
        }).RequirePermission("fiscal.printers.manage");

        // Ping a printer that isn't on the list yet ("Test printera").
        endpoints.MapPost("/printers/test", async (FiscalPrinterTestRequest request, FiscalService fiscal, CancellationToken ct) =>
            await fiscal.TestAsync(request, ct))
            .WithoutTransaction().RequirePermission("fiscal.printers.manage");

        // Reads the device directly — no queue, no stored copy of the numbers.
        endpoints.MapGet("/printers/{id:guid}/status", async (Guid id, FiscalService fiscal, CancellationToken ct) =>
            await fiscal.StatusAsync(id, ct)).RequirePermission("fiscal.print");

        // This endpoint and the others marked WithoutTransaction talk to the device, so they run
        // outside the request's transaction. Printed output can't be rolled back with it.
        endpoints.MapPost("/printers/{id:guid}/daily-report", async (Guid id, FiscalService fiscal, CancellationToken ct) =>
            await fiscal.DailyReportAsync(id, ct)).WithoutTransaction().RequirePermission("fiscal.print");

        // Withdraws or deposits cash in the drawer, with the receipt coming from the printer.
        endpoints.MapPost("/printers/{id:guid}/cash", async (Guid id, FiscalCashRequest request, FiscalService fiscal, CancellationToken ct) =>
            await fiscal.CashAsync(id, request, ct)).WithoutTransaction().RequirePermission("fiscal.print");

        // Which drawers answer, and what each holds right now — the view reads it
        // when a printer is picked, so a picker that matters is not a blind one.
        endpoints.MapGet("/drawers", async (FiscalService fiscal, CancellationToken ct) =>
            await fiscal.DrawersAsync(ct)).RequirePermission("fiscal.drawer");

        // The drawer opened by hand — `FiscalService.OpenDrawerByHandAsync` is told whether the caller also
        // holds the printer settings right.
        endpoints.MapPost("/printers/{id:guid}/drawer", async (Guid id, System.Security.Claims.ClaimsPrincipal principal, FiscalService fiscal, CancellationToken ct) =>
            await fiscal.OpenDrawerByHandAsync(id, principal.HasClaim("permission", "fiscal.printers.manage"), ct))
            .WithoutTransaction().RequirePermission("fiscal.drawer");

        // printerId is optional in the query string and is passed on as null when absent.
        endpoints.MapGet("/jobs", async (Guid? printerId, FiscalService fiscal, CancellationToken ct) =>
            await fiscal.JobsAsync(printerId, ct)).RequirePermission("fiscal.print");

        endpoints.MapPost("/jobs/{id:guid}/retry", async (Guid id, FiscalService fiscal, CancellationToken ct) =>
            await fiscal.RetryAsync(id, ct)).WithoutTransaction().RequirePermission("fiscal.print");

        // Print status of a document — sales.orders.view, the user looking at the document.
        endpoints.MapGet("/documents/{id:guid}", async (Guid id, FiscalService fiscal, CancellationToken ct) =>
            await fiscal.ForDocumentAsync(id, ct)).RequirePermission("sales.orders.view");

        // Return slip — whether one exists, and who may print one.
        endpoints.MapGet("/documents/{id:guid}/return-slip", async (Guid id, FiscalService fiscal, CancellationToken ct) =>
            await fiscal.ReturnSlipStateAsync(id, ct)).RequirePermission("sales.orders.view");
        endpoints.MapPost("/documents/{id:guid}/return-slip", async (Guid id, FiscalService fiscal, CancellationToken ct) =>
            await fiscal.PrintReturnSlipAsync(id, ct)).WithoutTransaction().RequirePermission("fiscal.print");

        // Which printer the documents issued at a point print on — the terminal's own, else the
        // point's. The payment screen asks it so it reads the right printer's state, not the mode's.
        endpoints.MapGet("/points/{id:guid}/printers", async (Guid id, FiscalService fiscal, CancellationToken ct) =>
            await fiscal.PointPrintersAsync(id, ct)).RequirePermission("sales.documents.issue");

        // Printed again by hand — needs the printing right, not the settings right.
        endpoints.MapPost("/documents/{id:guid}/print", async (Guid id, FiscalPrintDocumentRequest? request, FiscalService fiscal, CancellationToken ct) =>
            await fiscal.PrintDocumentAsync(id, ct, request?.PrinterId))
            .WithoutTransaction().RequirePermission("fiscal.print");
    }
}

/// <summary>
/// Stops a fiscal document from being edited once its receipt has been printed — the printer
/// hands back the number it assigned to the entry, so the document behind it can't quietly change. A correction
/// is another document, not a change to this one.
/// </summary>
internal sealed class PrintedDocumentGuard(FiscalDbContext db) : ISalesDocumentEditGuard
{
    /// <summary>
    /// Only a receipt job that is Printed or still Printing blocks the edit; Printing counts
    /// because the device may already have taken the entry. Pending, failed or cancelled jobs and
    /// other job kinds never block. No match returns null, which lets the edit through, and the
    /// path is always null.
    /// </summary>
    public async Task<(string Tag, string Argument)?> BlockReasonAsync(Guid documentId, CancellationToken cancellationToken = default) =>
        await db.Jobs.AnyAsync(j => j.DocumentId == documentId && j.Kind == FiscalJobKind.Receipt
            && (j.Status == FiscalJobStatus.Printed || j.Status == FiscalJobStatus.Printing), cancellationToken)
            ? ("document_fiscal_printed", null) : null;
}

/// <summary>
/// Marks the plugin's unfinished print jobs as not printed. Run by the backup task once the database has been
/// copied — the copy still holds the queue as it was at that moment, and a test machine working through a live
/// printer is exactly what the flag exists to avoid.
/// </summary>
internal sealed class FiscalTestCopyCleaner(FiscalDbContext db) : ITestCopyCleaner
{
    /// <summary>
    /// ExecuteUpdateAsync sends one UPDATE straight to the database and skips the change tracker,
    /// so jobs already loaded in this context keep their old status. Printed jobs are left alone. A
    /// second run changes nothing, because cancelled rows no longer match.
    /// </summary>
    public Task CleanAsync(CancellationToken cancellationToken) =>
        db.Jobs.Where(j => j.Status == FiscalJobStatus.Pending || j.Status == FiscalJobStatus.Printing)
            .ExecuteUpdateAsync(s => s
                .SetProperty(j => j.Status, FiscalJobStatus.Failed)
                .SetProperty(j => j.LastError, "Test copy of the database: not printed."), cancellationToken);
}
