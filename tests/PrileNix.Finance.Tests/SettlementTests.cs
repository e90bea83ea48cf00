/*
 * Covers settlements on the shared host: receivables created by issued invoices and removed when
 * the invoice is cancelled, manual settlements edited and deleted, one-to-one and many-way
 * compensations with their refusals, aging and debtor statistics, and permissions. Each test makes
 * a fresh customer, so figures filtered by customer are not affected by other tests sharing the
 * host. Manual builds dates from a Today taken in the Warsaw zone, so day counts here line up with
 * the server's.
 */
using System.Net.Http.Json;
using PrileNix.Contracts.Api;
using PrileNix.Contracts.Documents;
using PrileNix.Contracts.Lists;
using PrileNix.Finance.Contracts;
using static PrileNix.Finance.Tests.FinanceHost;

namespace PrileNix.Finance.Tests;

/// <summary>Settlements, compensations and their statistics through the host's HTTP API.</summary>
[Collection(FinanceCollection.Name)]
public sealed class SettlementTests(FinanceHost host)
{
    // The server counts days in the business calendar's zone (Europe/Warsaw by default).
    private static DateOnly Today => DateOnly.FromDateTime(TimeZoneInfo.ConvertTimeBySystemTimeZoneId(DateTime.UtcNow, "Europe/Warsaw"));

    /// <summary>
    /// The issue date is today for a due date in the future and equals the due date for one in the
    /// past: dueInDays 14 gives issued today and due in 14 days, while −45 gives both dates 45 days
    /// ago.
    /// </summary>
    private static SaveSettlementRequest Manual(SettlementKind kind, Guid customer, decimal amount, int dueInDays = 14) => new()
    {
        Kind = kind, CustomerId = customer, Description = "Ręcznie", IssueDate = Today.AddDays(Math.Min(0, dueInDays)),
        DueDate = Today.AddDays(dueInDays), Amount = amount, PaymentMethod = "Transfer",
    };

    [Fact]
    public async Task An_issued_invoice_becomes_an_open_receivable_of_its_customer()
    {
        var admin = await host.AdminAsync();
        var customer = await host.CustomerAsync(admin);
        // A default invoice paid by transfer, 100 net, so its receivable is 123.
        var invoice = await host.SellAsync(admin, customer, 100m);

        // The settlement is looked up by its source, the invoice's id.
        var settlement = await GetAsync<SettlementDto>(admin, $"/api/finance/settlements/source/{invoice}");
        Assert.Equal((SettlementKind.Receivable, SettlementSource.SalesDocument, customer, 123m, 123m, SettlementStatus.Open),
            (settlement.Kind, settlement.Source, settlement.CustomerId, settlement.Amount, settlement.Remaining, settlement.Status));
        // Compared by Id only, through SameId.
        Assert.Equal(settlement, await GetAsync<SettlementDto>(admin, $"/api/finance/settlements/{settlement.Id}"), new SameId());
        Assert.Contains(await GetAsync<List<SettlementDto>>(admin, $"/api/finance/settlements/customer/{customer}"), s => s.Id == settlement.Id);
        // The unsettled-receivable summary for this customer holds only this invoice.
        Assert.Equal(123m, (await GetAsync<SettlementSummaryDto>(admin, $"/api/finance/settlements/summary?kind=Receivable&scope=Unsettled&customerId={customer}")).Remaining);
    }

    [Fact]
    public async Task An_issued_invoice_is_cancelled_and_its_receivable_removed_as_an_effect()
    {
        var admin = await host.AdminAsync();
        var invoice = await host.SellAsync(admin, await host.CustomerAsync(admin), 100m);
        var settlement = await GetAsync<SettlementDto>(admin, $"/api/finance/settlements/source/{invoice}");

        // The invoice can be deleted, but a receivable notice of the advisory-blocking kind is
        // listed.
        var preview = await GetAsync<DeletePreviewDto>(admin, $"/api/sales/documents/{invoice}/delete-preview");
        Assert.True(preview.Deletable);
        Assert.Equal(DeleteNoticeKind.AdvisoryBlocking, Assert.Single(preview.Notices, n => n.Code == "receivable").Kind);
        await OkAsync(admin.PostAsJsonAsync($"/api/sales/documents/{invoice}/delete", new DeleteRequest { Reason = "Wrong customer" }, ApiJson.Options));

        var cancelled = await admin.PostAsJsonAsync("/api/lists/sales.documents-cancelled/query", new ListQueryRequest { Columns = ["Number"] }, ApiJson.Options);
        // The invoice shows among the cancelled documents under the number the preview gave.
        Assert.Contains((await cancelled.Content.ReadFromJsonAsync<ListQueryResponse>(ApiJson.Options))!.Rows, r => r["Number"]?.ToString() == preview.Number);
        // The receivable is removed along with the invoice.
        Assert.Equal(404, (await RefusalAsync(admin.GetAsync($"/api/finance/settlements/{settlement.Id}"))).Status);
    }

    [Fact]
    public async Task A_manual_settlement_is_added_changed_and_deleted()
    {
        var admin = await host.AdminAsync();
        var customer = await host.CustomerAsync(admin);

        // A manual payable of 50.
        var id = await PostAsync(admin, "/api/finance/settlements", Manual(SettlementKind.Payable, customer, 50m));
        var created = await GetAsync<SettlementDto>(admin, $"/api/finance/settlements/{id}");
        Assert.Equal((SettlementKind.Payable, SettlementSource.Manual, 50m), (created.Kind, created.Source, created.Amount));

        // The same request with 70; with nothing paid, the remaining amount follows the amount.
        await OkAsync(admin.PutAsJsonAsync($"/api/finance/settlements/{id}", Manual(SettlementKind.Payable, customer, 70m), ApiJson.Options));
        Assert.Equal(70m, (await GetAsync<SettlementDto>(admin, $"/api/finance/settlements/{id}")).Remaining);

        await OkAsync(admin.DeleteAsync($"/api/finance/settlements/{id}"));
        // After deletion, the settlement answers 404.
        Assert.Equal(404, (await RefusalAsync(admin.GetAsync($"/api/finance/settlements/{id}"))).Status);
    }

    [Fact]
    public async Task Opposite_settlements_of_a_customer_are_compensated_and_the_compensation_withdrawn_and_deleted()
    {
        var admin = await host.AdminAsync();
        var customer = await host.CustomerAsync(admin);
        var receivable = await PostAsync(admin, "/api/finance/settlements", Manual(SettlementKind.Receivable, customer, 100m));
        var payable = await PostAsync(admin, "/api/finance/settlements", Manual(SettlementKind.Payable, customer, 40m));

        // A 100 receivable against a 40 payable gives one pair of 40, leaving 60 on the receivable
        // and settling the payable.
        var result = await PostAsync<CompensationRequest, CompensationResultDto>(admin, "/api/finance/settlements/compensate",
            new CompensationRequest { ReceivableId = receivable, PayableId = payable });
        Assert.Equal((1, 40m), (result.Pairs, result.Amount));
        Assert.Equal(60m, (await GetAsync<SettlementDto>(admin, $"/api/finance/settlements/{receivable}")).Remaining);
        Assert.Equal(SettlementStatus.Settled, (await GetAsync<SettlementDto>(admin, $"/api/finance/settlements/{payable}")).Status);
        var compensation = await GetAsync<CompensationDto>(admin, $"/api/finance/compensations/{result.Id}");
        Assert.Equal((customer, 40m, CompensationStatus.Active), (compensation.CustomerId, compensation.Total, compensation.Status));

        // Withdrawing restores the receivable to its full 100.
        await OkAsync(admin.PostAsync($"/api/finance/compensations/{result.Id}/withdraw", null));
        Assert.Equal(100m, (await GetAsync<SettlementDto>(admin, $"/api/finance/settlements/{receivable}")).Remaining);
        Assert.Equal(CompensationStatus.Withdrawn, (await GetAsync<CompensationDto>(admin, $"/api/finance/compensations/{result.Id}")).Status);

        // Deleting asks for the document's number retyped.
        Assert.Equal(compensation.Number, (await GetAsync<DeletePreviewDto>(admin, $"/api/finance/compensations/{result.Id}/delete-preview")).Number);
        // A wrong number such as "X" is refused with 422.
        Assert.Equal(422, (await RefusalAsync(admin.PostAsJsonAsync($"/api/finance/compensations/{result.Id}/delete", new DeleteRequest { Number = "X" }, ApiJson.Options))).Status);
        await OkAsync(admin.PostAsJsonAsync($"/api/finance/compensations/{result.Id}/delete", new DeleteRequest { Number = compensation.Number }, ApiJson.Options));
        Assert.Equal(404, (await RefusalAsync(admin.GetAsync($"/api/finance/compensations/{result.Id}"))).Status);
    }

    [Fact]
    public async Task Compensate_many_offsets_all_chosen_settlements_of_one_customer()
    {
        var admin = await host.AdminAsync();
        var customer = await host.CustomerAsync(admin);
        // 30 and 20 in receivables against a 50 payable: two pairs offset 50 in total, so all
        // three end up settled.
        var ids = new[]
        {
            await PostAsync(admin, "/api/finance/settlements", Manual(SettlementKind.Receivable, customer, 30m)),
            await PostAsync(admin, "/api/finance/settlements", Manual(SettlementKind.Receivable, customer, 20m)),
            await PostAsync(admin, "/api/finance/settlements", Manual(SettlementKind.Payable, customer, 50m)),
        };

        var result = await PostAsync<CompensateManyRequest, CompensationResultDto>(admin, "/api/finance/settlements/compensate-many",
            new CompensateManyRequest { SettlementIds = [.. ids] });
        Assert.Equal((2, 50m), (result.Pairs, result.Amount));
        foreach (var id in ids)
            Assert.Equal(SettlementStatus.Settled, (await GetAsync<SettlementDto>(admin, $"/api/finance/settlements/{id}")).Status);
    }

    [Fact]
    public async Task A_compensation_is_refused_for_two_settlements_of_one_kind_or_of_two_customers()
    {
        var admin = await host.AdminAsync();
        // Two distinct customers, so the second check below crosses customers.
        var (one, other) = (await host.CustomerAsync(admin), await host.CustomerAsync(admin));
        var receivable = await PostAsync(admin, "/api/finance/settlements", Manual(SettlementKind.Receivable, one, 10m));
        var sameKind = await PostAsync(admin, "/api/finance/settlements", Manual(SettlementKind.Receivable, one, 10m));
        var othersPayable = await PostAsync(admin, "/api/finance/settlements", Manual(SettlementKind.Payable, other, 10m));

        // Two receivables give compensation_kinds; a pair from two customers via compensate-many
        // gives compensation_other_customer.
        Assert.Equal((422, "compensation_kinds"), await RefusalAsync(admin.PostAsJsonAsync("/api/finance/settlements/compensate",
            new CompensationRequest { ReceivableId = receivable, PayableId = sameKind }, ApiJson.Options)));
        Assert.Equal((422, "compensation_other_customer"), await RefusalAsync(admin.PostAsJsonAsync("/api/finance/settlements/compensate-many",
            new CompensateManyRequest { SettlementIds = [receivable, othersPayable] }, ApiJson.Options)));
    }

    [Fact]
    public async Task Aging_and_debtors_show_what_is_overdue_by_age()
    {
        var admin = await host.AdminAsync();
        var customer = await host.CustomerAsync(admin);
        // 11 is 10 days overdue (1–30 band), 22 is 45 days overdue (31–60 band), and 33 is due in
        // 5 days (not due).
        await PostAsync(admin, "/api/finance/settlements", Manual(SettlementKind.Receivable, customer, 11m, dueInDays: -10));
        await PostAsync(admin, "/api/finance/settlements", Manual(SettlementKind.Receivable, customer, 22m, dueInDays: -45));
        await PostAsync(admin, "/api/finance/settlements", Manual(SettlementKind.Receivable, customer, 33m, dueInDays: 5));

        var aging = await GetAsync<AgingDto>(admin, $"/api/finance/stats/aging?kind=Receivable&customerId={customer}");
        Assert.Equal((33m, 11m, 22m, 0m, 0m), (aging.NotDue, aging.Days1To30, aging.Days31To60, aging.Days61To90, aging.Over90));
        var debtor = Assert.Single(await GetAsync<List<DebtorDto>>(admin, "/api/finance/stats/debtors?top=100"), d => d.CustomerId == customer);
        // Overdue is 11 + 22 = 33 and remaining is 11 + 22 + 33 = 66; the oldest debt is 45 days
        // overdue.
        Assert.Equal((33m, 66m, 45), (debtor.Overdue, debtor.Remaining, debtor.OldestDaysOverdue));
    }

    [Fact]
    public async Task Settlements_need_the_finance_permissions()
    {
        // A user whose role holds only the view permission.
        var viewer = await host.UserAsync("settlement-viewer", "finance.settlements.view");
        var admin = await host.AdminAsync();
        var customer = await host.CustomerAsync(admin);

        // Creating a settlement and listing registers both need other permissions, so both answer
        // 403.
        Assert.Equal(403, (await RefusalAsync(viewer.PostAsJsonAsync("/api/finance/settlements", Manual(SettlementKind.Receivable, customer, 1m), ApiJson.Options))).Status);
        Assert.Equal(403, (await RefusalAsync(viewer.GetAsync("/api/finance/registers"))).Status);
        // Reading is allowed; the new customer has no settlements, so the list is empty.
        Assert.Empty(await GetAsync<List<SettlementDto>>(viewer, $"/api/finance/settlements/customer/{customer}"));
        // Sent by the admin, so the refusal comes from the missing customer, not from permissions.
        Assert.Equal((422, "settlement_customer_required"), await RefusalAsync(admin.PostAsJsonAsync("/api/finance/settlements",
            new SaveSettlementRequest { Amount = 1m, IssueDate = Today, DueDate = Today }, ApiJson.Options)));
    }

    /// <summary>
    /// Equality by Id alone, so two reads of one settlement match whatever other fields they carry.
    /// </summary>
    private sealed class SameId : IEqualityComparer<SettlementDto>
    {
        public bool Equals(SettlementDto? x, SettlementDto? y) => x?.Id == y?.Id;
        public int GetHashCode(SettlementDto obj) => obj.Id.GetHashCode();
    }
}
