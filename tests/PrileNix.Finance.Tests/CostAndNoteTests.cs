/*
 * Runs cost documents, cost categories, attachments and accounting notes end to end through the
 * finance host's HTTP API as an admin. The static helpers imported from FinanceHost post, read,
 * and turn a refusal into its status and error code. The first test follows a cost from category
 * to payable, pays it from the bank register after a deposit, and checks that the paid cost
 * refuses deletion. The second uploads and removes an attachment, changes the category in bulk
 * after a preview, and checks refusals for a duplicate number and a taken code before deleting.
 * The third turns a debit note into a receivable, edits it and deletes it.
 */
using System.Net.Http.Json;
using PrileNix.Contracts.Api;
using PrileNix.Finance.Contracts;
using static PrileNix.Finance.Tests.FinanceHost;

namespace PrileNix.Finance.Tests;

/// <summary>Costs with their categories and attachments, and accounting notes, through the host's HTTP API.</summary>
[Collection(FinanceCollection.Name)]
public sealed class CostAndNoteTests(FinanceHost host)
{
    /// <summary>
    /// Local calendar day, so every document here is issued today and falls due a fixed number of
    /// days later.
    /// </summary>
    private static DateOnly Today => DateOnly.FromDateTime(DateTime.Today);

    /// <summary>
    /// Posts a cost with one line of the given net at VAT code 23 with full deduction, due in a
    /// week, and returns its id. The supplier number must differ between calls for the same
    /// supplier, because the API refuses a repeat.
    /// </summary>
    private async Task<Guid> CostAsync(HttpClient admin, Guid supplier, Guid? category, string number, decimal net = 100m) =>
        await PostAsync(admin, "/api/finance/costs", new SaveCostDocumentRequest
        {
            SupplierId = supplier, SupplierNumber = number, IssueDate = Today, DueDate = Today.AddDays(7), PaymentMethod = "Transfer",
            CategoryId = category, PointOfSaleId = host.PointOfSaleId, Lines = [new CostLineRequest { Net = net, VatCode = "23", Deduction = VatDeduction.Full }],
        });

    [Fact]
    public async Task A_cost_with_a_category_becomes_a_payable_paid_from_the_bank_register()
    {
        var admin = await host.AdminAsync();
        // Only the second register, the bank one, is used.
        var (_, bank) = await host.RegistersAsync(admin);
        var supplier = await host.CustomerAsync(admin);
        var category = await PostAsync(admin, "/api/finance/costs/categories", new SaveCostCategoryRequest { Code = "MEDIA", Name = "Media" });
        // A newly created category is offered at once among the cost choices.
        Assert.Contains((await GetAsync<CostChoicesDto>(admin, "/api/finance/costs/choices")).Categories, c => c.Id == category);

        var id = await CostAsync(admin, supplier, category, "FV/1/2026");
        var cost = await GetAsync<CostDocumentDto>(admin, $"/api/finance/costs/{id}");
        // Net 100 at code 23 gives gross 123, and full deduction makes all 23 of VAT deductible.
        Assert.Equal((category, 100m, 123m, 23m), (cost.CategoryId, cost.NetTotal, cost.GrossTotal, cost.DeductibleVat));
        // At least 100, because other tests in the shared host collection may add costs to the
        // same category totals.
        Assert.Contains((await GetAsync<CostSummaryDto>(admin, "/api/finance/costs/summary")).ByCategory, s => s.Name == "Media" && s.Net >= 100m);

        // One cost in, one settlement id out.
        var settlements = await PostAsync<List<Guid>, CostSettlementsDto>(admin, "/api/finance/costs/settlements", [id]);
        var payable = await GetAsync<SettlementDto>(admin, $"/api/finance/settlements/{Assert.Single(settlements.SettlementIds)}");
        // An unpaid payable still owes the full gross of 123.
        Assert.Equal((SettlementKind.Payable, SettlementSource.CostDocument, 123m), (payable.Kind, payable.Source, payable.Remaining));

        // Deposits 500 into the bank register, more than the 123 to be paid from it.
        await PostAsync(admin, "/api/finance/cash/operations", new SaveOperationRequest { RegisterId = bank, Direction = CashDirection.Income, Amount = 500m, Description = "Wpłata" });
        var paid = await PostAsync<SettleManyRequest, SettleManyResultDto>(admin, "/api/finance/cash/settle-many",
            new SettleManyRequest { SettlementIds = [payable.Id], RegisterId = bank, DateMode = SettleDateMode.Today });
        // One settlement paid for its full 123, which the cost then shows as paid.
        Assert.Equal((1, 123m), (paid.Settled, paid.Amount));
        Assert.Equal(123m, (await GetAsync<CostDocumentDto>(admin, $"/api/finance/costs/{id}")).Paid);

        // A paid cost can no longer be changed or deleted.
        Assert.Equal((422, "cost_paid"), await RefusalAsync(admin.DeleteAsync($"/api/finance/costs/{id}")));
    }

    [Fact]
    public async Task A_cost_is_changed_given_an_attachment_changed_in_bulk_and_deleted()
    {
        var admin = await host.AdminAsync();
        var supplier = await host.CustomerAsync(admin);
        // This cost has no category, so the later bulk change sets one.
        var id = await CostAsync(admin, supplier, null, "FV/2/2026");

        // The file is sent as a data URL that carries its media type and base64 content.
        await OkAsync(admin.PutAsJsonAsync($"/api/finance/costs/{id}/attachment", new UploadCostAttachmentRequest("fv.pdf", "data:application/pdf;base64,JVBERi0xLjQ="), ApiJson.Options));
        var file = await admin.GetAsync($"/api/finance/costs/{id}/attachment");
        // Reading it back gives the declared media type and the decoded file content.
        Assert.Equal(("application/pdf", "%PDF-1.4"), (file.Content.Headers.ContentType!.MediaType, await file.Content.ReadAsStringAsync()));
        // A plain web address instead of a data URL is refused with 422.
        Assert.Equal((422, "cost_attachment_invalid"), await RefusalAsync(admin.PutAsJsonAsync($"/api/finance/costs/{id}/attachment", new UploadCostAttachmentRequest("x", "https://example.com/x"), ApiJson.Options)));
        await OkAsync(admin.DeleteAsync($"/api/finance/costs/{id}/attachment"));
        // After the delete, the cost no longer has an attachment.
        Assert.Null((await GetAsync<CostDocumentDto>(admin, $"/api/finance/costs/{id}")).Attachment);

        var category = await PostAsync(admin, "/api/finance/costs/categories", new SaveCostCategoryRequest { Code = "BIURO", Name = "Biuro" });
        var change = new ChangeCostsRequest { DocumentIds = [id], ChangeCategory = true, CategoryId = category };
        // The preview runs with the same request before the change is applied, and its result is
        // not checked.
        await PostAsync<ChangeCostsRequest, ChangeCostsPreviewDto>(admin, "/api/finance/costs/change-many/preview", change);
        // Changed counts the documents the bulk change touched, here the single cost.
        Assert.Equal(1, (await PostAsync<ChangeCostsRequest, ChangeCostsResultDto>(admin, "/api/finance/costs/change-many", change)).Changed);
        Assert.Equal(category, (await GetAsync<CostDocumentDto>(admin, $"/api/finance/costs/{id}")).CategoryId);

        // The same supplier number twice is refused.
        Assert.Equal((422, "cost_duplicate"), await RefusalAsync(admin.PostAsJsonAsync("/api/finance/costs", new SaveCostDocumentRequest
        {
            SupplierId = supplier, SupplierNumber = "FV/2/2026", IssueDate = Today, Lines = [new CostLineRequest { Net = 1m }],
        }, ApiJson.Options)));
        // A second category that reuses a code is refused, even with a different name.
        Assert.Equal((422, "cost_category_code_taken"), await RefusalAsync(admin.PostAsJsonAsync("/api/finance/costs/categories", new SaveCostCategoryRequest { Code = "BIURO", Name = "Inne" }, ApiJson.Options)));

        await OkAsync(admin.DeleteAsync($"/api/finance/costs/{id}"));
        // Once deleted, the cost reads as 404.
        Assert.Equal(404, (await RefusalAsync(admin.GetAsync($"/api/finance/costs/{id}"))).Status);
    }

    [Fact]
    public async Task A_debit_note_becomes_a_receivable_and_is_changed_and_deleted()
    {
        var admin = await host.AdminAsync();
        var customer = await host.CustomerAsync(admin);
        // Builds a note with one line of the given amount. The kind defaults to debit, so only the
        // kind-change check passes credit.
        SaveAccountingNoteRequest Note(decimal amount, AccountingNoteKind kind = AccountingNoteKind.Debit) => new()
        {
            Kind = kind, CustomerId = customer, IssueDate = Today, DueDate = Today.AddDays(14), Title = "Odsetki", PaymentMethod = "Transfer",
            Lines = [new SaveNoteLineRequest { Description = "Odsetki za zwłokę", Amount = amount }],
        };

        var id = await PostAsync(admin, "/api/finance/notes", Note(15m));
        var note = await GetAsync<AccountingNoteDto>(admin, $"/api/finance/notes/{id}");
        // The server numbers the note, and the number starts with NO.
        Assert.StartsWith("NO", note.Number);
        var settlement = await GetAsync<SettlementDto>(admin, $"/api/finance/settlements/{note.SettlementId}");
        // A debit note creates a receivable settlement for its amount.
        Assert.Equal((SettlementKind.Receivable, SettlementSource.AccountingNote, 15m), (settlement.Kind, settlement.Source, settlement.Amount));

        // Raising the line to 20 moves the settlement amount with it.
        await OkAsync(admin.PutAsJsonAsync($"/api/finance/notes/{id}", Note(20m), ApiJson.Options));
        Assert.Equal(20m, (await GetAsync<SettlementDto>(admin, $"/api/finance/settlements/{note.SettlementId}")).Amount);
        // A saved note's kind cannot change, so the update is refused with 422.
        Assert.Equal((422, "note_kind_fixed"), await RefusalAsync(admin.PutAsJsonAsync($"/api/finance/notes/{id}", Note(20m, AccountingNoteKind.Credit), ApiJson.Options)));
        // A note with no lines, title or payment method fails with 400 rather than a domain
        // refusal.
        Assert.Equal(400, (await RefusalAsync(admin.PostAsJsonAsync("/api/finance/notes", new SaveAccountingNoteRequest { CustomerId = customer, IssueDate = Today }, ApiJson.Options))).Status);

        await OkAsync(admin.DeleteAsync($"/api/finance/notes/{id}"));
        // Deleting the note also removes its settlement.
        Assert.Equal(404, (await RefusalAsync(admin.GetAsync($"/api/finance/settlements/{note.SettlementId}"))).Status);
    }
}
