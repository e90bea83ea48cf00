/*
 * Issues advance invoices against payments received for a sales order, issues corrections when
 * part of such a payment is refunded, previews how a payment would be split, and builds the
 * settlement summary of an order's advances. Issuing and correcting each run as one delegate
 * inside the unit of work's ExecuteAsync. Each one validates dates and earlier documents, resolves
 * the point of sale, and draws the next number from a sequence keyed by the point's code and the
 * issue moment. It then builds the document through a SalesDocument factory and adds it to the
 * context. Previews and settlements read the order's advance invoices and corrections without
 * tracking, summing their gross totals as signed amounts.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using PrileNix.Contracts.Server;
using PrileNix.Domain;
using PrileNix.Sales.Contracts;
using PrileNix.Sales.Server.Domain;
using PrileNix.Sales.Server.Infrastructure;

namespace PrileNix.Sales.Server.Application;

/// <summary>
/// The advance invoices and their corrections: one document per payment receipt, each
/// with its own numbering, and a correction that makes the payment usable again.
/// </summary>
public sealed class SalesAdvanceInvoices : IAdvanceInvoices
{
    /// <summary>
    /// How many days before the payment was received an advance invoice may be dated.
    /// </summary>
    private const int IssueWindowDays = 60;

    /// <summary>
    /// Orders, customers, points of sale and documents are read from this context, and new
    /// documents are added to it inside the unit of work's delegate.
    /// </summary>
    private readonly SalesDbContext _db;
    private readonly IUnitOfWork _unitOfWork;
    private readonly INumberSequence _numbers;
    private readonly DocumentPoints _points;
    private readonly IBusinessCalendar _calendar;
    private readonly IStringLocalizer _localizer;
    private readonly TimeProvider _clock;
    private readonly SplitPaymentCheck _splitPayment;

    public SalesAdvanceInvoices(
        SalesDbContext db,
        IUnitOfWork unitOfWork,
        INumberSequence numbers,
        DocumentPoints points,
        IBusinessCalendar calendar,
        IStringLocalizer localizer,
        TimeProvider clock,
        SplitPaymentCheck splitPayment)
    {
        _db = db;
        _unitOfWork = unitOfWork;
        _numbers = numbers;
        _points = points;
        _calendar = calendar;
        _localizer = localizer;
        _clock = clock;
        _splitPayment = splitPayment;
    }

    /// <summary>
    /// Reads the order untracked, rejects a foreign-currency order, and splits the amount across
    /// the order's lines by VAT rate and code through AdvanceRules.Split. With an order gross of
    /// 1000 and 600 already advanced, a payment of 400 completes the order and lists the earlier
    /// invoice numbers, while 300 lists none.
    /// </summary>
    public async Task<AdvancePreviewDto> PreviewAsync(Guid orderId, decimal amount, DateOnly receivedOn,
        CancellationToken cancellationToken = default)
    {
        var order = await OrderAsync(orderId, false, cancellationToken);
        EnsureInPln(order);

        var (advanced, advances) = await AdvancedAsync(orderId, cancellationToken);

        // Previous advances are listed only when this payment completes the order.
        var completes = advanced + amount >= order.GrossTotal;

        return new AdvancePreviewDto(
            order.Number,
            order.CustomerName ?? "",
            order.GrossTotal,
            amount,
            receivedOn,
            AdvanceRules.Split(
                amount,
                order.Lines.Select(l => (l.VatRate, l.VatCode, l.GrossValue)).ToList()),
            advanced,
            completes ? advances : [],
            completes)
        {
            OrderNote = order.Note
        };
    }

    public Task<IssuedAdvanceDocument> IssueAsync(AdvanceInvoiceRequest request, CancellationToken cancellationToken = default) =>
        _unitOfWork.ExecuteAsync(
            async ct =>
            {
                // Allowed issue dates run from 60 days before receipt up to today, both ends
                // inclusive. For a payment received on day 100, days 40 through today pass, and a
                // future date fails.
                if (request.IssueDate > _calendar.Today || request.IssueDate < request.ReceivedOn.AddDays(-IssueWindowDays))
                    throw new DomainException("advance_issue_date", IssueWindowDays);

                // Only one advance invoice may exist per payment; corrections have their own type
                // and are not counted here.
                if (await _db.Documents.AnyAsync(d => d.Type == SalesDocumentType.AdvanceInvoice && d.AdvancePaymentId == request.PaymentId, ct))
                    throw new DomainException("advance_invoice_exists");

                var order = await OrderAsync(request.OrderId, tracking: false, ct);
                EnsureInPln(order);

                // A closed order takes no more advance invoices.
                if (order.Status == SalesOrderStatus.Closed)
                    throw new DomainException("advance_order_closed", order.Number);

                var customer = await _db.Customers.AsNoTracking().SingleAsync(c => c.Id == order.CustomerId, ct);
                var (advanced, advances) = await AdvancedAsync(order.Id, ct);
                // This applies the same completion rule as the preview: earlier advance numbers go
                // on the document only when this payment brings the total to at least the order's
                // gross.
                var previous = advanced + request.Amount >= order.GrossTotal ? advances : [];

                // The order's own point of sale is used when set; otherwise the point is required
                // through the order's warehouse.
                var point = await PointAsync(order.PointOfSaleId, order.WarehouseId, ct);
                // The moment is derived from the issue date before numbering, so a back-dated
                // invoice is numbered in the sequence for that moment.
                var issuedAt = IssuedAt(request.IssueDate);
                var number = await _numbers.NextAsync("sales.advance_invoice",
                    new NumberingContext { PointOfSale = point.Code }, issuedAt, ct);

                var document = SalesDocument.IssueAdvance(
                    new DocumentHeader(
                        number,
                        SalesDocumentType.AdvanceInvoice,
                        customer,
                        issuedAt,
                        request.IssueDate,
                        point,
                        order.PaymentMethod,
                        0m,
                        PriceBasis.Net,
                        VatCalculation.RateTotals,
                        DueDate: null),
                    order,
                    request.Amount,
                    request.ReceivedOn,
                    request.PaymentId,
                    previous,
                    _localizer["Sales.Advance.LineName", order.Number].Value);

                // Notes are set on the built document before the split-payment check sees it.
                document.SetNotes(request.Notes);

                // The split-payment check runs on the complete document, before it is added to the
                // context.
                await _splitPayment.ApplyAsync(document, ct);

                _db.Documents.Add(document);

                return new IssuedAdvanceDocument(document.Id, document.Number);
            },
            cancellationToken);

    /// <summary>
    /// The correcting advance invoice for a refunded gross amount of an advance invoice,
    /// including the tax. After this, the payment may go toward the final invoice or be returned.
    /// </summary>
    public Task<IssuedAdvanceDocument> CorrectAsync(Guid advanceInvoiceId, decimal refundedGross, DateOnly date,
        CancellationToken cancellationToken = default) =>
        _unitOfWork.ExecuteAsync(
            async ct =>
            {
                var advance = await _db.Documents.AsNoTracking()
                    .Include(d => d.Lines)
                    .SingleOrDefaultAsync(d => d.Id == advanceInvoiceId, ct)
                    ?? throw new NotFoundException(nameof(SalesDocument), advanceInvoiceId);

                // Part of a payment may be released while the rest is waiting for the final
                // invoice — but no more than the advance invoice still stands for.
                var alreadyRefunded = await _db.Documents.AsNoTracking()
                    .Where(d => d.Type == SalesDocumentType.AdvanceCorrection && d.CorrectedDocumentId == advanceInvoiceId)
                    .SumAsync(d => d.GrossTotal, ct);

                // The limit is the advance's gross plus the summed gross of its earlier
                // corrections. With an advance of 1000 and corrections summing to -300, a refund
                // above 700 is rejected, and the exception carries 700.
                if (refundedGross > advance.GrossTotal + alreadyRefunded)
                    throw new DomainException("advance_correction_exceeds", advance.GrossTotal + alreadyRefunded);

                // The customer is null when the advance has none or the id no longer matches a
                // customer.
                var customer = advance.CustomerId is { } customerId
                    ? await _db.Customers.AsNoTracking().SingleOrDefaultAsync(c => c.Id == customerId, ct)
                    : null;

                // A future date is clamped to today; a past date is kept as given, with no window
                // check as in issuing.
                var day = date > _calendar.Today ? _calendar.Today : date;
                if (advance.PointOfSaleId is { } adjustedPoint)
                    await _points.EnsureWorksAtAsync(adjustedPoint, null, ct);

                // Passing no warehouse means an advance without a point id falls to the points
                // service with neither id.
                var point = await PointAsync(advance.PointOfSaleId, null, ct);

                var issuedAt = IssuedAt(day);
                var number = await _numbers.NextAsync(
                    "sales.advance_correction",
                    new NumberingContext { PointOfSale = point.Code },
                    issuedAt,
                    ct);

                // The factory receives the original advance with its lines loaded, so the
                // correction can be built per VAT rate from them.
                var document = SalesDocument.CorrectAdvance(
                    new DocumentHeader(
                        number,
                        SalesDocumentType.AdvanceCorrection,
                        customer,
                        issuedAt,
                        day,
                        point,
                        advance.PaymentMethod,
                        0m,
                        PriceBasis.Net,
                        VatCalculation.RateTotals,
                        DueDate: null),
                    advance,
                    refundedGross,
                    _localizer["Sales.Advance.CorrectionLineName", advance.Number].Value);

                _db.Documents.Add(document);

                return new IssuedAdvanceDocument(document.Id, document.Number);
            },
            cancellationToken);

    /// <summary>
    /// Advance invoices and their corrections are loaded with lines in issue order. Each advance
    /// absorbs its corrections' lines, grouped by rate and code with the highest rate first and
    /// codes in ordinal order. Groups netting to zero are dropped, and advances whose remaining
    /// gross is not positive are left out.
    /// </summary>
    public async Task<AdvanceSettlementDto> SettlementAsync(Guid orderId, IReadOnlyList<OrderPaymentInfo> payments,
        CancellationToken cancellationToken)
    {
        var documents = await _db.Documents.AsNoTracking()
            .Include(d => d.Lines)
            .Where(d => d.OrderId == orderId
                        && (d.Type == SalesDocumentType.AdvanceInvoice || d.Type == SalesDocumentType.AdvanceCorrection))
            .OrderBy(d => d.IssuedAt)
            .ToListAsync(cancellationToken);

        // Advance amounts by rate and VAT code, net of their corrections.
        var advances = documents
            .Where(d => d.Type == SalesDocumentType.AdvanceInvoice)
            .Select(advance =>
            {
                // The corrections of an advance count in with its own lines.
                var parts = advance.Lines
                    .Concat(documents.Where(c => c.CorrectedDocumentId == advance.Id).SelectMany(c => c.Lines))
                    .GroupBy(l => (l.VatRate, l.VatCode))
                    .OrderByDescending(g => g.Key.VatRate)
                    .ThenBy(g => g.Key.VatCode, StringComparer.Ordinal)
                    .Select(g => new AdvancePart(
                        g.Key.VatRate,
                        g.Sum(l => l.NetValue),
                        g.Sum(l => l.VatValue),
                        g.Sum(l => l.NetValue + l.VatValue),
                        g.Key.VatCode))
                    .Where(p => p.Gross != 0m)
                    .ToList();

                // The issue moment is converted to the calendar's zone before taking its date, so
                // a moment just after local midnight keeps the local day.
                return new SettledAdvanceDto(
                    advance.Number,
                    DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(advance.IssuedAt, _calendar.Zone).DateTime),
                    parts.Sum(p => p.Gross),
                    parts);
            })
            .Where(a => a.Gross > 0m)
            .ToList();

        // Only payments not yet covered by an advance invoice and still holding a positive
        // remainder are listed as settled payments.
        var settled = payments
            .Where(p => p.AdvanceInvoiceId is null && p.Remaining > 0m)
            .Select(p => new SettledPaymentDto(p.ReceivedOn, p.Remaining) { PaymentMethod = p.PaymentMethod })
            .ToList();

        return new AdvanceSettlementDto(advances, settled);
    }

    /// <summary>
    /// The point of sale: by its id when the document has one, otherwise by the warehouse.
    /// </summary>
    private async Task<PointOfSale> PointAsync(Guid? pointId, Guid? warehouseId, CancellationToken cancellationToken)
    {
        // A point id that matches no point of sale fails instead of falling back to the warehouse.
        if (pointId is { } id)
            return await _db.PointsOfSale.AsNoTracking().SingleOrDefaultAsync(p => p.Id == id, cancellationToken)
                   ?? throw new DomainException("point_of_sale_unknown");

        return await _points.RequireAsync(null, warehouseId, false, cancellationToken);
    }

    /// <summary>
    /// Sums the gross totals of advance invoices and corrections together, so the total is net of
    /// signed corrections. The numbers are those of advance invoices only, in issue order.
    /// </summary>
    private async Task<(decimal Advanced, IReadOnlyList<string> Numbers)> AdvancedAsync(Guid orderId, CancellationToken cancellationToken)
    {
        var documents = await _db.Documents.AsNoTracking()
            .Where(d => d.OrderId == orderId
                        && (d.Type == SalesDocumentType.AdvanceInvoice || d.Type == SalesDocumentType.AdvanceCorrection))
            .OrderBy(d => d.IssuedAt)
            .Select(d => new { d.Type, d.Number, d.GrossTotal })
            .ToListAsync(cancellationToken);

        return (documents.Sum(d => d.GrossTotal),
            documents.Where(d => d.Type == SalesDocumentType.AdvanceInvoice).Select(d => d.Number).ToList());
    }

    /// <summary>
    /// Advance invoices are issued only for orders in the home currency.
    /// </summary>
    private static void EnsureInPln(SalesOrder order)
    {
        // A null currency means the home currency; any other value rejects the order.
        if (order.Currency is not null)
            throw new DomainException("order_currency_payment", order.Number);
    }

    private async Task<SalesOrder> OrderAsync(Guid orderId, bool tracking, CancellationToken cancellationToken)
    {
        IQueryable<SalesOrder> query = _db.Orders.Include(o => o.Lines);

        // The tracking flag picks a tracked or untracked query; both callers here pass false.
        return await (tracking ? query : query.AsNoTracking())
                   .SingleOrDefaultAsync(o => o.Id == orderId, cancellationToken)
               ?? throw new NotFoundException(nameof(SalesOrder), orderId);
    }

    /// <summary>
    /// The issue date to the invoice's moment: the current moment for today, and for a past
    /// day that day at the current local time of day.
    /// </summary>
    private DateTimeOffset IssuedAt(DateOnly day)
    {
        // For today the current moment is returned unchanged. For a past day, the start of that
        // day in the calendar's zone is shifted by the current local time of day and converted to
        // UTC. At 14:30 local time, a date three days back becomes that day at 14:30 local.
        var now = _clock.GetUtcNow();

        return day == _calendar.Today
            ? now
            : _calendar.StartOf(day).Add(TimeZoneInfo.ConvertTime(now, _calendar.Zone).TimeOfDay).ToUniversalTime();
    }

    /// <summary>The captured order — what the advance amounts were calculated from.</summary>
    public static OrderSnapshotDto? Snapshot(string? json) =>
        json is null ? null : JsonSerializer.Deserialize<OrderSnapshotDto>(json);

    /// <summary>
    /// A null string yields null; otherwise the stored JSON is deserialized with default serializer
    /// options.
    /// </summary>
    public static AdvanceSettlementDto? Settlement(string? json) =>
        json is null ? null : JsonSerializer.Deserialize<AdvanceSettlementDto>(json);
}
