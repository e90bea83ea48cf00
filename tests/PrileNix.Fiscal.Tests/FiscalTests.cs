/*
 * Drives the Fiscal plugin through the host's HTTP API as an admin and checks each result twice:
 * in the API's answers and in the simulator's counters, which FiscalHost reads by reflection. All
 * the tests share one FiscalHost through the collection, so the printer is registered once and the
 * counters keep growing across tests. For that reason each test reads a counter first and compares
 * only its change. A direct sale's receipt is checked by polling the document's fiscal state until
 * it is Printed or Failed.
 */
using System.Net.Http.Json;
using PrileNix.Contracts.Api;
using PrileNix.Fiscal.Contracts;
using PrileNix.Sales.Contracts;
using static PrileNix.Finance.Tests.FinanceHost;

namespace PrileNix.Fiscal.Tests;

/// <summary>The Fiscal plugin's jobs through the host's HTTP API, printing on the plugin's own POSNET simulator.</summary>
[Collection(FiscalCollection.Name)]
public sealed class FiscalTests(FiscalHost host)
{
    /// <summary>A receipt paid in cash at the counter, printed on the shop point's printer.</summary>
    private async Task<Guid> ReceiptAsync(HttpClient admin, Guid printer)
    {
        // Prepares what a cash sale needs and a product priced at 10.
        await host.RegistersAsync(admin);
        var product = await host.ServiceAsync(admin, 10m);
        // PaidAmount is the gross total: a net price of 10 at 23% VAT gives 12.30, so cash pays
        // the sale exactly.
        return await PostAsync(admin, "/api/sales/documents", new DirectSaleRequest
        {
            Type = SalesDocumentType.Receipt, PointOfSaleId = host.PointOfSaleId, PaymentMethod = "Cash", PaidAmount = 12.3m, ReceiptPrinterId = printer,
            Lines = [new SalesOrderLineRequest { ProductId = product, Quantity = 1, NetPrice = 10m, VatRate = 23m }],
        });
    }

    private static async Task<DocumentFiscalDto> PrintedAsync(HttpClient client, Guid document)
    {
        // Reads the state, then waits 200 ms before the next read, for up to 30 seconds.
        for (var until = DateTime.UtcNow.AddSeconds(30); ; await Task.Delay(200))
        {
            var state = await GetAsync<DocumentFiscalDto>(client, $"/api/fiscal/documents/{document}");
            // Failed also ends the wait, so the lost-answer test can see it. After 30 s the last
            // state is returned as it is, and the caller's status assert fails instead of hanging.
            if (state.Status is FiscalJobStatus.Printed or FiscalJobStatus.Failed || DateTime.UtcNow > until) return state;
        }
    }

    [Fact]
    public async Task A_printer_pointing_at_the_simulator_is_added_tested_and_reports_its_status()
    {
        var admin = await host.AdminAsync();
        var printer = await host.PrinterAsync(admin);

        // Tests the printer at the simulator's address; the printer reports its unique number when
        // it connects.
        var info = await PostAsync<FiscalPrinterTestRequest, FiscalPrinterInfoDto>(admin, "/api/fiscal/printers/test",
            new FiscalPrinterTestRequest { PrinterId = printer, Host = "127.0.0.1", Port = host.SimulatorPort });
        Assert.True(info.Connected, info.Error);
        Assert.Equal("SIM 0000000001", info.UniqueNumber);
        Assert.True((await GetAsync<FiscalPrinterStatusDto>(admin, $"/api/fiscal/printers/{printer}/status")).Ready);
        Assert.Contains(await GetAsync<List<FiscalPrinterDto>>(admin, "/api/fiscal/printers"), p => p.Id == printer && p.UniqueNumber == "SIM 0000000001");
        // The point's printer list marks it as the default, as PrinterAsync saved it with
        // IsDefault.
        Assert.Contains((await GetAsync<FiscalPointPrintersDto>(admin, $"/api/fiscal/points/{host.PointOfSaleId}/printers")).Printers, p => p.Id == printer && p.IsDefault);

        // A port where nothing listens is a failed test, not an error; a bad port or point is refused.
        var closed = await PostAsync<FiscalPrinterTestRequest, FiscalPrinterInfoDto>(admin, "/api/fiscal/printers/test", new FiscalPrinterTestRequest { Host = "127.0.0.1", Port = 1 });
        Assert.False(closed.Connected);
        // Port 0 is refused before any connection is tried, with 422 and its code.
        Assert.Equal((422, "fiscal_printer_port_invalid"), await RefusalAsync(admin.PostAsJsonAsync("/api/fiscal/printers/test", new FiscalPrinterTestRequest { Host = "127.0.0.1", Port = 0 }, ApiJson.Options)));
        Assert.Equal((422, "fiscal_point_unknown"), await RefusalAsync(admin.PostAsJsonAsync("/api/fiscal/printers", new SaveFiscalPrinterRequest { PointOfSaleId = Guid.NewGuid(), Code = "X", Name = "X", Host = "127.0.0.1" }, ApiJson.Options)));
        // Refused because PrinterAsync has already saved the code SIM at this point.
        Assert.Equal((422, "fiscal_printer_code_taken"), await RefusalAsync(admin.PostAsJsonAsync("/api/fiscal/printers", new SaveFiscalPrinterRequest { PointOfSaleId = host.PointOfSaleId, Code = "SIM", Name = "X", Host = "127.0.0.1" }, ApiJson.Options)));
    }

    [Fact]
    public async Task A_refusal_reads_in_English_with_its_argument_filled_in()
    {
        var admin = await host.AdminAsync();
        // Makes sure the SIM printer exists, so the save below is refused for its code.
        await host.PrinterAsync(admin);
        using var request = new HttpRequestMessage(HttpMethod.Post, "/api/fiscal/printers")
        {
            Content = JsonContent.Create(new SaveFiscalPrinterRequest { PointOfSaleId = host.PointOfSaleId, Code = "SIM", Name = "X", Host = "127.0.0.1" }, options: ApiJson.Options),
        };
        // Asks for English, so the problem's title is the English message with the code filled in.
        request.Headers.AcceptLanguage.ParseAdd("en");
        var problem = await (await admin.SendAsync(request)).Content.ReadFromJsonAsync<System.Text.Json.JsonElement>();
        Assert.Equal("The printer code SIM is already used.", problem.GetProperty("title").GetString());
    }

    [Fact]
    public async Task A_direct_sale_receipt_is_printed_once_and_printing_it_again_does_not_print_twice()
    {
        var admin = await host.AdminAsync();
        var printer = await host.PrinterAsync(admin);
        // Receipts counts every receipt printed in the shared host so far.
        var before = host.Read("Receipts");

        var document = await ReceiptAsync(admin, printer);
        var state = await PrintedAsync(admin, document);
        Assert.Equal(FiscalJobStatus.Printed, state.Status);
        Assert.NotNull(state.FiscalNumber);
        Assert.Equal(before + 1, host.Read("Receipts"));

        // Asking to print again returns the same status and fiscal number, and the simulator's
        // receipt count stays the same.
        var again = await PostAsync<FiscalPrintDocumentRequest, DocumentFiscalDto>(admin, $"/api/fiscal/documents/{document}/print", new FiscalPrintDocumentRequest());
        Assert.Equal((FiscalJobStatus.Printed, state.FiscalNumber), (again.Status, again.FiscalNumber));
        Assert.Equal(before + 1, host.Read("Receipts"));
        // The receipt's job shows in the printer's job list with the Receipt kind.
        Assert.Contains(await GetAsync<List<FiscalJobDto>>(admin, $"/api/fiscal/jobs?printerId={printer}"), j => j.DocumentId == document && j.Kind == FiscalJobKind.Receipt);
    }

    [Fact]
    public async Task A_receipt_whose_answer_was_lost_is_uncertain_and_its_retry_does_not_print_it_twice()
    {
        var admin = await host.AdminAsync();
        var printer = await host.PrinterAsync(admin);
        var before = host.Read("Receipts");

        // The simulator swallows the answer to the finished receipt, so the job ends Failed and
        // Uncertain. The finally block turns the switch off again, so later tests on the shared
        // host get their answers.
        host.DropAnswerToEnd = true;
        Guid document;
        try
        {
            document = await ReceiptAsync(admin, printer);
            var lost = await PrintedAsync(admin, document);
            Assert.Equal((FiscalJobStatus.Failed, true), (lost.Status, lost.Uncertain));
        }
        finally { host.DropAnswerToEnd = false; }
        // The receipt was printed even though its answer was lost.
        Assert.Equal(before + 1, host.Read("Receipts"));

        var job = (await GetAsync<List<FiscalJobDto>>(admin, $"/api/fiscal/jobs?printerId={printer}")).Single(j => j.DocumentId == document);
        // The retry reports Printed with a fiscal number, yet the receipt count stays at one more
        // than before.
        var retried = await PostAsync<object?, FiscalJobDto>(admin, $"/api/fiscal/jobs/{job.Id}/retry", null);
        Assert.Equal(FiscalJobStatus.Printed, retried.Status);
        Assert.NotNull(retried.FiscalNumber);
        Assert.Equal(before + 1, host.Read("Receipts"));
    }

    [Fact]
    public async Task The_daily_report_cash_in_and_out_and_the_drawer_go_to_the_printer()
    {
        var admin = await host.AdminAsync();
        var printer = await host.PrinterAsync(admin);
        var (reports, cash, drawer) = (host.Read("DailyReports"), host.Read("Cash"), host.Read("DrawerOpened"));

        Assert.Equal(FiscalJobStatus.Printed, (await PostAsync<object?, FiscalJobDto>(admin, $"/api/fiscal/printers/{printer}/daily-report", null)).Status);
        Assert.Equal(reports + 1, host.Read("DailyReports"));

        Assert.Equal(FiscalJobStatus.Printed, (await PostAsync<FiscalCashRequest, FiscalJobDto>(admin, $"/api/fiscal/printers/{printer}/cash", new FiscalCashRequest { In = true, Amount = 50m })).Status);
        Assert.Equal(FiscalJobStatus.Printed, (await PostAsync<FiscalCashRequest, FiscalJobDto>(admin, $"/api/fiscal/printers/{printer}/cash", new FiscalCashRequest { In = false, Amount = 20m })).Status);
        // Cash moves in hundredths: 50.00 in less 20.00 out is 30.00, which is 3000.
        Assert.Equal(cash + 3000, host.Read("Cash"));
        // A zero amount is refused.
        Assert.Equal((422, "fiscal_cash_amount"), await RefusalAsync(admin.PostAsJsonAsync($"/api/fiscal/printers/{printer}/cash", new FiscalCashRequest { Amount = 0m }, ApiJson.Options)));

        Assert.Contains(await GetAsync<List<FiscalDrawerDto>>(admin, "/api/fiscal/drawers"), d => d.PrinterId == printer);
        var opened = await PostAsync<object?, FiscalJobDto>(admin, $"/api/fiscal/printers/{printer}/drawer", null);
        Assert.Equal(FiscalJobStatus.Printed, opened.Status);
        Assert.Equal(drawer + 1, host.Read("DrawerOpened"));
        // A drawer job is refused for retry.
        Assert.Equal((422, "fiscal_drawer_retry"), await RefusalAsync(admin.PostAsync($"/api/fiscal/jobs/{opened.Id}/retry", null)));
    }

    [Fact]
    public async Task Printing_and_the_printers_need_the_fiscal_permissions()
    {
        var admin = await host.AdminAsync();
        var printer = await host.PrinterAsync(admin);
        // A user who holds only the sales view permission and none of the fiscal ones.
        var seller = await host.UserAsync("seller", "sales.orders.view");

        // Each fiscal write answers 403 for this user: the daily report, saving a printer and
        // opening the drawer.
        Assert.Equal(403, (await RefusalAsync(seller.PostAsync($"/api/fiscal/printers/{printer}/daily-report", null))).Status);
        Assert.Equal(403, (await RefusalAsync(seller.PostAsJsonAsync("/api/fiscal/printers", new SaveFiscalPrinterRequest(), ApiJson.Options))).Status);
        Assert.Equal(403, (await RefusalAsync(seller.PostAsync($"/api/fiscal/printers/{printer}/drawer", null))).Status);
    }
}
