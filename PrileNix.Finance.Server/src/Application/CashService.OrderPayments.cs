using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using PrileNix.Contracts.Server;
using PrileNix.Domain;
using PrileNix.Finance.Contracts;
using PrileNix.Finance.Server.Domain;
using PrileNix.Finance.Server.Infrastructure;
using PrileNix.Sales.Contracts;

namespace PrileNix.Finance.Server.Application;

/// <summary>
/// Cash and money ledger operations – cash moves, payments against sales
/// orders with their refunds and advance invoices, and customer deposits,
/// each recorded in the open report of a register.
/// </summary>
public sealed partial class CashService
{
    /// <summary>
    /// One-time cash-in and expense operations.
    /// </summary>
    public async Task<CashMoveResult> MoveAsync(
        CashMoveRequest request, CashDirection direction, CancellationToken cancellationToken)
    {
        // Zero and negative amounts are refused before any register is looked up.
        if (request.Amount <= 0)
        {
            throw new DomainException("operation_amount_invalid");
        }

        Register register = await PointRegisterAsync(
            request.PointOfSaleId, cancellationToken);
        // Fails if the register has no open report, so nothing is recorded outside a daily report.
        CashReport report = await OpenReportOfAsync(register, cancellationToken);

        // A description that is too long is cut to the limit rather than rejected.
        string description = request.Description.Length > MaxDescription
            ? request.Description[..MaxDescription]
            : request.Description;

        CashOperation operation = await RecordAsync(
            register, report, direction, calendar.Today, request.Amount,
            request.CustomerId, request.CustomerName, description,
            request.SourceId, cancellationToken);

        return new CashMoveResult(operation.Id, operation.Number);
    }

    /// <summary>
    /// Books a payment against a sales order, on the date and with the
    /// description chosen by the cashier. The settlement remembers the
    /// order and can be refunded later.
    /// </summary>
    public Task<Guid> ReceiveOrderPaymentAsync(
        Guid orderId, ReceiveOrderPaymentRequest request, CashAccess access,
        CancellationToken cancellationToken) =>
        unitOfWork.ExecuteAsync(async ct =>
        {
            if (request.Amount <= 0)
            {
                throw new DomainException("operation_amount_invalid");
            }

            // A re-sent request with the same reference books nothing –
            // the settlement it created is answered.
            string? reference = string.IsNullOrWhiteSpace(request.TransactionId)
                ? null : request.TransactionId.Trim();
            // A blank or missing reference turns deduplication off, so every such request books a
            // new payment. The reference is trimmed, so surrounding spaces still match.
            if (reference is not null)
            {
                // Only order payments are searched, so the same reference on another kind of
                // settlement does not block this one.
                Guid? existing = await db.Settlements.AsNoTracking()
                    .Where(s => s.Source == SettlementSource.OrderPayment
                             && s.ExternalReference == reference)
                    .Select(s => (Guid?)s.Id)
                    .FirstOrDefaultAsync(ct);
                if (existing.HasValue)
                {
                    return existing.Value;
                }
            }

            SalesOrderSnapshot order = await orders.GetAsync(orderId, ct)
                ?? throw new NotFoundException("SalesOrder", orderId);
            // Invoiced and cancelled orders take no further payments.
            if (order.Status is SalesOrderStatus.Invoiced or SalesOrderStatus.Cancelled)
            {
                throw new DomainException("order_payment_closed", order.Number);
            }
            // Only orders without a currency can be paid here.
            if (order.Currency is not null)
            {
                throw new DomainException("order_currency_payment", order.Number);
            }

            Register register = await RegisterAsync(request.RegisterId, access, ct);
            CashReport report = await OpenReportOfAsync(register, ct);
            // The operation and the settlement share this date, which falls back to today.
            DateOnly date = request.Date ?? calendar.Today;
            string description = string.IsNullOrWhiteSpace(request.Description)
                ? localizer["Finance.OrderPayment.For", order.Number].Value
                : request.Description.Trim();

            CashOperation operation = await RecordAsync(
                register, report, CashDirection.Income, date, request.Amount,
                order.CustomerId, order.CustomerName, description, order.Id, ct);
            // A cash register books the method as cash; every other register type counts as a
            // transfer.
            string method = register.Type == RegisterType.Cash
                ? "Cash" : "Transfer";
            Settlement payable = Settlement.OrderPayment(
                order.Id, operation.Number, order.CustomerId, order.CustomerName,
                order.CustomerTaxId, description, date, request.Amount,
                register.PointOfSaleId, reference, clock.GetUtcNow(),
                request.InvoiceRequested, method);
            db.Settlements.Add(payable);
            payable.ReportOrderPaymentReceived(
                order.Number, method, order.PointOfSaleId, operation.Id);

            await db.SaveChangesAsync(ct);
            // The total is read back from the database, so it runs after the save; before it, the
            // new settlement would not be counted.
            payable.ReportOrderPayments(await PaidForOrderAsync(order.Id, ct));
            return payable.Id;
        }, cancellationToken);

    /// <summary>
    /// Adds the kept amount of every payment on the order, so refunds and invoice allocations are
    /// left out of the total.
    /// </summary>
    private async Task<decimal> PaidForOrderAsync(Guid orderId, CancellationToken cancellationToken) =>
        (await db.Settlements.AsNoTracking()
            .Include(s => s.Allocations)
            .Where(s => s.Source == SettlementSource.OrderPayment
                     && s.SourceDocumentId == orderId)
            .ToListAsync(cancellationToken))
        .Sum(KeptAmount);

    /// <summary>
    /// Repays an order payment – the register outflow settles the
    /// payment, and an advance invoice issued for it is corrected.
    /// </summary>
    public Task<CashPosting> RefundOrderPaymentAsync(
        Guid payableId, RefundOrderPaymentRequest request, CashAccess access,
        CancellationToken cancellationToken) =>
        unitOfWork.ExecuteAsync(async ct =>
        {
            Settlement payable = await db.Settlements.Include(s => s.Allocations)
                .SingleOrDefaultAsync(s => s.Id == payableId, ct)
                ?? throw new NotFoundException(nameof(Settlement), payableId);
            if (payable.Source is not SettlementSource.OrderPayment)
            {
                throw new DomainException("order_payment_unknown");
            }
            if (request.Amount <= 0)
            {
                throw new DomainException("operation_amount_invalid");
            }
            // A refund can take back at most what is still open on the payment, across all earlier
            // refunds and settlements.
            if (request.Amount > payable.Remaining)
            {
                throw new DomainException("order_payment_refund_exceeds", payable.Remaining);
            }

            Register register = await RegisterAsync(request.RegisterId, access, ct);
            CashReport report = await OpenReportOfAsync(register, ct);

            CashOperation operation = await RecordAsync(
                register, report, CashDirection.Expense, calendar.Today,
                request.Amount, payable.CustomerId, payable.CustomerName,
                localizer["Finance.OrderPayment.Refund", payable.Number].Value,
                payable.SourceDocumentId, ct);
            // Ties the outflow to the payment, which lowers its remaining amount for later
            // refunds.
            operation.Settle(payable, request.Amount);

            // The advance invoice follows the money back.
            if (payable.AdvanceInvoiceId is { } advanceInvoiceId)
            {
                // The correction is for the refunded amount only, dated today, whatever the
                // payment's own date was.
                await advanceInvoices.CorrectAsync(
                    advanceInvoiceId, request.Amount, calendar.Today, ct);
            }

            await db.SaveChangesAsync(ct);
            if (payable.SourceDocumentId is { } orderId)
            {
                // Runs after the save so the total read back includes this refund. A settlement
                // without a source document has no order to report on.
                payable.ReportOrderPayments(await PaidForOrderAsync(orderId, ct));
            }
            return new CashPosting(operation.Id, operation.Number);
        }, cancellationToken);

    /// <summary>
    /// The payments taken against a sales order, oldest first – with the
    /// order total, paid and owed.
    /// </summary>
    public async Task<OrderPaymentsDto> OrderPaymentsAsync(
        Guid orderId, CancellationToken cancellationToken)
    {
        SalesOrderSnapshot order = await orders.GetAsync(orderId, cancellationToken)
            ?? throw new NotFoundException("SalesOrder", orderId);
        List<Settlement> settlements = await db.Settlements.AsNoTracking()
            .Include(s => s.Allocations)
            .Where(s => s.Source == SettlementSource.OrderPayment
                     && s.SourceDocumentId == orderId)
            .OrderBy(s => s.IssueDate).ThenBy(s => s.CreatedAt)
            .ToListAsync(cancellationToken);
        // Paid sums settlement amounts less refunds, while each row also shows what is kept after
        // refunds and invoice allocations. Owed never goes below zero: a total of 100 with 120 paid gives 0 owed.
        decimal paid = settlements.Sum(s => s.Amount - s.Allocations.Where(a => a.OperationId is not null).Sum(a => a.Amount));
        return new OrderPaymentsDto(
            orderId, order.GrossTotal, paid, Math.Max(0, order.GrossTotal - paid),
            settlements.Select(s => new OrderPaymentDto(
                s.Id, s.Number, s.IssueDate, s.Amount, KeptAmount(s),
                s.Description, s.ExternalReference)
            {
                AdvanceInvoiceId = s.AdvanceInvoiceId, AdvanceInvoiceNumber = s.AdvanceInvoiceNumber,
                NeedsAdvanceInvoice = s.NeedsAdvanceInvoice, InvoiceRequested = s.InvoiceRequested,
                AdvanceInvoiceDeadline = s.NeedsAdvanceInvoice ? AdvanceRules.Deadline(s.IssueDate) : null,
            }).ToList())
            { Currency = order.Currency };
    }

    /// <summary>
    /// What issuing an advance invoice for the order payment would book.
    /// </summary>
    public async Task<AdvancePreviewDto> AdvancePreviewAsync(
        Guid payableId, CancellationToken cancellationToken)
    {
        Settlement payable = await OrderPaymentAsync(payableId, cancellationToken);
        // The preview uses the kept amount, the same figure the issue books.
        return await advanceInvoices.PreviewAsync(
            payable.SourceDocumentId!.Value, KeptAmount(payable), payable.IssueDate,
            cancellationToken);
    }

    /// <summary>
    /// Issues the advance invoice for an order payment, once. The
    /// remembered link lets the refund correct it.
    /// </summary>
    public Task<IssuedAdvanceDocument> IssueAdvanceInvoiceAsync(
        Guid payableId, IssueAdvanceInvoiceRequest request, CancellationToken cancellationToken) =>
        unitOfWork.ExecuteAsync(async ct =>
        {
            // Loaded with tracking so the context tracks the link set below.
            Settlement payable = await OrderPaymentAsync(
                payableId, ct, tracking: true);
            // Only one advance invoice per payment; a second issue is rejected rather than
            // replacing the link.
            if (payable.AdvanceInvoiceId is not null)
            {
                throw new DomainException("advance_invoice_exists");
            }

            // Refunds and invoice allocations reduce the amount: a payment of 100 with 30 allocated
            // to invoices gives an advance of 70.
            decimal kept = KeptAmount(payable);
            // A payment already fully covered by invoices has nothing left to invoice.
            if (kept <= 0)
            {
                throw new DomainException("advance_amount_invalid");
            }
            IssuedAdvanceDocument document = await advanceInvoices.IssueAsync(
                new AdvanceInvoiceRequest(
                    payable.SourceDocumentId!.Value, payable.Id, kept,
                    payable.IssueDate, request.IssueDate ?? calendar.Today)
                { Notes = request.Notes },
                ct);
            // The stored id is what a later refund passes to the correction.
            payable.LinkAdvanceInvoice(document.DocumentId, document.Number);
            return document;
        }, cancellationToken);

    /// <summary>
    /// What remains of the advance once refunds (allocations made by a register operation) and
    /// invoice settlements are deducted.
    /// </summary>
    private static decimal KeptAmount(Settlement payable) =>
        payable.Amount - payable.Allocations
            .Where(a => a.OperationId is not null || a.CounterpartId is not null).Sum(a => a.Amount);

    private async Task<Settlement> OrderPaymentAsync(
        Guid payableId, CancellationToken cancellationToken, bool tracking = false)
    {
        IQueryable<Settlement> source = db.Settlements.Include(s => s.Allocations);
        // Read-only lookups skip tracking; only callers that change the payment ask for it.
        IQueryable<Settlement> query = tracking ? source : source.AsNoTracking();
        Settlement payable = await query
            .SingleOrDefaultAsync(s => s.Id == payableId, cancellationToken)
            ?? throw new NotFoundException(nameof(Settlement), payableId);
        if (payable.Source is not SettlementSource.OrderPayment)
        {
            throw new DomainException("order_payment_unknown");
        }
        return payable;
    }

    /// <summary>
    /// An unapplied advance ("avans") for the customer – a cash-in
    /// recorded without a sales document and kept in the settlement
    /// ledger.
    /// </summary>
    public async Task<DepositPosting> TakeDepositAsync(
        DepositRequest request, CancellationToken cancellationToken)
    {
        if (request.Amount <= 0)
        {
            throw new DomainException("operation_amount_invalid");
        }

        // A customer id the lookup does not return counts as unknown.
        CustomerSnapshot customer = (await customers
            .GetAsync([request.CustomerId], cancellationToken))
            .GetValueOrDefault(request.CustomerId)
            ?? throw new DomainException("customer_unknown");

        Register register = await PointRegisterAsync(
            request.PointOfSaleId, cancellationToken);
        CashReport report = await OpenReportOfAsync(register, cancellationToken);
        DateOnly date = calendar.Today;

        // The deposit is created without a sales document, so it stays unapplied until it is
        // settled or repaid.
        Settlement payable = Settlement.Deposit(
            request.SourceId, request.SourceNumber, customer.Id, customer.Name,
            customer.TaxId, request.Description, date, request.Amount,
            request.PointOfSaleId, clock.GetUtcNow());
        db.Settlements.Add(payable);

        CashOperation operation = await RecordAsync(
            register, report, CashDirection.Income, date, request.Amount,
            customer.Id, customer.Name, request.Description, request.SourceId, cancellationToken);

        return new DepositPosting(payable.Id, operation.Id, operation.Number);
    }

    /// <summary>
    /// Repays an advance from the point of sale's register.
    /// </summary>
    public async Task<CashPosting> RefundDepositAsync(
        Guid payableId, Guid pointOfSaleId, decimal amount, string? description,
        CancellationToken cancellationToken)
    {
        Settlement payable = await db.Settlements.Include(s => s.Allocations)
            .SingleOrDefaultAsync(s => s.Id == payableId, cancellationToken)
            ?? throw new NotFoundException(nameof(Settlement), payableId);
        if (payable.Source is not SettlementSource.Deposit)
        {
            throw new DomainException("deposit_unknown");
        }
        // Zero, negative and over-remaining amounts all give the same error.
        if (amount <= 0 || amount > payable.Remaining)
        {
            throw new DomainException("operation_amount_invalid");
        }

        Register register = await PointRegisterAsync(pointOfSaleId, cancellationToken);
        CashReport report = await OpenReportOfAsync(register, cancellationToken);

        CashOperation operation = await RecordAsync(
            register, report, CashDirection.Expense, calendar.Today, amount,
            payable.CustomerId, payable.CustomerName, description,
            payable.SourceDocumentId, cancellationToken);
        operation.Settle(payable, amount);
        return new CashPosting(operation.Id, operation.Number);
    }
}
