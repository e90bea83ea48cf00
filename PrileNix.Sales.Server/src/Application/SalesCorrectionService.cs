/*
 * Issues correction documents for sales invoices and receipts. An invoice gets a correction, and a
 * receipt gets either a return to the recipient or a syvario refund at the zero rate. Each entry
 * point first resolves the chain of the original document and its latest correction, then checks
 * with Require that the original may still be changed. CorrectAsync and CorrectToSyvarioAsync run
 * inside unitOfWork.ExecuteAsync: they validate the date, customer, point of sale and payment
 * method, take a number from the sequence and build the replacement through SalesDocument factory
 * methods. CorrectAsync can also move returned goods back into a warehouse before the new document
 * is added to the context.
 */
using Microsoft.EntityFrameworkCore;
using PrileNix.Catalog.Contracts;
using PrileNix.Contracts.Dictionaries;
using PrileNix.Contracts.Server;
using PrileNix.Domain;
using PrileNix.Inventory.Contracts;
using PrileNix.Sales.Contracts;
using PrileNix.Sales.Server.Domain;
using PrileNix.Sales.Server.Infrastructure;

namespace PrileNix.Sales.Server.Application;

/// <summary>Доправление и сторно продажного документа.</summary>
/// <remarks>
/// Счёт исправляется корректировкой, чек — возвратом получателю. Корректирующий документ ссылается
/// на исходный и на исправляемый.
/// </remarks>
public sealed class SalesCorrectionService(
    SalesDbContext db,
    IUnitOfWork unitOfWork,
    IStockReservationService stock,
    IStockCorrections corrections,
    IProductCatalog products,
    INumberSequence numbers,
    IReferenceData dictionaries,
    IBusinessCalendar calendar,
    DocumentPoints points,
    DocumentRates documentRates,
    TimeProvider clock)
{
    /// <summary>Исходная позиция и последнее корректирование цепочки.</summary>
    /// <remarks>
    /// Доправление и сторно адресуются исходному документу, но считать «что уже исправлено» нужно по
    /// последнему: иначе второе исправление повторило бы остаток первого.
    /// </remarks>
    private async Task<(SalesDocument Original, SalesDocument Latest)> ChainAsync(Guid documentId, CancellationToken cancellationToken)
    {
        // The requested document may be any link of the chain. An unknown id throws
        // NotFoundException.
        var doc = await db.Documents.AsNoTracking().Include(d => d.Lines)
                     .SingleOrDefaultAsync(d => d.Id == documentId, cancellationToken)
                 ?? throw new NotFoundException(nameof(SalesDocument), documentId);
        // The document is treated as the original unless it is a correction that carries an
        // OriginalDocumentId.
        var originalId = doc.IsCorrection && doc.OriginalDocumentId is { } o ? o : doc.Id;
        // This reuses the loaded entity when the request already named the original. SingleAsync
        // throws if the referenced original row is missing.
        var original = originalId == doc.Id
            ? doc
            : await db.Documents.AsNoTracking().Include(d => d.Lines).SingleAsync(d => d.Id == originalId, cancellationToken);

        // All three correcting document types share OriginalDocumentId, so one query loads the
        // whole chain and the walk below runs in memory.
        var corrections = await db.Documents.AsNoTracking().Include(d => d.Lines)
            .Where(d => d.OriginalDocumentId == originalId && (d.Type ==
                SalesDocumentType.Correction || d.Type == SalesDocumentType.SyvarioRefund || d.Type == SalesDocumentType.ReceiptReturn))
            .ToListAsync(cancellationToken);

        // Each step moves to the document whose CorrectedDocumentId is the current link. For
        // example, if B corrects original A and C corrects B, latest ends as C. With no
        // corrections, latest stays the original.
        SalesDocument latest = original;
        while (corrections.FirstOrDefault(c => c.CorrectedDocumentId == latest.Id) is { } next)
            latest = next;

        return (original, latest);
    }

    /// <summary>Проверяет, что исправлять исходный документ ещё можно.</summary>
    private static void Require(SalesDocument original, SalesDocument latest)
    {
        // An archived or imported document blocks edits here only when it is itself a correction,
        // and the error always names the original's number.
        if ((latest.IsArchived || latest.ImportSource is not null) && latest.IsCorrection)
            throw new DomainException("document_archived", original.Number);

        // The type of the original decides, not the type of the latest link, so a chain of
        // corrections stays correctable while its root is a receipt or invoice.
        if (original.Type is not (SalesDocumentType.Receipt or SalesDocumentType.Invoice))
            throw new DomainException("correction_not_allowed", original.Number);

        if (original.SettlesAdvances)
            throw new DomainException("correction_final_invoice", original.Number);

        // Only receipts stop once every current line quantity is zero. An invoice with all
        // quantities at zero can still be corrected.
        if (original.Type == SalesDocumentType.Receipt && latest.LineStates().All(l => l.Quantity == 0))
            throw new DomainException("return_nothing_left", original.Number);
    }

    /// <summary>Основа для диалога исправления: последний документ цепочки, его позиции и склад выдачи.</summary>
    /// <remarks>
    /// Склад — склад заказа, из которого выставлен исходный документ, иначе склад его точки продажи.
    /// </remarks>
    public async Task<CorrectionBaseDto> BaseAsync(Guid documentId, CancellationToken cancellationToken)
    {
        // The dialog is built from the latest link, so its lines already include all earlier
        // corrections.
        var (original, latest) = await ChainAsync(documentId, cancellationToken);
        Require(original, latest);
        var order = original.OrderId is { } orderId
            ? await db.Orders.AsNoTracking().Include(o => o.Shipments).SingleOrDefaultAsync(o => o.Id == orderId, cancellationToken)
            : null;
        // The order's warehouse wins. Otherwise the point of sale's warehouse is used, and with
        // neither the result is null.
        var warehouseId = order?.WarehouseId ?? (original.PointOfSaleId is { } pointId
            ? await db.PointsOfSale.AsNoTracking().Where(p => p.Id == pointId).Select(p => (Guid?)p.WarehouseId).SingleOrDefaultAsync(cancellationToken)
            : null);
        // The final flag is set when the original has a goods issue or the order has at least one
        // shipment. With no order, the null comparison yields false.
        return new CorrectionBaseDto(latest.Id, latest.Number, latest.Type, original.Id, original.Number,
            latest.PriceBasis, latest.LineStates(), warehouseId,
            original.GoodsIssueId is not null || order?.Shipments.Count > 0)
        { Currency = latest.CurrencyInfo };
    }

    /// <param name="documentId">Исправляемый документ — последний в цепочке.</param>
    public Task<IssuedSalesDocument> CorrectAsync(Guid documentId, CorrectionRequest request, CancellationToken cancellationToken) =>
        unitOfWork.ExecuteAsync(async ct =>
        {
            var (original, latest) = await ChainAsync(documentId, ct);
            Require(original, latest);
            // Corrections must build on the newest quantities. The error carries the latest number
            // so the caller can retry against it.
            if (latest.Id != documentId)
                throw new DomainException("correction_not_latest", latest.Number);

            // A receipt is refunded through a return. A syvario invoice gets a correction
            // instead.
            var refunds = original.Type == SalesDocumentType.Receipt;

            // Дата выпуска исправления не раньше исходного документа и не позже сегодняшнего дня.
            var issueDate = request.IssueDate ?? calendar.Today;
            // The lower bound is the latest link's issue moment converted to the business zone.
            // For example, 23:30 UTC in a zone two hours ahead falls on the next local day, which
            // becomes the earliest allowed date.
            var earliest = DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(latest.IssuedAt, calendar.Zone).DateTime);
            // Both bounds are inclusive. A request without a date uses today, which always passes
            // the upper bound.
            if (issueDate > calendar.Today || issueDate < earliest)
                throw new DomainException("correction_issue_date", earliest.ToString("yyyy-MM-dd"));

            // Курс проверяется на дату выпуска исправления до того, как документ будет создан.
            if (latest.Currency is not null)
                documentRates.EnsureIssueDay(issueDate, latest.CustomerTaxId);

            var customer = latest.CustomerId is null
                ? null
                : await db.Customers.AsNoTracking().SingleOrDefaultAsync(c => c.Id == latest.CustomerId, ct);
            // An invoice correction needs an existing customer. A receipt return may go without
            // one, and a customer row that cannot be found counts as missing.
            if (!refunds && customer is null)
                throw new DomainException("invoice_requires_customer");

            PointOfSale point;
            // The original's point of sale is preferred over the latest link's. When either has
            // one, the requested point is checked against it; otherwise a point is resolved from
            // the request's point and return warehouse.
            if ((original.PointOfSaleId ?? latest.PointOfSaleId) is { } pointId)
            {
                await points.EnsureWorksAtAsync(pointId, request.PointOfSaleId, ct);
                point = await db.PointsOfSale.AsNoTracking().SingleAsync(p => p.Id == pointId, ct);
            }
            else
                point = await points.RequireAsync(request.PointOfSaleId, request.ReturnWarehouseId, false, ct);

            // Возврат получателю не обязан повторять способ оплаты исходного чека: покупка с
            // предоплатой возвращается наличными, и тогда повтор подсказанного оплатой способа
            // преграждал бы выбранные операции.
            string? paymentMethod = null;
            if (refunds)
            {
                // A blank refund method falls back to the latest document's method. A given one is
                // trimmed before the lookup.
                paymentMethod = string.IsNullOrWhiteSpace(request.RefundMethod)
                    ? latest.PaymentMethod
                    : request.RefundMethod.Trim();
                // An unknown code gives a null kind, which is rejected just like any kind other
                // than cash or card.
                var methodKind = (await dictionaries.GetPaymentMethodsAsync(ct))
                    .FirstOrDefault(m => m.Code == paymentMethod)?.Kind;
                if (methodKind is not (PaymentKind.Cash or PaymentKind.Card))
                    throw new DomainException("payment_method_not_at_counter");
            }

            // Срок оплаты счёта корректировки сохраняет отсрочку исходного документа.
            var issueToday = DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(original.IssuedAt, calendar.Zone).DateTime);
            // The credit term is the original's due day minus its local issue day, floored at
            // zero. For example, issue on day 100 and due on day 114 give 14 days, so a correction
            // issued on day 200 is due on day 214.
            var creditDays = original.DueDate is { } due ? Math.Max(0, due.DayNumber - issueToday.DayNumber) : 0;

            var type = refunds ? SalesDocumentType.ReceiptReturn : SalesDocumentType.Correction;
            // The issue moment is computed before numbering because the sequence takes it as
            // input.
            var issuedAt = IssuedAt(issueDate);
            var number = await numbers.NextAsync(refunds ? "sales.receipt_return" : "sales.correction",
                new NumberingContext { PointOfSale = point.Code }, issuedAt, ct);

            // The loop below writes resolved codes and rates back into the request's line objects,
            // and these same objects are later passed to SalesDocument.Correct.
            var changes = request.Lines;
            var states = latest.LineStates();

            // Ставка приходит кодом. Так в документы не попадает запись, ушедшая в архив.
            var vats = await dictionaries.GetVatRatesAsync(ct);
            foreach (var change in changes)
            {
                var before = states.FirstOrDefault(b => b.LineNo == change.LineNo);
                var original_code = before is null ? null : DictionaryRules.VatCodeOf(before.VatCode, before.VatRate);
                // A line that repeats its previous VAT, compared by trimmed code when a code is
                // given and by rate otherwise, keeps the stored code and rate unchanged. The
                // dictionary lookup for the issue date is then skipped.
                if (before is not null &&
                    (string.IsNullOrWhiteSpace(change.VatCode) ? change.VatRate == before.VatRate : change.VatCode.Trim() == original_code))
                {
                    change.VatCode = original_code!;
                    change.VatRate = before.VatRate;
                    continue;
                }

                // New lines and changed rates are resolved against the dictionary for the issue
                // date, storing its code and rate.
                var rate = ReferenceDataExtensions.ResolveVatRate(vats, change.VatCode, change.VatRate, issueDate);
                change.VatCode = rate.Code;
                change.VatRate = rate.Rate;
            }

            var header = new DocumentHeader(
                number, type,
                customer,
                issuedAt, issueDate,
                point, paymentMethod ?? latest.PaymentMethod,
                0,
                // Единая модель: цены исправления не пересчитываются в сумму без НДС, как и исходный чек.
                PriceBasis.Gross, VatCalculation.LineSum,
                issueDate.AddDays(creditDays))
            {
                Rate = await documentRates.ForCorrectionAsync(original, request, issueDate, ct),
                // Период поставки переносится только в корректировку счёта.
                PeriodFrom = type == SalesDocumentType.Correction ? original.PeriodFrom : null,
                PeriodTo = type == SalesDocumentType.Correction ? original.PeriodTo : null,
            };

            // The before states taken from the latest link and the resolved changes are handed
            // over together, and the document derives the before and after lines from them.
            var replacement = SalesDocument.Correct(header, latest, original, states, changes,
                request.Reason, request.ReasonText, request.PersonName);

            replacement.SetNotes(request.Notes);

            // Stock is touched only when a return warehouse is given. Otherwise the correction
            // changes the document alone.
            if (request.ReturnWarehouseId is { } warehouseId)
            {
                // Every before line is looked up in this dictionary by LineNo, so each one needs a
                // matching after line.
                var after = replacement.Correction().After.ToDictionary(a => a.LineNo);
                var quantities = states
                    .Select(b => (b.ProductId, Returned: b.Quantity - after[b.LineNo].Quantity))
                    .Where(r => r.Returned > 0 && r.ProductId != Guid.Empty)
                    .GroupBy(r => r.ProductId)
                    .Select(g => new StockQuantity(g.Key, g.Sum(r => r.Returned)))
                    .ToList();

                // Услуга возвращается только в документе: строка остаётся, но не влияет на резерв.
                var kinds = await products.GetAsync(quantities.Select(r => r.ProductId), ct);
                // Products absent from the catalog answer stay in the list and are treated as
                // goods.
                quantities = quantities.Where(r => !kinds.TryGetValue(r.ProductId, out var entry) || !entry.IsService).ToList();
                if (quantities.Count > 0)
                {
                    // New movements reference the replacement. Existing issues are searched under
                    // the original document and, if present, its order.
                    var reference = new StockReference(nameof(SalesDocument), replacement.Id);
                    var references = new List<StockReference> { new(nameof(SalesDocument), original.Id) };
                    if (original.OrderId is { } orderId) references.Add(new("SalesOrder", orderId));

                    // Issue movements found under those references are corrected. Quantities with
                    // no matching issue come back in outcome.Unmatched.
                    var outcome = await corrections.CorrectIssuesAsync(references, warehouseId, quantities, reference,
                        number, ct);

                    // Позиции, не найденные среди выдач, возвращаются на склад отдельным движением.
                    var returned = outcome.Unmatched.Count > 0
                        ? await stock.ReturnAsync(reference, warehouseId, outcome.Unmatched, number, ct)
                        : null;
                    // The recorded movement is the first issue correction, otherwise the separate
                    // return. All movement numbers are joined with commas.
                    var movement = outcome.Corrections.FirstOrDefault() ?? returned;
                    replacement.RecordStockReturn(movement!.MovementId,
                        string.Join(", ", outcome.Corrections.Select(c => c.MovementNumber)
                            .Concat(returned is null ? Array.Empty<string>() : new[] { returned.MovementNumber })));
                }
            }

            // Nothing here saves explicitly; the document is only added to the context within the
            // delegate run by the unit of work.
            db.Documents.Add(replacement);
            return new IssuedSalesDocument(replacement.Id, replacement.Number, replacement.NetTotal, replacement.GrossTotal);
        }, cancellationToken);

    /// <summary>Сторно чека возвратом syvario по нулевой ставке.</summary>
    public Task<IssuedSalesDocument> CorrectToSyvarioAsync(SyvarioCorrectionRequest request, CancellationToken cancellationToken) =>
        unitOfWork.ExecuteAsync(async ct =>
        {
            // Unlike CorrectAsync, the receipt id need not be the latest link; the chain is
            // resolved from it.
            var (original, latest) = await ChainAsync(request.ReceiptId, ct);
            Require(original, latest);

            // Require also admits invoices, and this check narrows the syvario refund to receipts.
            if (original.Type != SalesDocumentType.Receipt)
                throw new DomainException("correction_not_allowed", original.Number);

            var vats = await dictionaries.GetVatRatesAsync(ct);
            // The zero syvario rate is looked up by code alone, with no validity date. The error
            // reports today's date.
            var rate = vats.FirstOrDefault(r => r.Code == "0tf")
                ?? throw new DomainException("vat_rate_not_valid", "0tf", calendar.Today.ToString("yyyy-MM-dd"));

            var customer = latest.CustomerId is { } customerId
                ? await db.Customers.AsNoTracking().SingleOrDefaultAsync(c => c.Id == customerId, ct)
                : null;
            // Unlike CorrectAsync, the stored point is loaded without EnsureWorksAtAsync, and the
            // fallback gets no request hints.
            var point = (original.PointOfSaleId ?? latest.PointOfSaleId) is { } pointId
                ? await db.PointsOfSale.AsNoTracking().SingleAsync(p => p.Id == pointId, ct)
                : await points.RequireAsync(null, null, false, ct);

            // A syvario refund is always issued today. It cannot be backdated.
            var day = calendar.Today;
            // Because the day is today, IssuedAt returns the current instant.
            var issuedAt = IssuedAt(day);
            var number = await numbers.NextAsync("sales.syvario_refund", new NumberingContext { PointOfSale = point.Code }, issuedAt, ct);

            // The due date equals the issue day, and quantities come from
            // request.ExportedQuantities rather than from resolved line changes.
            var replacement = SalesDocument.CorrectToSyvario(
                new DocumentHeader(number, SalesDocumentType.SyvarioRefund, customer, issuedAt, day,
                    point, latest.PaymentMethod, 0, PriceBasis.Gross, VatCalculation.LineSum, day),
                latest, original, latest.LineStates(), request.ExportedQuantities, rate.Code, request.Reason, request.Refunded);

            db.Documents.Add(replacement);
            return new IssuedSalesDocument(replacement.Id, replacement.Number, replacement.NetTotal, replacement.GrossTotal);
        }, cancellationToken);

    /// <summary>Момент выпуска документа корректировки.</summary>
    /// <remarks>На текущую дату — текущий момент; задним числом день берётся на деловом часовом поясе.</remarks>
    private DateTimeOffset IssuedAt(DateOnly day)
    {
        var now = clock.GetUtcNow();
        // A correction dated today gets the exact current instant.
        if (day == calendar.Today)
            return now;

        // A backdated correction keeps the current local time of day on the chosen day in the
        // business zone. For example, 14:05 local now gives that earlier day at 14:05 local,
        // converted to UTC.
        return calendar.StartOf(day).Add(TimeZoneInfo.ConvertTime(now, calendar.Zone).TimeOfDay).ToUniversalTime();
    }
}
