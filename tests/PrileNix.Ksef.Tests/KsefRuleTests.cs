/*
 * Drives the KSeF plugin end to end over HTTP against the shared KsefHost. Each test signs in as
 * admin and sets the KSeF token through TokenAsync. It then issues or imports documents and checks
 * the status, message or refusal code the API answers. The token and the test_nip setting belong
 * to the whole host, so a test that changes either puts it back in a finally block.
 * host.SendInvoiceAsync places invoices in KSeF beside the program, which lets a test set up a
 * duplicate number or an incoming purchase before the program's own send or import runs.
 */
using System.Net;
using System.Net.Http.Json;
using PrileNix.Contracts.Api;
using PrileNix.Contracts.Jobs;
using PrileNix.Contracts.Lists;
using PrileNix.Contracts.Operations;
using PrileNix.Ksef.Contracts;
using PrileNix.Sales.Contracts;
using static PrileNix.Ksef.Tests.KsefHost;

namespace PrileNix.Ksef.Tests;

/// <summary>The rules and refusals the KSeF jobs rest on, through the host's HTTP API.</summary>
[Collection(KsefCollection.Name)]
public sealed class KsefRuleTests(KsefHost host)
{
    [Fact]
    public async Task Without_a_KSeF_token_nothing_is_sent_or_imported()
    {
        var admin = await host.AdminAsync();
        // The missing token is the case under test; the finally block restores Token so later
        // tests in the collection can send again.
        await TokenAsync(admin, null);
        try
        {
            var document = await host.IssueAsync(admin);

            var response = await admin.PostAsync($"/api/ksef/documents/{document}/send", null);
            var submission = (await response.Content.ReadFromJsonAsync<KsefSubmissionDto>(ApiJson.Options))!;
            // Sending without a token still answers with a submission: it is queued as Pending and
            // carries no KSeF number, so the refusal only shows when the queue is worked.
            Assert.Equal((KsefSubmissionStatus.Pending, null), (submission.Status, submission.KsefNumber));

            // Working the queue ends the operation as Failed with the not-configured error key
            // rather than leaving the invoice half-sent.
            var send = await OperationAsync(admin, "/api/ksef/submissions/send-now");
            Assert.Equal((OperationState.Failed, "Error.ksef_not_configured"), (send.State, send.ResultKey));
            // The purchase import fails the same way, and the status endpoint reports the plugin
            // as not configured.
            var import = await OperationAsync(admin, "/api/ksef/purchases/import");
            Assert.Equal(OperationState.Failed, import.State);
            Assert.False((await GetAsync<KsefStatusDto>(admin, "/api/ksef/status")).Configured);
        }
        finally
        {
            await TokenAsync(admin, Token);
        }
    }

    [Fact]
    public async Task Only_invoices_go_to_KSeF_and_only_for_users_allowed_to_send()
    {
        var admin = await host.AdminAsync();
        await TokenAsync(admin, Token);
        // A receipt and an invoice are issued side by side, so the first assertion can only turn
        // on the document type.
        var receipt = await host.IssueAsync(admin, SalesDocumentType.Receipt);
        var invoice = await host.IssueAsync(admin);
        // The clerk may view orders but holds no KSeF permission, so the send below is refused
        // before anything is queued.
        var clerk = await host.UserAsync("clerk", "sales.orders.view");

        Assert.Equal("ksef_not_invoice", await CodeAsync(await admin.PostAsync($"/api/ksef/documents/{receipt}/send", null)));
        Assert.Equal(HttpStatusCode.Forbidden, (await clerk.PostAsync($"/api/ksef/documents/{invoice}/send", null)).StatusCode);
        // The 204 shows that the clerk's forbidden send left no submission behind for the invoice.
        Assert.Equal(HttpStatusCode.NoContent, (await admin.GetAsync($"/api/ksef/documents/{invoice}")).StatusCode);
    }

    [Fact]
    public async Task An_invoice_whose_number_KSeF_already_accepted_for_the_seller_is_rejected_as_a_duplicate()
    {
        var admin = await host.AdminAsync();
        await TokenAsync(admin, Token);
        // A seller of its own, so that the invoice sent beside this program is no sale the other tests fetch.
        await SettingsAsync(admin, ("test_nip", "2222222222"));
        try
        {
            var document = await host.IssueAsync(admin);
            var number = (await GetAsync<SalesDocumentDto>(admin, $"/api/sales/documents/{document}")).Number;
            // The same seller, buyer and number are placed in KSeF directly, so the program's own
            // send below repeats a number KSeF already holds for this seller.
            await host.SendInvoiceAsync("2222222222", CustomerNip, number);

            await admin.PostAsync($"/api/ksef/documents/{document}/send", null);

            var submission = await GetAsync<KsefSubmissionDto>(admin, $"/api/ksef/documents/{document}");
            // KSeF answers with a duplicate, so the submission ends Rejected with no KSeF number
            // and keeps KSeF's message, which starts with code 440.
            Assert.Equal((KsefSubmissionStatus.Rejected, null), (submission.Status, submission.KsefNumber));
            Assert.StartsWith("440 Duplikat faktury", submission.Message);
            // The sales register's panel filters on the KSeF status.
            var register = await (await admin.PostAsJsonAsync("/api/lists/sales.documents/query", new ListQueryRequest
            {
                Columns = ["Number", "KsefStatus"], Filter = new ListFilter { Path = "KsefStatus", Operator = "in", Values = ["Rejected"] },
            }, ApiJson.Options)).Content.ReadFromJsonAsync<ListQueryResponse>(ApiJson.Options);
            // The single row depends on no other document in the shared register being Rejected.
            var row = Assert.Single(register!.Rows);
            Assert.Equal((number, "Rejected"), (row["Number"]!.ToString(), row["KsefStatus"]!.ToString()));
        }
        finally
        {
            await SettingsAsync(admin, ("test_nip", ""));
        }
    }

    [Fact]
    public async Task A_correction_waits_in_spite_of_its_seller_rule_with_the_reason_until_registered_by_hand()
    {
        const string supplier = "9542751368";
        var admin = await host.AdminAsync();
        await TokenAsync(admin, Token);
        // AutoRegister asks the import to register this seller's invoices as costs without a
        // decision; the correction sent next is meant to be the exception.
        var rule = new SaveKsefPurchaseRuleRequest { SellerNip = supplier, SellerName = "Hurtownia", Kind = KsefPurchaseKind.Cost, AutoRegister = true };
        await PostAsync(admin, "/api/ksef/purchase-rules", rule);
        // A correction of kind KOR from that supplier to the company's own NIP; its returned KSeF
        // number is used to look the purchase up after the import.
        var number = await host.SendInvoiceAsync(supplier, await SellerNipAsync(admin), "KOR/7/2026", kind: "KOR");

        var run = await RunJobAsync(admin, KsefKeys.ImportJob);

        // The run ends with a warning, and the correction stays New with a message naming the
        // kind, KOR, that kept the rule from registering it.
        Assert.Equal(JobRunStatus.Warning, run.Status);
        var purchase = await GetAsync<KsefPurchaseDto>(admin, $"/api/ksef/purchases/by-number/{number}");
        Assert.Equal((KsefPurchaseStatus.New, "ksef_purchase_rule_kind:KOR"), (purchase.Status, purchase.Message));

        // Registering a cost takes the costs permission beside the import one; the accountant's own decision registers it.
        var buyer = await host.UserAsync("buyer", KsefPermissions.Import);
        // A user holding only the import permission is refused the registration with 403.
        Assert.Equal(HttpStatusCode.Forbidden, (await buyer.PostAsJsonAsync($"/api/ksef/purchases/{purchase.Id}/register", new KsefRegisterCostRequest(), ApiJson.Options)).StatusCode);
        var registered = await admin.PostAsJsonAsync($"/api/ksef/purchases/{purchase.Id}/register", new KsefRegisterCostRequest(), ApiJson.Options);
        var done = (await registered.Content.ReadFromJsonAsync<KsefPurchaseDto>(ApiJson.Options))!;
        // Registered by hand, the purchase reports ByRule false even though a matching rule
        // exists.
        Assert.Equal((KsefPurchaseStatus.Registered, false), (done.Status, done.ByRule));

        // One rule per seller, for a valid NIP, with a name.
        Assert.Equal("ksef_purchase_rule_exists", await CodeAsync(await admin.PostAsJsonAsync("/api/ksef/purchase-rules", rule, ApiJson.Options)));
        // Posting the same rule again gives ksef_purchase_rule_exists; after the NIP is changed to
        // one the check refuses, the code becomes ksef_purchase_rule_nip.
        rule.SellerNip = "1234567890";
        Assert.Equal("ksef_purchase_rule_nip", await CodeAsync(await admin.PostAsJsonAsync("/api/ksef/purchase-rules", rule, ApiJson.Options)));
        // With the name empty and the NIP still invalid, the answer is a plain 400 and not the NIP
        // code, so the missing name is refused before the NIP is checked.
        rule.SellerName = "";
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsJsonAsync("/api/ksef/purchase-rules", rule, ApiJson.Options)).StatusCode);
    }

    [Fact]
    public async Task A_rejected_purchase_keeps_its_reason_and_can_be_restored()
    {
        var admin = await host.AdminAsync();
        await TokenAsync(admin, Token);
        // An invoice from a seller other than the rule test's supplier, imported so that it waits
        // as New for a decision.
        var number = await host.SendInvoiceAsync("1111111111", await SellerNipAsync(admin), "F/99/2026");
        await RunJobAsync(admin, KsefKeys.ImportJob);
        var purchase = await GetAsync<KsefPurchaseDto>(admin, $"/api/ksef/purchases/by-number/{number}");

        // The reason is sent with spaces around it and read back trimmed.
        Assert.Equal(HttpStatusCode.NoContent, (await admin.PostAsJsonAsync($"/api/ksef/purchases/{purchase.Id}/reject", new KsefRejectRequest { Reason = " Nie nasza faktura " }, ApiJson.Options)).StatusCode);
        var rejected = await GetAsync<KsefPurchaseDto>(admin, $"/api/ksef/purchases/{purchase.Id}");
        Assert.Equal((KsefPurchaseStatus.Rejected, "Nie nasza faktura"), (rejected.Status, rejected.RejectReason));

        // Restoring the rejected purchase puts it back to New; a second restore, on a purchase
        // that is already New, is refused with ksef_purchase_decided.
        Assert.Equal(HttpStatusCode.NoContent, (await admin.PostAsync($"/api/ksef/purchases/{purchase.Id}/restore", null)).StatusCode);
        Assert.Equal(KsefPurchaseStatus.New, (await GetAsync<KsefPurchaseDto>(admin, $"/api/ksef/purchases/{purchase.Id}")).Status);
        Assert.Equal("ksef_purchase_decided", await CodeAsync(await admin.PostAsync($"/api/ksef/purchases/{purchase.Id}/restore", null)));
    }
}
