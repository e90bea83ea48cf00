/*
 * Runs each job of the KSeF plugin against the shared KsefHost and checks what it leaves behind in
 * the API. The host and its settings are shared across the collection, so every test signs in as
 * admin and stores the token first. Most tests then adjust plugin settings and create the input:
 * an issued document, or an invoice sent from outside through SendInvoiceAsync. They run a job
 * with RunJobAsync or an operation with OperationAsync. Then they assert on the resulting
 * submission, purchase, status or run summary.
 */
using System.Globalization;
using PrileNix.Contracts.Jobs;
using PrileNix.Contracts.Operations;
using PrileNix.Ksef.Contracts;
using PrileNix.Sales.Contracts;
using static PrileNix.Ksef.Tests.KsefHost;

namespace PrileNix.Ksef.Tests;

/// <summary>The KSeF plugin's jobs through the host's HTTP API, against the KSeF system stand-in.</summary>
[Collection(KsefCollection.Name)]
public sealed class KsefJobTests(KsefHost host)
{
    [Fact]
    public async Task An_issued_invoice_is_sent_by_the_send_job_and_accepted_with_a_valid_KSeF_number()
    {
        var admin = await host.AdminAsync();
        await TokenAsync(admin, Token);
        // Sending starts from yesterday, so today's document falls inside the send range.
        await SettingsAsync(admin, ("auto_send", "true"),
            ("send_from", DateTime.Today.AddDays(-1).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)));
        var document = await host.IssueAsync(admin);

        var run = await RunJobAsync(admin, KsefKeys.SendJob);

        // The run's summary and log go into the message so a failed job shows why.
        Assert.True(run.Status == JobRunStatus.Succeeded, $"{run.Status}: {run.Summary} {run.Log}");
        var submission = await GetAsync<KsefSubmissionDto>(admin, $"/api/ksef/documents/{document}");
        Assert.Equal(KsefSubmissionStatus.Accepted, submission.Status);
        // The number must be well formed and carry, as seller, the NIP the plugin signed in with.
        Assert.True(KsefNumbers.IsValid(submission.KsefNumber!), submission.KsefNumber);
        Assert.Equal(await SellerNipAsync(admin), KsefNumbers.SellerTaxId(submission.KsefNumber!));
        Assert.NotNull(submission.VerificationUrl);

        // The confirmation print stops at the print engine until the operator sets its licence.
        var print = await admin.GetAsync($"/api/print/{KsefKeys.ConfirmationPrint}/{document}?lang=pl");
        Assert.Equal("print_license_not_configured", await CodeAsync(print));
    }

    [Fact]
    public async Task One_run_sends_an_invoice_frozen_by_an_offline_print_under_its_NIP_and_a_new_one_under_the_changed_test_NIP()
    {
        var admin = await host.AdminAsync();
        await TokenAsync(admin, Token);
        // Read before test_nip changes, because the offline invoice is expected under the NIP in
        // force when it was printed.
        var printedUnder = await SellerNipAsync(admin);
        // In a total failure of KSeF the invoice prints offline without a certificate: its XML is frozen
        // before the print engine stops at its licence.
        await SettingsAsync(admin, ("test_lighthouse", nameof(KsefAvailability.TotalFailure)));
        // The status job stores the total failure the setting reports before the invoice is issued
        // and printed.
        await RunJobAsync(admin, KsefKeys.StatusJob);
        var printed = await host.IssueAsync(admin);
        Assert.Equal("print_license_not_configured", await CodeAsync(await admin.GetAsync($"/api/print/{KsefKeys.InvoicePrint}/{printed}?lang=pl")));
        // Clearing test_lighthouse restores availability, while test_nip switches the NIP used for
        // invoices not yet frozen.
        await SettingsAsync(admin, ("test_lighthouse", ""), ("test_nip", "1111111111"), ("auto_send", "true"),
            ("send_from", DateTime.Today.AddDays(-1).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)));
        try
        {
            // Runs again so the stored availability is no longer a total failure before sending.
            await RunJobAsync(admin, KsefKeys.StatusJob);
            var issued = await host.IssueAsync(admin);

            // send-now runs as a background operation, and OperationAsync waits for it to leave
            // Running.
            var run = await OperationAsync(admin, "/api/ksef/submissions/send-now");

            Assert.Equal(OperationState.Done, run.State);
            foreach (var (document, nip) in new[] { (printed, printedUnder), (issued, "1111111111") })
            {
                var submission = await GetAsync<KsefSubmissionDto>(admin, $"/api/ksef/documents/{document}");
                Assert.True(submission.Status == KsefSubmissionStatus.Accepted, $"{submission.Status}: {submission.Message}");
                Assert.Equal(nip, KsefNumbers.SellerTaxId(submission.KsefNumber!));
            }
        }
        finally
        {
            // test_nip is cleared even when an assert fails, so later tests in the shared host see
            // the NIP derived from the company's.
            await SettingsAsync(admin, ("test_nip", ""));
        }
    }

    [Fact]
    public async Task A_purchase_sent_to_the_company_is_imported_by_the_import_job_and_registered_as_a_cost_by_its_seller_rule()
    {
        const string supplier = "7740001454";
        var admin = await host.AdminAsync();
        await TokenAsync(admin, Token);
        // The rule matches purchases by seller NIP and registers them as costs automatically.
        await PostAsync(admin, "/api/ksef/purchase-rules", new SaveKsefPurchaseRuleRequest
        {
            SellerNip = supplier, SellerName = "Dostawca Usług", Kind = KsefPurchaseKind.Cost, AutoRegister = true,
        });
        // The supplier sends to the NIP the plugin signs in with, so the import job finds the
        // invoice addressed to the company.
        var number = await host.SendInvoiceAsync(supplier, await SellerNipAsync(admin), "FZ/1/2026");

        var run = await RunJobAsync(admin, KsefKeys.ImportJob);

        Assert.True(run.Status == JobRunStatus.Succeeded, $"{run.Status}: {run.Summary} {run.Log}");
        var purchase = await GetAsync<KsefPurchaseDto>(admin, $"/api/ksef/purchases/by-number/{number}");
        // ByRule is true because the rule registered it; the gross of 61.50 comes from
        // InvoiceXml's constant amounts.
        Assert.Equal((KsefPurchaseStatus.Registered, true, "FZ/1/2026", 61.50m), (purchase.Status, purchase.ByRule, purchase.InvoiceNumber, purchase.Gross));
        Assert.NotNull(purchase.CostDocumentNumber);
    }

    [Fact]
    public async Task The_status_job_stores_the_availability_Latarnia_reports()
    {
        var admin = await host.AdminAsync();
        await TokenAsync(admin, Token);

        var run = await RunJobAsync(admin, KsefKeys.StatusJob);

        Assert.True(run.Status == JobRunStatus.Succeeded, $"{run.Status}: {run.Summary} {run.Log}");
        var status = await GetAsync<KsefStatusDto>(admin, "/api/ksef/status");
        // Environment reads "test" from the host's Ksef:Environment setting, and with the token
        // stored the plugin reports itself configured.
        Assert.Equal((KsefAvailability.Available, true, "test"), (status.Availability, status.Configured, status.Environment));
        Assert.NotNull(status.CheckedAt);
    }

    [Fact]
    public async Task The_sales_job_fetches_a_sales_invoice_issued_elsewhere_once_and_leaves_the_ones_sent_from_here()
    {
        var admin = await host.AdminAsync();
        await TokenAsync(admin, Token);
        await SettingsAsync(admin, ("sales_auto_fetch", "true"));
        var seller = await SellerNipAsync(admin);
        // The company itself is the seller here, sending to the customer from another program.
        await host.SendInvoiceAsync(seller, CustomerNip, "ZEW/1/2026");

        var first = await RunJobAsync(admin, KsefSaleKeys.FetchJob);
        var second = await RunJobAsync(admin, KsefSaleKeys.FetchJob);

        // The summary is the count fetched: 1 on the first run and 0 on the second, so this
        // invoice is fetched once and none sent from this host are counted.
        Assert.Equal((JobRunStatus.Succeeded, "1"), (first.Status, first.Summary));
        Assert.Equal((JobRunStatus.Succeeded, "0"), (second.Status, second.Summary));
    }
}
