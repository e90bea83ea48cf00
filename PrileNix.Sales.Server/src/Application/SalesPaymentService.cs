/*
 * Records payments against sales documents and customer payments received on sales orders.
 * Document payments resolve their document chain through SalesPaymentChains, and order payments
 * are read through OrderPaymentLedger. Every write method first calls mode.EnsureEnabled and runs
 * inside unitOfWork.ExecuteAsync, adding or removing SalesPayment rows on the shared
 * SalesDbContext. The read methods DocumentAsync and OrderAsync return an "Off" result when the
 * mode is disabled instead of throwing. Document payments and their removals go to document
 * history through Record. Order payments can be refunded up to what remains of them, and can have
 * an advance invoice issued and linked through SalesAdvanceInvoices.
 */
using Microsoft.EntityFrameworkCore;
using PrileNix.Contracts.Server;
using PrileNix.Domain;
using PrileNix.Sales.Contracts;
using PrileNix.Sales.Server.Domain;
using PrileNix.Sales.Server.Infrastructure;

namespace PrileNix.Sales.Server.Application;

/// <summary>
/// Plačilni modul: plačila dokumentov prodaje in kupčeva plačila naročil. Verigo dokumentov razreši
/// <see cref="SalesPaymentChains" />, vsak vpis (plačilo ali odstranitev) pa gre v dnevnik
/// <see cref="IDocumentHistory" /> pod akcijama <see cref="RegisteredAction" /> in <see cref="RevertedAction" />.
/// </summary>
public sealed class SalesPaymentService(
    SalesDbContext db,
    IUnitOfWork unitOfWork,
    SalesPaymentMode mode,
    SalesAdvanceInvoices advances,
    IBusinessCalendar calendar,
    ICurrentUser user,
    IDocumentHistory history,
    TimeProvider clock)
{
    /// <summary>Akcija dnevnika registriranega plačila.</summary>
    public const string RegisteredAction = "Payment";

    /// <summary>Akcija dnevnika odstranjenega plačila.</summary>
    public const string RevertedAction = "PaymentUndone";

    /// <summary>
    /// Exposes only the enabled flag of the injected payment mode.
    /// </summary>
    public SalesPaymentModeDto Mode() => new(mode.Enabled);

    /// <summary>
    /// Loads the chain without tracking and lists its payments ordered by date, then by creation
    /// time. The boolean set per payment is true for payments whose kind is not Document or that
    /// carry an OrderPaymentId, which is the same condition RevertAsync refuses.
    /// </summary>
    public async Task<DocumentPaymentsDto> DocumentAsync(Guid documentId, CancellationToken cancellationToken)
    {
        if (!mode.Enabled)
            return DocumentPaymentsDto.Off;

        var chain = await ChainAsync(documentId, tracking: false, cancellationToken);
        // Mode is on, but this document's chain does not track payments, so the result is Off with
        // Enabled switched back to true.
        if (!chain.Tracked)
            return DocumentPaymentsDto.Off with { Enabled = true };

        // Za vsako plačilo številka dokumenta, ki ga je registriral.
        var numbers = chain.Documents.ToDictionary(d => d.Id, d => d.Number);
        // The number lookup expects every payment's DocumentId to be one of the chain's documents.
        // A payment without a document gets Guid.Empty and a null number.
        return new DocumentPaymentsDto(
            true, chain.Due, chain.Paid, chain.Remaining, chain.Status, chain.DueDate,
            chain.Payments.OrderBy(p => p.Date)
                .ThenBy(p => p.CreatedAt)
                .Select(p => new SalesPaymentDto(
                    p.Id, p.Date, p.Amount, p.PaymentMethod, p.Note,
                    p.DocumentId ?? Guid.Empty, p.DocumentId is { } id ? numbers[id] : null,
                    p.Kind != SalesPaymentKind.Document || p.OrderPaymentId is not null, p.CreatedBy, p.CreatedAt))
                .ToList());
    }

    /// <summary>Registrira plačilo dokumenta (<paramref name="documentId" /> je lahko kateri koli
    /// dokument verige). <c>amount</c> brez vrednosti pomeni plačilo celotnega ostanka.</summary>
    public Task<Guid> RegisterAsync(Guid documentId, RegisterPaymentRequest request, CancellationToken cancellationToken)
        => unitOfWork.ExecuteAsync(async ct =>
        {
            mode.EnsureEnabled();
            var chain = await ChainAsync(documentId, tracking: false, ct);
            if (!chain.Tracked)
                throw new DomainException("payment_not_tracked");
            // A missing amount pays the whole remainder, e.g. due 100, paid 40 gives a payment of
            // 60. Zero is rejected either way, and the error names an already paid document
            // whenever the remainder is zero.
            var amount = request.Amount ?? chain.Remaining;
            if (amount == 0m)
                throw new DomainException(chain.Remaining == 0m ? "document_paid_already" : "payment_amount_invalid");

            // The payment is attached to the requested document, not the chain root. Its method
            // falls back to that document's payment method.
            var document = chain.Documents.Single(d => d.Id == documentId);
            var payment = SalesPayment.ForDocument(
                document.Id, amount, request.Date ?? calendar.Today,
                request.PaymentMethod ?? document.PaymentMethod, request.Note, user.UserName, clock.GetUtcNow());
            // The date is checked on the built payment, which holds the requested date or today.
            // Throwing here happens before the payment is added.
            if (payment.Date > calendar.Today)
                throw new DomainException("payment_date_future");
            db.Payments.Add(payment);
            // History shows the chain's paid total moving, e.g. from 40 to 100 for a payment of
            // 60.
            Record(document, RegisteredAction, chain.Paid, chain.Paid + payment.Amount, payment);
            return payment.Id;
        }, cancellationToken);

    /// <summary>Paketno registriranje plačil več dokumentov (<see cref="RegisterPaymentsRequest" />): vsak
    /// dokument dobi plačilo svojega ostanka. Datum in način veljata za vse; dokumenti brez ostanka ali
    /// brez sledenja plačil se preskočijo.</summary>
    public Task<RegisterPaymentsResultDto> RegisterManyAsync(RegisterPaymentsRequest request, CancellationToken cancellationToken)
        => unitOfWork.ExecuteAsync(async ct =>
        {
            mode.EnsureEnabled();
            // The date is validated once for the whole batch, so a future date fails every
            // document, not just one.
            var date = request.Date ?? calendar.Today;
            if (date > calendar.Today)
                throw new DomainException("payment_date_future");
            var registered = 0;
            var skipped = 0;
            // Več izbranih v isti verigi terja plačila le enkrat – drugo plačilo verige bi, brez
            // ponovnega branja stanja, iste dokumente plačalo dvakrat.
            var roots = new HashSet<Guid>();
            // Duplicate IDs are dropped first. Example: A and B from the same chain plus C with
            // nothing left gives registered 1 and skipped 2, because B's root was already added by
            // A.
            foreach (var id in request.DocumentIds.Distinct())
            {
                var chain = await ChainAsync(id, tracking: false, ct);
                if (!chain.Tracked || chain.Remaining <= 0m || !roots.Add(chain.Root.Id))
                {
                    skipped++;
                    continue;
                }
                var document = chain.Documents.Single(d => d.Id == id);
                // Each payment is for the chain's full remainder, with no note.
                var payment = SalesPayment.ForDocument(
                    document.Id, chain.Remaining, date, request.PaymentMethod ?? document.PaymentMethod,
                    null, user.UserName, clock.GetUtcNow());
                db.Payments.Add(payment);
                // Unlike RegisterAsync, the paid total after is taken as chain.Due rather than
                // Paid plus the amount.
                Record(document, RegisteredAction, chain.Paid, chain.Due, payment);
                registered++;
            }
            return new RegisterPaymentsResultDto(registered, skipped);
        }, cancellationToken);

    /// <summary>Odstrani plačilo dokumenta in odstranitev zapiše v dnevnik dokumenta.</summary>
    public Task RevertAsync(Guid paymentId, CancellationToken cancellationToken) => unitOfWork.ExecuteAsync(async ct =>
    {
        mode.EnsureEnabled();
        // Only payments with no TransferredAt can be found here. A transferred payment gives
        // NotFoundException, the same as a missing one.
        var payment = await db.Payments.SingleOrDefaultAsync(p => p.Id == paymentId && p.TransferredAt == null, ct)
                      ?? throw new NotFoundException(nameof(SalesPayment), paymentId);
        // Razveljaviti je mogoče le plačila dokumentov.
        if (payment.Kind != SalesPaymentKind.Document || payment.OrderPaymentId is not null)
            throw new DomainException("payment_not_revertible");

        // The chain is loaded before the removal, so chain.Paid still includes this payment. The
        // history after-value subtracts it, e.g. paid 100 and removing 60 records 40.
        var chain = await ChainAsync(payment.DocumentId!.Value, tracking: false, ct);
        db.Payments.Remove(payment);
        Record(chain.Documents.Single(d => d.Id == payment.DocumentId), RevertedAction, chain.Paid,
            chain.Paid - payment.Amount, payment);
    }, cancellationToken);

    // ----------------- plačila kupca na naročilu -----------------

    /// <summary>Plačila naročila z ostankom po plačilu in skupnimi zneski naročila.</summary>
    public async Task<SalesOrderPaymentsDto> OrderAsync(Guid orderId, CancellationToken cancellationToken)
    {
        if (!mode.Enabled)
            return SalesOrderPaymentsDto.Off(orderId);

        // Unlike the document view, a missing order throws even though only reading is done.
        var order = await db.Orders.AsNoTracking().SingleOrDefaultAsync(o => o.Id == orderId, cancellationToken)
                    ?? throw new NotFoundException(nameof(SalesOrder), orderId);
        var ledger = await OrderLedgerAsync(orderId, cancellationToken);
        // Each row carries the ledger's remainder for that payment, whether an advance invoice is
        // needed given the customer's tax ID, and the deadline AdvanceRules derives from the
        // payment date.
        var rows = ledger.Payments
            .Select(p => new SalesOrderPaymentDto(
                p.Id, p.Date, p.Amount, ledger.Remaining(p), p.PaymentMethod, p.Note,
                p.InvoiceRequested, p.AdvanceInvoiceId, p.AdvanceInvoiceNumber,
                ledger.NeedsAdvanceInvoice(p, order.CustomerTaxId),
                AdvanceRules.Deadline(p.Date)))
            .ToList();
        // Received is the sum of kept amounts. The outstanding figure is clamped at zero, so gross
        // 500 with 600 kept shows 0 rather than -100.
        var received = ledger.Payments.Sum(ledger.Kept);
        return new SalesOrderPaymentsDto(
            true, orderId, order.GrossTotal, received, Math.Max(0m, order.GrossTotal - received),
            Closed(order), rows) { Currency = order.Currency };
    }

    /// <summary>Prejem kupčevega plačila na naročilo. Zaprtemu naročilu ali naročilu v tuji valuti
    /// plačila ni mogoče dodati.</summary>
    public Task<Guid> ReceiveOrderAsync(Guid orderId, ReceiveSalesOrderPaymentRequest request, CancellationToken cancellationToken)
        => unitOfWork.ExecuteAsync(async ct =>
        {
            mode.EnsureEnabled();
            var order = await db.Orders.AsNoTracking().SingleOrDefaultAsync(o => o.Id == orderId, ct)
                        ?? throw new NotFoundException(nameof(SalesOrder), orderId);
            // Closed orders (Invoiced or Cancelled) and orders with any currency set cannot
            // receive payments.
            if (Closed(order))
                throw new DomainException("sales_order_payment_closed", order.Number);
            // Plačilo naročila v tuji valuti bi pomešalo valute z bruto zneski naročila.
            if (order.Currency is not null)
                throw new DomainException("order_currency_payment", order.Number);
            var date = request.Date ?? calendar.Today;
            if (date > calendar.Today)
                throw new DomainException("payment_date_future");
            // The amount is passed through as requested. The payment method falls back to the
            // order's.
            var payment = SalesPayment.ForOrder(
                order.Id, request.Amount, date, request.PaymentMethod ?? order.PaymentMethod,
                request.Note, request.InvoiceRequested, user.UserName, clock.GetUtcNow());
            db.Payments.Add(payment);
            return payment.Id;
        }, cancellationToken);

    /// <summary>Vrnitev kupčevega plačila (največ do ostanka plačila). Če je s plačilom povezan
    /// predračun, se ta popravi za vrnjeni znesek.</summary>
    public Task RefundOrderAsync(Guid paymentId, RefundSalesOrderPaymentRequest request, CancellationToken cancellationToken)
        => unitOfWork.ExecuteAsync(async ct =>
        {
            mode.EnsureEnabled();
            // The payment is read untracked, so the original row is never changed. The refund is a
            // new row built by payment.Refund.
            var payment = await OrderPaymentAsync(paymentId, ct);
            var ledger = await OrderLedgerAsync(payment.OrderId!.Value, ct);
            // The remainder comes from the ledger entry with the same ID. Example: remainder 80,
            // refund 100 is rejected, and the error carries 80. Unlike receiving, the refund date
            // is not checked against today.
            var remaining = ledger.Remaining(ledger.Payments.Single(p => p.Id == paymentId));
            if (request.Amount > remaining)
                throw new DomainException("sales_order_payment_refund_exceeds", remaining);
            var date = request.Date ?? calendar.Today;
            db.Payments.Add(payment.Refund(request.Amount, date, request.Note, user.UserName, clock.GetUtcNow()));
            // A linked advance invoice is corrected by the same amount and date as the refund.
            if (payment.AdvanceInvoiceId is { } invoice)
                // Popravek že izdanega predračuna.
                await advances.CorrectAsync(invoice, request.Amount, date, ct);
        }, cancellationToken);

    /// <summary>Predogled predračuna za plačilo naročila.</summary>
    public async Task<AdvancePreviewDto> AdvancePreviewAsync(Guid paymentId, CancellationToken cancellationToken)
    {
        // Unlike the read methods, a disabled mode throws here instead of returning an Off result.
        mode.EnsureEnabled();
        var payment = await OrderPaymentAsync(paymentId, cancellationToken);
        var ledger = await OrderLedgerAsync(payment.OrderId!.Value, cancellationToken);
        // The preview is based on the amount the ledger keeps for this payment, not its original
        // amount.
        return await advances.PreviewAsync(payment.OrderId!.Value, ledger.Kept(payment), payment.Date, cancellationToken);
    }

    /// <summary>Izda predračun za plačilo naročila in ga poveže s plačilom. Plačilo ne sme imeti že
    /// izdanega predračuna, ohranjeni znesek plačila pa mora biti pozitiven.</summary>
    public Task<IssuedAdvanceDocument> IssueAdvanceAsync(Guid paymentId, IssueSalesAdvanceRequest request, CancellationToken cancellationToken)
        => unitOfWork.ExecuteAsync(async ct =>
        {
            mode.EnsureEnabled();
            // Loaded with tracking, unlike OrderPaymentAsync, so the later LinkAdvanceInvoice
            // change is tracked by the context. This query does not filter on TransferredAt.
            var payment = await db.Payments.SingleOrDefaultAsync(
                              p => p.Id == paymentId && p.Kind == SalesPaymentKind.Order
                                   && p.OrderPaymentId == null, ct)
                          ?? throw new DomainException("sales_order_payment_unknown");
            if (payment.AdvanceInvoiceId is not null)
                throw new DomainException("advance_invoice_exists");
            var ledger = await OrderLedgerAsync(payment.OrderId!.Value, ct);
            // A payment refunded in full keeps 0 and is rejected.
            var amount = ledger.Kept(payment);
            if (amount <= 0m)
                throw new DomainException("advance_amount_invalid");
            // Brez datuma izdaje velja današnji dan.
            var issued = await advances.IssueAsync(new AdvanceInvoiceRequest(
                payment.OrderId!.Value, payment.Id, amount, payment.Date,
                request.IssueDate ?? calendar.Today) { Notes = request.Notes }, ct);
            // The link is set only after the invoice has been issued, so a failing issue leaves
            // the payment unlinked.
            payment.LinkAdvanceInvoice(issued.DocumentId, issued.Number);
            return issued;
        }, cancellationToken);

    /// <summary>
    /// Only Invoiced and Cancelled orders count as closed.
    /// </summary>
    private static bool Closed(SalesOrder order)
        => order.Status is SalesOrderStatus.Invoiced or SalesOrderStatus.Cancelled;

    /// <summary>
    /// Matches only Order-kind rows with no OrderPaymentId and no TransferredAt, read untracked.
    /// Anything else reports an unknown order payment rather than NotFoundException.
    /// </summary>
    private async Task<SalesPayment> OrderPaymentAsync(Guid paymentId, CancellationToken cancellationToken)
        => await db.Payments.AsNoTracking().SingleOrDefaultAsync(
               p => p.Id == paymentId && p.Kind == SalesPaymentKind.Order
                    && p.OrderPaymentId == null && p.TransferredAt == null, cancellationToken)
           ?? throw new DomainException("sales_order_payment_unknown");

    /// <summary>
    /// Passes today's business date to the chain loader. Every caller here asks for an untracked
    /// chain.
    /// </summary>
    internal Task<PaymentChain> ChainAsync(Guid documentId, bool tracking, CancellationToken cancellationToken)
        => SalesPaymentChains.LoadAsync(db, documentId, calendar.Today, tracking, cancellationToken);

    /// <summary>
    /// Loads the order's payment ledger, which supplies per-payment remainders and kept amounts.
    /// </summary>
    internal Task<OrderPaymentLedger> OrderLedgerAsync(Guid orderId, CancellationToken cancellationToken)
        => OrderPaymentLedger.LoadAsync(db, orderId, cancellationToken);

    /// <summary>
    /// The history note reads as the amount with two decimals in the current culture, then the ISO
    /// date, then the method and note. The method and note are each left out when null, with the
    /// parts joined by " · ".
    /// </summary>
    private void Record(SalesDocument document, string action, decimal paidBefore, decimal paidAfter,
        SalesPayment payment)
        => history.Record("sales.document", document.Id, document.Number, action,
            before: new { paid = paidBefore },
            after: new { paid = paidAfter },
            note: $"{payment.Amount:N2} · {payment.Date:yyyy-MM-dd}"
                         + (payment.PaymentMethod is { } m ? $" · {m}" : "")
                         + (payment.Note is { } n ? $" · {n}" : ""));
}
