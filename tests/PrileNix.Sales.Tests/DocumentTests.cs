/*
 * Issues sales documents through the shared host's HTTP API and checks numbering, totals, stock
 * issue, listing, corrections, payments, externally issued receipts and drafts. Most tests build
 * their request with Sale, which sells one line at net 100 under VAT code 23 from the host's point
 * of sale, so one unit comes to 123 gross. Each test creates its own product with the stock it
 * needs, so stock counts do not depend on other tests. One test also reads PostgreSQL's
 * pg_stat_activity directly to see that issuing documents leaves no connections behind.
 */
using System.Net.Http.Json;
using Npgsql;
using PrileNix.Contracts.Api;
using PrileNix.Contracts.Lists;
using PrileNix.Sales.Contracts;
using static PrileNix.Sales.Tests.SalesHost;

namespace PrileNix.Sales.Tests;

/// <summary>Direct sales, corrections, payments and drafts through the host's HTTP API.</summary>
[Collection(SalesCollection.Name)]
public sealed class DocumentTests(SalesHost host)
{
    /// <summary>
    /// Customer and payment method are optional, so the same helper serves receipts, invoices and
    /// refused requests.
    /// </summary>
    private DirectSaleRequest Sale(SalesDocumentType type, Guid product, decimal quantity, Guid? customer = null, string? method = null) => new()
    {
        Type = type, PointOfSaleId = host.PointOfSaleId, CustomerId = customer, PaymentMethod = method,
        Lines = [new SalesOrderLineRequest { ProductId = product, Quantity = quantity, NetPrice = 100m, VatCode = "23" }],
    };

    [Fact]
    public async Task A_direct_sale_issues_numbered_receipts_and_invoices_and_issues_the_goods()
    {
        var product = await host.ProductAsync("DS1", 100m, stock: 10);
        var customer = await host.CustomerAsync("Buyer DS");

        var first = await PostAsync(host.Admin, "/api/sales/documents", Sale(SalesDocumentType.Receipt, product, 2));
        var second = await PostAsync(host.Admin, "/api/sales/documents", Sale(SalesDocumentType.Receipt, product, 1));
        var invoice = await PostAsync(host.Admin, "/api/sales/documents", Sale(SalesDocumentType.Invoice, product, 3, customer, "Transfer"));

        var a = await GetAsync<SalesDocumentDetailDto>(host.Admin, $"/api/sales/documents/{first}");
        var b = await GetAsync<SalesDocumentDetailDto>(host.Admin, $"/api/sales/documents/{second}");
        var c = await GetAsync<SalesDocumentDetailDto>(host.Admin, $"/api/sales/documents/{invoice}");
        // The first receipt is 2 × 123 = 246 and the invoice 3 × 123 = 369.
        Assert.Equal((246m, 369m), (a.GrossTotal, c.GrossTotal));
        Assert.StartsWith("PA/", a.Number);
        Assert.StartsWith("FV/", c.Number);
        // The two receipts are issued one after the other in the same series, so their sequence
        // numbers are consecutive.
        Assert.Equal(Seq(a.Number) + 1, Seq(b.Number));
        // SKLEP is the code of the host's point of sale that Sale uses.
        Assert.Equal(("Buyer DS", "SKLEP"), (c.CustomerName, c.PointOfSaleCode));
        // A receipt issued at a point of sale also gets a goods issue document.
        Assert.NotNull(a.GoodsIssueNumber);
        var listed = await GetAsync<List<SalesDocumentDto>>(host.Admin, "/api/sales/documents");
        // Checked as a subset, because the list also holds documents from other tests.
        Assert.Subset(listed.Select(d => d.Id).ToHashSet(), new HashSet<Guid> { first, second, invoice });
        Assert.Contains(await GetAsync<List<CustomerDocumentDto>>(host.Admin, $"/api/sales/customers/{customer}/documents"), d => d.Id == invoice);

        // 10 received, 6 sold: 5 more is more than the warehouse holds.
        Assert.Equal(422, (await RefusedAsync(host.Admin.PostAsJsonAsync("/api/sales/documents", Sale(SalesDocumentType.Receipt, product, 5), ApiJson.Options))).Status);
    }

    [Fact]
    public async Task The_document_list_filters_by_a_period_of_the_issue_date()
    {
        var product = await host.ProductAsync("PF1", 100m, stock: 5);
        var receipt = await PostAsync(host.Admin, "/api/sales/documents", Sale(SalesDocumentType.Receipt, product, 1));
        var number = (await GetAsync<SalesDocumentDetailDto>(host.Admin, $"/api/sales/documents/{receipt}")).Number;

        // Queries the generic list endpoint for the sales.documents list with an IssuedAt period
        // filter and returns the Number column of each row. Take 1000 keeps the new receipt within
        // the page.
        async Task<List<string?>> NumbersAsync(string period) => (await SendAsync<ListQueryResponse>(host.Admin.PostAsJsonAsync("/api/lists/sales.documents/query",
            new ListQueryRequest { Columns = ["Number"], Take = 1000, Filter = new ListFilter { Path = "IssuedAt", Operator = "period", Value = period } }, ApiJson.Options)))
            .Rows.Select(r => r["Number"]?.ToString()).ToList();
        Assert.Contains(number, await NumbersAsync("today"));
        // The receipt was issued today, so a last-month period must leave it out.
        Assert.DoesNotContain(number, await NumbersAsync("last-month"));
    }

    [Fact]
    public async Task Issued_documents_give_their_database_connections_back()
    {
        var product = await host.ProductAsync("CN1", 100m, stock: 40);
        // One sale runs before the baseline is taken, so connections opened by the first request,
        // such as pooled ones, are already counted.
        await PostAsync(host.Admin, "/api/sales/documents", Sale(SalesDocumentType.Receipt, product, 1));
        var before = await ConnectionsAsync();
        for (var i = 0; i < 30; i++)
            await PostAsync(host.Admin, "/api/sales/documents", Sale(SalesDocumentType.Receipt, product, 1));
        // Thirty more sales may raise the count by at most 3; keeping one connection per document
        // would exceed that.
        Assert.InRange(await ConnectionsAsync(), 0, before + 3);
    }

    private async Task<long> ConnectionsAsync()
    {
        // Pooling is off, so this counting connection really closes and leaves no idle one behind.
        // It connects to the postgres database, so it is not counted itself.
        await using var connection = new NpgsqlConnection("Host=127.0.0.1;Port=5439;Username=prilenix;Password=prilenix;Database=postgres;Pooling=false");
        await connection.OpenAsync();
        await using var command = new NpgsqlCommand("SELECT count(*) FROM pg_stat_activity WHERE datname = @db", connection);
        // host.Company is the name of the company's database, so only that database's sessions are
        // counted.
        command.Parameters.AddWithValue("db", host.Company);
        return (long)(await command.ExecuteScalarAsync())!;
    }

    /// <summary>
    /// Takes the text after the last slash, so "PA/12" gives 12; int.Parse throws if that tail is
    /// not a number.
    /// </summary>
    private static int Seq(string number) => int.Parse(number[(number.LastIndexOf('/') + 1)..]);

    [Fact]
    public async Task A_direct_sale_is_refused_for_an_invoice_without_buyer_a_transfer_at_the_counter_no_lines_and_without_the_issue_permission()
    {
        var product = await host.ProductAsync("DS2", 100m, stock: 5);
        // An invoice needs a buyer, and Sale sets none when no customer is passed.
        Assert.Equal(400, (await RefusedAsync(host.Admin.PostAsJsonAsync("/api/sales/documents", Sale(SalesDocumentType.Invoice, product, 1), ApiJson.Options))).Status);
        // A request with no lines is a bad request.
        Assert.Equal(400, (await RefusedAsync(host.Admin.PostAsJsonAsync("/api/sales/documents", new DirectSaleRequest { PointOfSaleId = host.PointOfSaleId }, ApiJson.Options))).Status);
        var paidByTransfer = Sale(SalesDocumentType.Receipt, product, 1, method: "Transfer");
        // Transfer is not a counter payment, so paying by transfer on the spot is refused.
        paidByTransfer.PaidAmount = 123m;
        Assert.Equal("payment_method_not_at_counter", (await RefusedAsync(host.Admin.PostAsJsonAsync("/api/sales/documents", paidByTransfer, ApiJson.Options))).Code);
        var (_, viewer) = await host.UserAsync("doc-viewer", SalesPermissions.ViewOrders);
        Assert.Equal(403, (await RefusedAsync(viewer.PostAsJsonAsync("/api/sales/documents", Sale(SalesDocumentType.Receipt, product, 1), ApiJson.Options))).Status);
    }

    [Fact]
    public async Task An_invoice_is_corrected_once_from_its_latest_link()
    {
        var product = await host.ProductAsync("CR1", 100m, stock: 10);
        var customer = await host.CustomerAsync("Buyer CR");
        // Four units at 123 gross, 492 in all.
        var invoice = await PostAsync(host.Admin, "/api/sales/documents", Sale(SalesDocumentType.Invoice, product, 4, customer, "Transfer"));

        var @base = await GetAsync<CorrectionBaseDto>(host.Admin, $"/api/sales/documents/{invoice}/correction");
        var line = Assert.Single(@base.Lines);
        // The price is taken in the base's own price basis, so the unit price stays the same and
        // only the quantity changes.
        var request = new CorrectionRequest
        {
            Reason = CorrectionReason.Return, ReasonText = "Returned goods", ReturnWarehouseId = host.WarehouseId,
            Lines = [new CorrectionLineRequest { LineNo = 1, Quantity = 3, Price = @base.PriceBasis == PriceBasis.Gross ? line.GrossPrice : line.NetPrice, VatRate = 23, VatCode = "23" }],
        };
        var correction = await SendAsync<IssuedSalesDocument>(host.Admin.PostAsJsonAsync($"/api/sales/documents/{invoice}/correction", request, ApiJson.Options));

        // The line quantity is the new one: going from 4 down to 3 is one unit less, −123 gross.
        Assert.Equal(-123m, correction.GrossTotal);
        var original = await GetAsync<SalesDocumentDetailDto>(host.Admin, $"/api/sales/documents/{invoice}");
        Assert.Equal(correction.Id, Assert.Single(original.Corrections).Id);
        // The correction's own base points back to the invoice it corrects.
        Assert.Equal(invoice, (await GetAsync<CorrectionBaseDto>(host.Admin, $"/api/sales/documents/{correction.Id}/correction")).OriginalDocumentId);
        // The invoice is no longer the latest link of its chain.
        Assert.Equal("correction_not_latest", (await RefusedAsync(host.Admin.PostAsJsonAsync($"/api/sales/documents/{invoice}/correction", request, ApiJson.Options))).Code);
    }

    [Fact]
    public async Task Payments_on_an_invoice_settle_it_in_parts_and_a_reverted_payment_reopens_it()
    {
        var product = await host.ProductAsync("PY1", 100m, stock: 5);
        var customer = await host.CustomerAsync("Buyer PY");
        // One unit, so 123 is due.
        var invoice = await PostAsync(host.Admin, "/api/sales/documents", Sale(SalesDocumentType.Invoice, product, 1, customer, "Transfer"));
        Assert.True((await GetAsync<SalesPaymentModeDto>(host.Admin, "/api/sales/payments/mode")).Enabled);

        // Keeps the id of the 100 part payment so it can be reverted later.
        var part = await PostAsync(host.Admin, $"/api/sales/documents/{invoice}/payments", new RegisterPaymentRequest { Amount = 100m });
        var state = await GetAsync<DocumentPaymentsDto>(host.Admin, $"/api/sales/documents/{invoice}/payments");
        // 123 due minus 100 paid leaves 23.
        Assert.Equal((123m, 100m, 23m, SalesPaymentStatus.PartiallyPaid), (state.Due, state.Paid, state.Remaining, state.Status));

        // An empty request carries no amount; the Paid status that follows shows it settled the
        // remaining 23.
        await PostAsync(host.Admin, $"/api/sales/documents/{invoice}/payments", new RegisterPaymentRequest());
        Assert.Equal(SalesPaymentStatus.Paid, (await GetAsync<DocumentPaymentsDto>(host.Admin, $"/api/sales/documents/{invoice}/payments")).Status);
        // Once the invoice is paid in full, a further payment is refused.
        Assert.Equal("document_paid_already", (await RefusedAsync(host.Admin.PostAsJsonAsync($"/api/sales/documents/{invoice}/payments", new RegisterPaymentRequest(), ApiJson.Options))).Code);

        var (_, viewer) = await host.UserAsync("pay-viewer", SalesPermissions.ViewOrders);
        Assert.Equal(403, (await RefusedAsync(viewer.DeleteAsync($"/api/sales/payments/{part}"))).Status);
        // Removing the 100 leaves only the 23 payment, so the invoice is part paid again.
        await OkAsync(host.Admin.DeleteAsync($"/api/sales/payments/{part}"));
        state = await GetAsync<DocumentPaymentsDto>(host.Admin, $"/api/sales/documents/{invoice}/payments");
        Assert.Equal((23m, SalesPaymentStatus.PartiallyPaid), (state.Paid, state.Status));
    }

    [Fact]
    public async Task A_receipt_issued_outside_the_program_is_registered_with_its_own_number()
    {
        // An external document keeps the given number and date instead of taking one from the
        // series.
        var id = await PostAsync(host.Admin, "/api/sales/documents/external", new ExternalDocumentRequest
        {
            Type = SalesDocumentType.Receipt, Number = "PA/ZEW/1", IssueDate = DateOnly.FromDateTime(DateTime.Today.AddDays(-1)), FiscalPrinterNumber = "ABC12345678",
            Lines = [new SalesOrderLineRequest { ProductId = await host.ProductAsync("EX1", 100m), Quantity = 1, NetPrice = 100m, VatCode = "23" }],
        });
        var receipt = await GetAsync<SalesDocumentDetailDto>(host.Admin, $"/api/sales/documents/{id}");
        Assert.Equal(("PA/ZEW/1", SalesDocumentType.Receipt, 123m), (receipt.Number, receipt.Type, receipt.GrossTotal));
    }

    [Fact]
    public async Task A_draft_is_kept_listed_and_approved_into_a_receipt()
    {
        var product = await host.ProductAsync("DR1", 100m, stock: 5);
        // A draft takes the same request as a direct sale.
        var draft = await PostAsync(host.Admin, "/api/sales/drafts", Sale(SalesDocumentType.Receipt, product, 1));
        Assert.Contains(await GetAsync<List<DocumentDraftSummaryDto>>(host.Admin, "/api/sales/drafts"), d => d.Id == draft);

        // Approving with no changes issues the document and returns its id.
        var document = await PostAsync(host.Admin, $"/api/sales/drafts/{draft}/approve", new ApproveDraftRequest());
        Assert.StartsWith("PA/", (await GetAsync<SalesDocumentDetailDto>(host.Admin, $"/api/sales/documents/{document}")).Number);
        // The approved draft leaves the draft list.
        Assert.DoesNotContain(await GetAsync<List<DocumentDraftSummaryDto>>(host.Admin, "/api/sales/drafts"), d => d.Id == draft);
    }
}
