using Microsoft.EntityFrameworkCore;
using PrileNix.Contracts.Server;
using PrileNix.Domain;
using PrileNix.Finance.Contracts;
using PrileNix.Finance.Server.Domain;
using PrileNix.Finance.Server.Infrastructure;
using PrileNix.Contracts;
using PrileNix.Sales.Contracts;

namespace PrileNix.Finance.Server.Application;

/// <summary>Cash flow: registers, cash reports, cash operations, settlements and allocations.</summary>
public sealed partial class CashService
{
    /// <summary>Opens a new cash report after the register's last one. A <c>null</c>
    /// <see cref="OpenReportRequest.FromDate"/> means today — or the last report's end
    /// date when that is not earlier than today.</summary>
    public Task<Guid> OpenReportAsync(Guid registerId, OpenReportRequest request, CashAccess access, CancellationToken cancellationToken) =>
        unitOfWork.ExecuteAsync(async ct =>
        {
            var register = await RegisterAsync(registerId, access, ct);
            var previous = await db.CashReports.Where(r => r.RegisterId == registerId).OrderByDescending(r => r.Ordinal).FirstOrDefaultAsync(ct);
            // A date given in the request always wins. Otherwise a last report ending after today
            // pushes the start to that end date; a last report ending before today, or no previous
            // report, gives today.
            var from = request.FromDate ?? (previous?.ToDate is { } last && last >= calendar.Today
                ? last
                : calendar.Today);
            var report = CashReport.Open(register, previous, from, request.OpeningBalance, clock.GetUtcNow());
            db.CashReports.Add(report);
            return report.Id;
        }, cancellationToken);

    /// <summary>Closes a report. Without a <see cref="CloseReportRequest.ToDate"/> the report
    /// ends today, or on the date of its last operation when that lies later.</summary>
    public Task CloseReportAsync(Guid reportId, CloseReportRequest request, CashAccess access, CancellationToken cancellationToken) =>
        unitOfWork.ExecuteAsync(async ct =>
        {
            var report = await ReportAsync(reportId, access, ct);
            // The cast to a nullable date makes the maximum null for a report with no operations
            // instead of failing on an empty set.
            var lastOperation = await db.Operations.Where(o => o.ReportId == reportId).MaxAsync(o => (DateOnly?)o.Date, ct);
            var today = calendar.Today;
            var to = request.ToDate ?? (lastOperation is { } last && last > today ? last : today);
            report.Close(to, lastOperation, clock.GetUtcNow());
        }, cancellationToken);

    /// <summary>Reopens a report. Only the register's last report may be reopened.</summary>
    public Task ReopenReportAsync(Guid reportId, CashAccess access, CancellationToken cancellationToken) =>
        unitOfWork.ExecuteAsync(async ct =>
        {
            var report = await ReportAsync(reportId, access, ct);
            // Only reports with a higher ordinal on the same register block reopening.
            var hasLater = await db.CashReports.AnyAsync(r => r.RegisterId == report.RegisterId && r.Ordinal > report.Ordinal, ct);
            if (hasLater) throw new DomainException("cash_report_not_last", report.Number);
            report.Reopen();
        }, cancellationToken);

    /// <summary>Throws <see cref="NotFoundException"/> when there is no operation with this identifier.</summary>
    public async Task<OperationDto> GetOperationAsync(Guid id, CancellationToken cancellationToken)
    {
        var operation = await db.Operations.AsNoTracking().SingleOrDefaultAsync(o => o.Id == id, cancellationToken)
            ?? throw new NotFoundException(nameof(CashOperation), id);
        return await OperationAsync(operation, cancellationToken);
    }

    /// <summary>Posts money onto the register's open report and optionally applies the
    /// operation to pending settlements. On a bank register an outflow may carry the
    /// counterparty's account, which is checked against the whitelist.</summary>
    public Task<Guid> AddOperationAsync(SaveOperationRequest request, CashAccess access, CancellationToken cancellationToken) =>
        unitOfWork.ExecuteAsync(async ct =>
        {
            var register = await RegisterAsync(request.RegisterId, access, ct);
            var report = await OpenReportOfAsync(register, ct);
            string? customerName = null;
            if (request.CustomerId is { } customerId)
            {
                // An unknown customer stops the operation before anything is recorded.
                if (!(await customers.GetAsync([customerId], ct)).TryGetValue(customerId, out var customer))
                    throw new DomainException("customer_unknown");
                customerName = customer.Name;
            }

            var operation = await RecordAsync(register, report, request.Direction, request.Date ?? calendar.Today, request.Amount,
                request.CustomerId, customerName, request.Description, null, ct);
            if (register.Type == RegisterType.Bank && request.Direction == CashDirection.Expense &&
                !string.IsNullOrWhiteSpace(request.CounterpartyAccount))
            {
                // The account is checked when the customer is known; otherwise it is saved unchecked.
                var checked_ = request.CustomerId is { } accountCustomerId
                    ? await CheckAccountAsync(new CheckAccountRequest { CustomerId = accountCustomerId, Account = request.CounterpartyAccount, Amount = request.Amount, Date = operation.Date }, ct)
                    : null;
                // A verification is stored only when the verifier actually answered; otherwise the
                // account is kept without one.
                operation.SetCounterpartyAccount(request.CounterpartyAccount,
                    checked_?.Checked == true ? new BankAccountVerification(checked_.OnWhiteList, checked_.RequestId!, checked_.CheckedAt!.Value) : null);
            }
            // Allocations run after the operation is recorded so they can reference it.
            await SettleAsync(operation, request.Allocations, ct);
            return operation.Id;
        }, cancellationToken);

    /// <summary>Checks a customer's bank account against the whitelist. The result is
    /// unchecked when no verifier is configured, the customer has no tax id, the account
    /// is empty or the verifier gives no answer.</summary>
    public async Task<AccountCheckDto> CheckAccountAsync(CheckAccountRequest request, CancellationToken cancellationToken)
    {
        // The whitelist is checked as of the payment date.
        var verifier = verifiers.FirstOrDefault();
        var customer = (await customers.GetAsync([request.CustomerId], cancellationToken)).GetValueOrDefault(request.CustomerId);
        // An unknown customer leads to an unchecked result here, not an error.
        if (verifier is null || string.IsNullOrWhiteSpace(customer?.TaxId) || string.IsNullOrWhiteSpace(request.Account))
            return new AccountCheckDto(false, false, null, null);

        var verification = await verifier.VerifyAsync(customer.TaxId, request.Account, request.Amount, request.Date ?? calendar.Today, cancellationToken);
        return verification is null
            ? new AccountCheckDto(false, false, null, null)
            : new AccountCheckDto(true, verification.OnWhiteList, verification.RequestId, verification.CheckedAt);
    }

    /// <summary>Applies an operation to settlements — from the operation card.</summary>
    public Task SettleAsync(Guid operationId, IReadOnlyList<AllocationRequest> allocations, CashAccess access, CancellationToken cancellationToken) =>
        unitOfWork.ExecuteAsync(async ct =>
        {
            var operation = await db.Operations.SingleOrDefaultAsync(o => o.Id == operationId, ct) ?? throw new NotFoundException("CashOperation", operationId);
            await RegisterAsync(operation.RegisterId, access, ct);
            var report = await db.CashReports.SingleAsync(r => r.Id == operation.ReportId, ct);
            // Allocating from the operation card is allowed only while its report is open.
            report.RequireOpen();
            await SettleAsync(operation, allocations, ct);
        }, cancellationToken);

    /// <summary>Deletes an operation: cancels its settlements (allocations return) and reverses it in the report.</summary>
    public Task DeleteOperationAsync(Guid operationId, CashAccess access, CancellationToken cancellationToken) =>
        unitOfWork.ExecuteAsync(async ct =>
        {
            var operation = await db.Operations.SingleOrDefaultAsync(o => o.Id == operationId, ct) ?? throw new NotFoundException("CashOperation", operationId);
            var register = await RegisterAsync(operation.RegisterId, access, ct);
            var report = await db.CashReports.SingleAsync(r => r.Id == operation.ReportId, ct);
            // The report's balance is reversed before any allocation or payment line is touched.
            report.Remove(operation.Direction, operation.Amount, register.AllowsNegativeBalance);
            // This is an untracked snapshot, so removing allocations from the tracked settlements
            // below does not change the list being looped over.
            var paid = await db.Allocations.AsNoTracking().Where(a => a.OperationId == operationId).ToListAsync(ct);
            // One settlement can hold several allocations from this operation, so it is loaded
            // once. Every settlement named here is loaded, which the Single lookup below relies
            // on.
            var ids = paid.Select(a => a.SettlementId).Distinct().ToList();
            var settlements = await db.Settlements.Include(s => s.Allocations).Where(s => ids.Contains(s.Id)).ToListAsync(ct);
            foreach (var allocation in paid)
            {
                settlements.Single(s => s.Id == allocation.SettlementId).RemoveAllocation(allocation.Id);
                // Each undone allocation gives its used amount back to the operation.
                operation.Release(allocation.Used);
            }
            var payment = await OrderPaymentOfAsync(operation, ct);
            if (payment is not null)
            {
                // The linked payment line is released and removed together with the operation.
                await ReleaseOrderPaymentAsync(payment, 0, ct);
                // This line's kept amount is taken off the order's paid total because the line is
                // removed in the same step.
                payment.ReportOrderPayments(await PaidForOrderAsync(payment.SourceDocumentId!.Value, ct) - KeptAmount(payment));
                db.Settlements.Remove(payment);
            }
            else
            {
                // Without its own payment line, the order's existing payment line is still updated
                // when the operation points at an order.
                await ReportOrderPaymentsAsync(operation, ct);
            }
            db.Operations.Remove(operation);
        }, cancellationToken);

    /// <summary>Edits an operation: rounds the amount, moves the report's balance by the
    /// difference and updates a linked order payment line. The customer cannot change while
    /// the operation pays an order. On a bank register an outflow's counterparty account is
    /// checked again.</summary>
    public Task UpdateOperationAsync(Guid operationId, UpdateOperationRequest request, CashAccess access, CancellationToken cancellationToken) =>
        unitOfWork.ExecuteAsync(async ct =>
        {
            var operation = await db.Operations.SingleOrDefaultAsync(o => o.Id == operationId, ct) ?? throw new NotFoundException("CashOperation", operationId);
            var register = await RegisterAsync(operation.RegisterId, access, ct);
            var report = await db.CashReports.SingleAsync(r => r.Id == operation.ReportId, ct);
            // Rounds to cents with halves away from zero. For example, 10.005 becomes 10.01 and
            // -10.005 becomes -10.01. It is done before the comparison below, so a difference past
            // the cents does not count as a change.
            var amount = Math.Round(request.Amount, 2, MidpointRounding.AwayFromZero);
            var payment = await OrderPaymentOfAsync(operation, ct);
            string? customerName = operation.CustomerName;
            if (request.CustomerId != operation.CustomerId)
            {
                // The customer is locked while an order payment line is tied to this operation.
                if (payment is not null) throw new DomainException("operation_customer_allocated", operation.Number);
                customerName = null;
                if (request.CustomerId is { } customerId)
                {
                    var known = await customers.GetAsync([customerId], ct);
                    if (!known.TryGetValue(customerId, out var customer)) throw new DomainException("customer_unknown");
                    customerName = customer.Name;
                }
            }
            if (payment is not null)
            {
                // The linked payment line follows the operation's amount, date and description.
                if (amount != operation.Amount) await ReleaseOrderPaymentAsync(payment, amount, ct);
                payment.ChangeOrderPayment(amount, request.Date, request.Description);
            }
            // The old amount is captured before the update so the report can move by the
            // difference. For example, an inflow changed from 100 to 120 moves the balance by 20.
            var was = operation.Amount;
            operation.Update(request.Date, amount, request.CustomerId, customerName, request.Description);
            report.Change(operation.Direction, was, amount, request.Date, calendar.Today, register.AllowsNegativeBalance);
            if (register.Type == RegisterType.Bank && operation.Direction == CashDirection.Expense)
            {
                // This uses the customer after the update. Unlike adding, it runs even with a
                // blank account, so the stored account always takes the request's value.
                var checked_ = operation.CustomerId is { } accountCustomerId && !string.IsNullOrWhiteSpace(request.CounterpartyAccount)
                    ? await CheckAccountAsync(new CheckAccountRequest { CustomerId = accountCustomerId, Account = request.CounterpartyAccount, Amount = amount, Date = operation.Date }, ct)
                    : null;
                operation.SetCounterpartyAccount(request.CounterpartyAccount,
                    checked_?.Checked == true ? new BankAccountVerification(checked_.OnWhiteList, checked_.RequestId!, checked_.CheckedAt!.Value) : null);
            }
            await db.SaveChangesAsync(ct);
            await ReportOrderPaymentsAsync(operation, ct);
        }, cancellationToken);

    /// <summary>The order's payment line booked for an inflow operation, or null when none.</summary>
    private async Task<Settlement?> OrderPaymentOfAsync(CashOperation operation, CancellationToken cancellationToken) =>
        operation.Direction == CashDirection.Income && operation.SourceDocumentId is { } orderId
            ? await db.Settlements.Include(s => s.Allocations).SingleOrDefaultAsync(
                s => s.Source == SettlementSource.OrderPayment && s.SourceDocumentId == orderId && s.Number == operation.Number, cancellationToken)
            : null;

    /// <summary>Undoes the payment line's allocations unless its settled amount stays within <paramref name="keep"/>.</summary>
    private async Task ReleaseOrderPaymentAsync(Settlement payment, decimal keep, CancellationToken cancellationToken)
    {
        // Lines tied to an advance invoice or carrying negative allocations are rejected before
        // the keep test, even when nothing would be undone.
        if (payment.AdvanceInvoiceId is not null) throw new DomainException("operation_payment_advance_invoice", payment.Number);
        if (payment.Allocations.Any(a => a.Amount < 0)) throw new DomainException("operation_payment_refunded", payment.Number);
        if (payment.SettledAmount <= keep) return;
        // The ids are copied first so the loop does not depend on the collection staying unchanged
        // while allocations are undone.
        foreach (var allocationId in payment.Allocations.Select(a => a.Id).ToList())
            await settlements.UndoAllocationAsync(allocationId, cancellationToken);
    }

    /// <summary>Updates the order's payment line with what has been paid for the order.</summary>
    private async Task ReportOrderPaymentsAsync(CashOperation operation, CancellationToken cancellationToken)
    {
        if (operation.SourceDocumentId is not { } orderId) return;
        // Pending changes are saved so the queries that follow see this operation's new state.
        await db.SaveChangesAsync(cancellationToken);
        // This takes any order-accounting line of the order, not only the one matching this
        // operation's number.
        var payment = await db.Settlements.FirstOrDefaultAsync(
            s => s.Source == SettlementSource.OrderPayment && s.SourceDocumentId == orderId, cancellationToken);
        if (payment is not null) payment.ReportOrderPayments(await PaidForOrderAsync(orderId, cancellationToken));
    }

    /// <summary>Undoes a single allocation — from the operation card.</summary>
    public async Task UndoAllocationAsync(Guid allocationId, CashAccess access, CancellationToken cancellationToken)
    {
        var allocation = await db.Allocations.AsNoTracking().SingleOrDefaultAsync(a => a.Id == allocationId, cancellationToken) ?? throw new NotFoundException("Allocation", allocationId);
        // Only allocations made from an operation can be undone here. Access is checked against
        // that operation's register.
        if (allocation.OperationId is not { } operationId) throw new DomainException("allocation_not_from_operation");
        var registerId = await db.Operations.Where(o => o.Id == operationId).Select(o => o.RegisterId).SingleAsync(cancellationToken);
        await RegisterAsync(registerId, access, cancellationToken);
        await settlements.UndoAllocationAsync(allocationId, cancellationToken);
    }
}
