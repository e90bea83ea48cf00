/*
 * Drives the finance plugin's cash module end to end over HTTP. Each test takes an admin client
 * from the host shared by the collection and builds its registers, customers and sales through the
 * host's helpers. It then calls the register, cash report, operation, allocation and settle-many
 * endpoints and checks the returned DTOs. Refusals are read through RefusalAsync as a status
 * paired with a problem code: 422 carries a business rule's code, and 400 marks a request that
 * fails validation. Because the host is shared, tests pick out their own records by id or by a
 * register code of their own rather than by counting whole lists.
 */
using System.Net.Http.Json;
using PrileNix.Contracts.Api;
using PrileNix.Finance.Contracts;
using static PrileNix.Finance.Tests.FinanceHost;

namespace PrileNix.Finance.Tests;

/// <summary>Registers, cash reports and cash and bank operations through the host's HTTP API.</summary>
[Collection(FinanceCollection.Name)]
public sealed class CashTests(FinanceHost host)
{
    [Fact]
    public async Task Registers_are_made_for_a_point_of_sale_and_a_company_account_and_listed()
    {
        // The cash register is tied to the host's point of sale and the bank register to the
        // BankAccount constant, which the choices endpoint must also offer.
        var admin = await host.AdminAsync();
        var (cash, bank) = await host.RegistersAsync(admin);

        var choices = await GetAsync<RegisterChoicesDto>(admin, "/api/finance/registers/choices");
        Assert.Contains(choices.PointsOfSale, c => c.Value == host.PointOfSaleId.ToString());
        Assert.Contains(choices.BankAccounts, c => c.Value == BankAccount);
        var registers = await GetAsync<List<RegisterDto>>(admin, "/api/finance/registers");
        Assert.Contains(registers, r => r.Id == cash && r.PointOfSaleId == host.PointOfSaleId);
        Assert.Contains(registers, r => r.Id == bank && r.BankAccountNumber == BankAccount);

        // The PUT renames the bank register and must keep its type and account. The Bank-filtered
        // state list then has to show the new name, with the helper's register already holding an
        // open last report.
        await OkAsync(admin.PutAsJsonAsync($"/api/finance/registers/{bank}", new SaveRegisterRequest { Code = "BANK", Name = "Bank główny", Type = RegisterType.Bank, BankAccountNumber = BankAccount }, ApiJson.Options));
        Assert.Contains(await GetAsync<List<RegisterStateDto>>(admin, "/api/finance/cash/registers?type=Bank"), r => r.Id == bank && r.Name == "Bank główny" && r.LastReport!.Status == CashReportStatus.Open);
    }

    /// <summary>
    /// Each row gives a code, a type, whether to send the host's point of sale, whether to send the
    /// unknown account "000", and the expected problem code. The last row's code contains a space.
    /// Its null refusal means it must fail validation with 400 instead of drawing a 422 rule
    /// refusal.
    /// </summary>
    [Theory]
    [InlineData("KASA", RegisterType.Cash, true, false, "register_code_taken")]
    [InlineData("KASA2", RegisterType.Cash, true, false, "register_point_taken")]
    [InlineData("BANK2", RegisterType.Bank, false, true, "register_bank_account_unknown")]
    [InlineData("BANK 2", RegisterType.Bank, false, false, null)]
    public async Task A_register_is_refused_for_a_taken_code_or_point_an_unknown_account_or_a_bad_code(string code, RegisterType type, bool point, bool account, string? refusal)
    {
        var admin = await host.AdminAsync();
        // The helper's registers must exist first, so that the taken-code and taken-point rows
        // have something to collide with.
        await host.RegistersAsync(admin);
        var (status, problem) = await RefusalAsync(admin.PostAsJsonAsync("/api/finance/registers", new SaveRegisterRequest
        {
            Code = code, Name = "X", Type = type, PointOfSaleId = point ? host.PointOfSaleId : null, BankAccountNumber = account ? "000" : null,
        }, ApiJson.Options));
        // A null refusal expects only the 400 status, because no problem code is compared for it.
        Assert.Equal(refusal is null ? 400 : 422, status);
        if (refusal is not null) Assert.Equal(refusal, problem);
    }

    [Fact]
    public async Task A_refusal_reads_in_English_with_its_argument_filled_in()
    {
        var admin = await host.AdminAsync();
        // This register gets no report opened, so any operation on it hits the open-report rule.
        var register = await PostAsync(admin, "/api/finance/registers", new SaveRegisterRequest { Code = "BANK-T", Name = "Teksty", Type = RegisterType.Bank });
        // A hand-built request is used so that an Accept-Language header can be set, which the
        // JSON helpers don't allow.
        using var request = new HttpRequestMessage(HttpMethod.Post, "/api/finance/cash/operations")
        {
            Content = JsonContent.Create(new SaveOperationRequest { RegisterId = register, Direction = CashDirection.Income, Amount = 1m }, options: ApiJson.Options),
        };
        request.Headers.AcceptLanguage.ParseAdd("en");
        // The body is read as raw JSON, because the check is on the localized title text with the
        // register's code filled in rather than on a problem code.
        var problem = await (await admin.SendAsync(request)).Content.ReadFromJsonAsync<System.Text.Json.JsonElement>();
        Assert.Equal("Register BANK-T has no open report.", problem.GetProperty("title").GetString());
    }

    [Fact]
    public async Task A_cash_report_is_opened_closed_and_reopened_only_while_it_is_the_last()
    {
        var admin = await host.AdminAsync();
        var register = await PostAsync(admin, "/api/finance/registers", new SaveRegisterRequest { Code = "BANK-R", Name = "Raporty", Type = RegisterType.Bank });
        // The first report opens at 100, and the 25 income below goes onto it.
        var first = await PostAsync(admin, $"/api/finance/cash/registers/{register}/reports", new OpenReportRequest { OpeningBalance = 100m });
        var operation = await PostAsync(admin, "/api/finance/cash/operations", new SaveOperationRequest { RegisterId = register, Direction = CashDirection.Income, Amount = 25m, Description = "Wpłata" });

        // Closing totals the report: opening 100 plus income 25 gives the 125 closing balance,
        // over one operation.
        await OkAsync(admin.PostAsJsonAsync($"/api/finance/cash/reports/{first}/close", new CloseReportRequest(), ApiJson.Options));
        var closed = Assert.Single(await GetAsync<List<CashReportDto>>(admin, $"/api/finance/cash/registers/{register}/reports"));
        Assert.Equal((CashReportStatus.Closed, 100m, 25m, 125m, 1), (closed.Status, closed.OpeningBalance, closed.Income, closed.ClosingBalance, closed.OperationCount));
        // No operation goes onto a register without an open report.
        Assert.Equal((422, "cash_report_not_open"), await RefusalAsync(admin.PostAsJsonAsync("/api/finance/cash/operations",
            new SaveOperationRequest { RegisterId = register, Direction = CashDirection.Income, Amount = 1m }, ApiJson.Options)));

        // Reopening is allowed because the first report is still the register's last. It is closed
        // again right away so that a new report can be opened.
        await OkAsync(admin.PostAsync($"/api/finance/cash/reports/{first}/reopen", null));
        await OkAsync(admin.PostAsJsonAsync($"/api/finance/cash/reports/{first}/close", new CloseReportRequest(), ApiJson.Options));
        // No opening balance is sent. The assertion on the next line expects it to be carried over
        // from the previous closing balance of 125.
        var second = await PostAsync(admin, $"/api/finance/cash/registers/{register}/reports", new OpenReportRequest());
        Assert.Equal(125m, (await GetAsync<List<CashReportDto>>(admin, $"/api/finance/cash/registers/{register}/reports")).Single(r => r.Id == second).OpeningBalance);
        // With the second report open, the first is no longer the last and can't be reopened.
        Assert.Equal((422, "cash_report_not_last"), await RefusalAsync(admin.PostAsync($"/api/finance/cash/reports/{first}/reopen", null)));
        // The balance is 125: the carried opening balance with no further operations, and the
        // second report counts as open.
        Assert.Contains(await GetAsync<List<RegisterBalanceDto>>(admin, "/api/finance/cash/balances?type=Bank"), b => b.Id == register && b.Balance == 125m && b.HasOpenReport);
        // An operation stays readable after its report has been closed.
        Assert.NotNull(await GetAsync<OperationDto>(admin, $"/api/finance/cash/operations/{operation}"));
    }

    [Fact]
    public async Task A_cash_receipt_settles_an_invoice_and_deleting_it_opens_the_invoice_again()
    {
        var admin = await host.AdminAsync();
        var (cash, _) = await host.RegistersAsync(admin);
        var customer = await host.CustomerAsync(admin);
        // The source route maps the sale's document to its settlement. The assertions below show
        // that a 100 net sale leaves 123 to pay.
        var settlement = await GetAsync<SettlementDto>(admin, $"/api/finance/settlements/source/{await host.SellAsync(admin, customer, 100m)}");

        // The allocation names no amount, and the operation's 123 exactly covers the settlement.
        // The test expects the whole 123 to be allocated and the settlement to become Settled.
        var id = await PostAsync(admin, "/api/finance/cash/operations", new SaveOperationRequest
        {
            RegisterId = cash, Direction = CashDirection.Income, Amount = 123m, CustomerId = customer, Description = "Zapłata",
            Allocations = [new AllocationRequest { SettlementId = settlement.Id }],
        });
        var operation = await GetAsync<OperationDto>(admin, $"/api/finance/cash/operations/{id}");
        // An income operation's number is expected to start with the KP prefix.
        Assert.StartsWith("KP", operation.Number);
        Assert.Equal((123m, settlement.Id), (operation.AllocatedAmount, Assert.Single(operation.Allocations).SettlementId));
        Assert.Equal(SettlementStatus.Settled, (await GetAsync<SettlementDto>(admin, $"/api/finance/settlements/{settlement.Id}")).Status);

        // An operation allocated to a customer's settlement keeps its customer.
        Assert.Equal((422, "operation_customer_allocated"), await RefusalAsync(admin.PutAsJsonAsync($"/api/finance/cash/operations/{id}",
            new UpdateOperationRequest { Date = operation.Date, Amount = 123m, CustomerId = await host.CustomerAsync(admin) }, ApiJson.Options)));
        // Deleting the operation removes its allocation as well. The operation then answers 404
        // and the settlement's remaining amount goes back to the full 123.
        await OkAsync(admin.DeleteAsync($"/api/finance/cash/operations/{id}"));
        Assert.Equal(404, (await RefusalAsync(admin.GetAsync($"/api/finance/cash/operations/{id}"))).Status);
        Assert.Equal(123m, (await GetAsync<SettlementDto>(admin, $"/api/finance/settlements/{settlement.Id}")).Remaining);
    }

    [Fact]
    public async Task An_operation_is_allocated_from_its_card_and_the_allocation_undone()
    {
        var admin = await host.AdminAsync();
        var (cash, _) = await host.RegistersAsync(admin);
        var customer = await host.CustomerAsync(admin);
        var settlement = await GetAsync<SettlementDto>(admin, $"/api/finance/settlements/source/{await host.SellAsync(admin, customer, 100m)}");
        // Here the operation is saved without allocations and allocated afterwards through its own
        // allocations endpoint.
        var id = await PostAsync(admin, "/api/finance/cash/operations", new SaveOperationRequest { RegisterId = cash, Direction = CashDirection.Income, Amount = 50m, CustomerId = customer });

        await OkAsync(admin.PostAsJsonAsync($"/api/finance/cash/operations/{id}/allocations", new List<AllocationRequest> { new() { SettlementId = settlement.Id, Amount = 50m } }, ApiJson.Options));
        var partly = await GetAsync<SettlementDto>(admin, $"/api/finance/settlements/{settlement.Id}");
        // Allocating 50 against 123 leaves 73 and makes the status PartiallySettled.
        Assert.Equal((SettlementStatus.PartiallySettled, 73m), (partly.Status, partly.Remaining));

        // The allocation id is taken from the settlement's side. Deleting it frees both the
        // settlement, back to 123, and the operation, back to 0 allocated.
        await OkAsync(admin.DeleteAsync($"/api/finance/cash/allocations/{Assert.Single(partly.Allocations).Id}"));
        Assert.Equal(123m, (await GetAsync<SettlementDto>(admin, $"/api/finance/settlements/{settlement.Id}")).Remaining);
        Assert.Equal(0m, (await GetAsync<OperationDto>(admin, $"/api/finance/cash/operations/{id}")).AllocatedAmount);

        // Changing an operation still unallocated.
        var operation = await GetAsync<OperationDto>(admin, $"/api/finance/cash/operations/{id}");
        // With nothing allocated, the amount and description can change, unlike the refused
        // customer change in the previous test.
        await OkAsync(admin.PutAsJsonAsync($"/api/finance/cash/operations/{id}", new UpdateOperationRequest { Date = operation.Date, Amount = 60m, CustomerId = customer, Description = "Poprawka" }, ApiJson.Options));
        Assert.Equal((60m, "Poprawka"), ((await GetAsync<OperationDto>(admin, $"/api/finance/cash/operations/{id}")).Amount, (await GetAsync<OperationDto>(admin, $"/api/finance/cash/operations/{id}")).Description));
    }

    [Fact]
    public async Task Settle_many_pays_the_chosen_invoices_from_the_proposed_register()
    {
        var admin = await host.AdminAsync();
        var (cash, _) = await host.RegistersAsync(admin);
        var customer = await host.CustomerAsync(admin);
        var ids = new List<Guid>();
        // Two sales of 10 and 20 net. At the 100 to 123 ratio seen above they owe 12.3 and 24.6,
        // which is the 36.9 total checked in the preview.
        foreach (var net in new[] { 10m, 20m })
            ids.Add((await GetAsync<SettlementDto>(admin, $"/api/finance/settlements/source/{await host.SellAsync(admin, customer, net)}")).Id);

        // The settlement ids go in a comma-joined query string, and the type filter makes the
        // proposal choose among cash registers.
        var proposal = await GetAsync<PaymentProposalDto>(admin, $"/api/finance/cash/payment-proposal?settlements={string.Join(',', ids)}&type=Cash");
        Assert.Equal(cash, proposal.RegisterId);
        // OneOperation asks for a single operation covering every chosen settlement. The result's
        // Operations count of 1 checks exactly that.
        var request = new SettleManyRequest { SettlementIds = ids, RegisterId = cash, DateMode = SettleDateMode.Today, OneOperation = true };
        var preview = await PostAsync<SettleManyRequest, SettleManyPreviewDto>(admin, "/api/finance/cash/settle-many/preview", request);
        Assert.Equal((2, 36.9m, true), (preview.Count, preview.Total, preview.CanSettle));

        var result = await PostAsync<SettleManyRequest, SettleManyResultDto>(admin, "/api/finance/cash/settle-many", request);
        Assert.Equal((1, 2, 36.9m), (result.Operations, result.Settled, result.Amount));
        foreach (var id in ids)
            Assert.Equal(SettlementStatus.Settled, (await GetAsync<SettlementDto>(admin, $"/api/finance/settlements/{id}")).Status);
        // A request with no settlement ids fails validation with 400.
        Assert.Equal(400, (await RefusalAsync(admin.PostAsJsonAsync("/api/finance/cash/settle-many", new SettleManyRequest { RegisterId = cash }, ApiJson.Options))).Status);
    }

    [Fact]
    public async Task A_cashier_works_only_on_the_registers_of_their_points_and_an_account_of_a_customer_without_tax_id_stays_unchecked()
    {
        var admin = await host.AdminAsync();
        var (cash, bank) = await host.RegistersAsync(admin);
        // The cashier holds only the view and operate permissions. The test name says registers
        // are reachable through the user's points of sale, and the assertions below show only the
        // cash register is.
        var cashier = await host.UserAsync("cashier", "finance.cash.view", "finance.cash.operate");

        await PostAsync(cashier, "/api/finance/cash/operations", new SaveOperationRequest { RegisterId = cash, Direction = CashDirection.Income, Amount = 1m });
        // The bank register isn't reachable through the cashier's points, so it is refused with a
        // rule code, not a permission status.
        Assert.Equal((422, "register_not_assigned"), await RefusalAsync(cashier.PostAsJsonAsync("/api/finance/cash/operations",
            new SaveOperationRequest { RegisterId = bank, Direction = CashDirection.Expense, Amount = 1m }, ApiJson.Options)));
        Assert.Equal([cash], (await GetAsync<List<RegisterBalanceDto>>(cashier, "/api/finance/cash/balances")).Select(b => b.Id));
        // Opening a report needs a permission the cashier lacks, so it fails with 403 before any
        // rule is checked.
        Assert.Equal(403, (await RefusalAsync(cashier.PostAsJsonAsync($"/api/finance/cash/registers/{cash}/reports", new OpenReportRequest(), ApiJson.Options))).Status);
        // A zero amount with no direction fails validation with 400.
        Assert.Equal(400, (await RefusalAsync(cashier.PostAsJsonAsync("/api/finance/cash/operations", new SaveOperationRequest { RegisterId = cash, Amount = 0m }, ApiJson.Options))).Status);

        // A freshly made customer is used. Per the test name it has no tax id, so the account
        // can't be checked and Checked comes back false.
        var check = await PostAsync<CheckAccountRequest, AccountCheckDto>(cashier, "/api/finance/cash/operations/check-account",
            new CheckAccountRequest { CustomerId = await host.CustomerAsync(admin), Account = BankAccount, Amount = 10m });
        Assert.False(check.Checked);
    }
}
