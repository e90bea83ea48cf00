/*
 * Reads sales documents from the EF Core context as untracked, read-only projections. A customer
 * listing returns that buyer's newest non-archived documents. A detail lookup loads one document
 * with its lines, then runs follow-up queries that depend on fields of the loaded document: the
 * corrections pointing at it, its shipments, and the fiscal number of the document it corrects. A
 * header listing returns documents of chosen types from a date onward, oldest first.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using PrileNix.Sales.Contracts;
using PrileNix.Sales.Server.Infrastructure;

namespace PrileNix.Sales.Server.Application;

public sealed class SalesDocumentReader : ISalesDocumentReader
{
    private readonly SalesDbContext _db;

    public SalesDocumentReader(SalesDbContext db) => _db = db;

    // Dokumenty klienta-nabywcy (bez archiwalnych), od najnowszych.
    public async Task<IReadOnlyList<BuyerDocumentDto>> ListForCustomerAsync(
        Guid customerId, DateTimeOffset? from, int take, CancellationToken cancellationToken = default)
    {
        // Archived documents are left out by requiring ArchiveSource to be null.
        var q = _db.Documents.AsNoTracking()
            .Where(d => d.CustomerId == customerId && d.ArchiveSource == null);
        // The optional lower bound is inclusive; without it the whole history is considered.
        if (from is { } since) q = q.Where(d => d.IssuedAt >= since);
        // Sorting happens before Take, so the newest rows are kept. The clamp turns a take of 0 or
        // less into 1 and a take of 5000 into 1000.
        return await q.OrderByDescending(d => d.IssuedAt).Take(Math.Clamp(take, 1, 1000))
            .Select(d => new BuyerDocumentDto(d.Id, d.Number, d.Type, d.IssuedAt, d.GrossTotal, d.DueDate,
                d.KsefNumber, d.CustomerOrderNumber, d.OrderId))
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// This overload keeps the context's global query filters in force.
    /// </summary>
    public Task<SalesDocumentDetailDto> GetAsync(Guid id, CancellationToken cancellationToken = default)
        => GetAsync(id, false, cancellationToken);

    // withCancelled: pojedynczy dokument przez kod z anulowanych (archiwum).
    public async Task<SalesDocumentDetailDto> GetAsync(Guid id, bool withCancelled,
        CancellationToken cancellationToken = default)
    {
        var docs = _db.Documents.AsNoTracking();
        // IgnoreQueryFilters turns off every global filter on the entity, so documents hidden by
        // any such filter can be found by id.
        if (withCancelled) docs = docs.IgnoreQueryFilters();
        // Lines are loaded eagerly because the detail DTO maps each one.
        var d = await docs.Include(x => x.Lines)
            .SingleOrDefaultAsync(x => x.Id == id, cancellationToken);
        // Returns null when no document matches, even though the declared type is non-nullable, so
        // callers must check for it.
        if (d is null) return null!;

        // Filters are not ignored here, so corrections hidden by global filters are not listed
        // even when withCancelled is true. The list is ordered oldest first.
        var corrections = await _db.Documents.AsNoTracking()
            .Where(x => x.CorrectedDocumentId == d.Id)
            .OrderBy(x => x.IssuedAt)
            .Select(x => new SalesDocumentLinkDto(x.Id, x.Number, x.Type, x.IssuedAt, x.GrossTotal))
            .ToListAsync(cancellationToken);

        IReadOnlyList<SalesShipmentDto> shipments;
        // A document tied to an order reports all of that order's shipments, in shipping-date
        // order, not just its own goods issue.
        if (d.OrderId is { } orderId)
        {
            shipments = await _db.Orders.AsNoTracking()
                .Where(o => o.Id == orderId)
                .SelectMany(o => o.Shipments)
                .OrderBy(s => s.ShippedAt)
                .Select(s => new SalesShipmentDto(s.MovementId, s.MovementNumber, s.ShippedAt))
                .ToListAsync(cancellationToken);
        }
        else
        {
            // Without an order, a linked goods issue becomes a single entry that uses the
            // document's issue date and an empty string for a missing number. With no goods issue,
            // the list is empty.
            shipments = d.GoodsIssueId is { } g
                ? new List<SalesShipmentDto> { new(g, d.GoodsIssueNumber ?? "", d.IssuedAt) }
                : new List<SalesShipmentDto>();
        }

        string? correctedFiscalNumber = null;
        // Stays null when the document corrects nothing or the corrected document is not found
        // under the active filters.
        if (d.CorrectedDocumentId is { } corrected)
            correctedFiscalNumber = await _db.Documents.AsNoTracking()
                .Where(x => x.Id == corrected).Select(x => x.FiscalNumber)
                .FirstOrDefaultAsync(cancellationToken);

        // Line gross is computed as net plus VAT, for example 100.00 + 23.00 = 123.00. A
        // custom-fields value of JSON null becomes an empty dictionary. Cancel details appear only
        // when CancelledAt is set, and the advance block only for advance documents or documents
        // with a settlement.
        return new SalesDocumentDetailDto(d.Id, d.Number, d.Type, d.IssuedAt, d.CustomerId, d.CustomerName,
            d.CustomerTaxId, d.PaymentMethod, d.DueDate, d.PointOfSaleCode, d.OrderNumber, d.GoodsIssueNumber, d.SourceNumber,
            d.NetTotal, d.VatTotal, d.GrossTotal,
            d.Lines.Select(l => new SalesDocumentLineDto(l.Id, l.ProductId, l.ProductName,
                l.Quantity, l.NetPrice, l.VatRate, l.NetValue, l.VatValue, l.NetValue + l.VatValue,
                JsonSerializer.Deserialize<Dictionary<string, string>>(l.CustomFields) ?? new())
            { No = l.No, Description = l.Description, ListPrice = l.ListPrice, DiscountPercent = l.DiscountPercent, PriceSource = l.PriceSourceKind, PriceSourceText = l.PriceSourceText, GrossPrice = l.GrossPrice, VatCode = l.VatCode, Unit = l.Unit, Gtu = l.Gtu, Cn = l.Cn, Pkwiu = l.Pkwiu, Annex15 = l.Annex15, Currency = l.Currency })
                .ToList())
        { OrderId = d.OrderId, PointOfSaleId = d.PointOfSaleId, Flags = d.Flags, ArchiveSource = d.ArchiveSource,
          Cancelled = d.CancelledAt is { } c ? new SalesDocumentCancelDto(c, d.CancelledBy, d.CancelReason) : null,
          ImportSource = d.ImportSource, KsefNumber = d.KsefNumber, KsefDate = d.KsefDate, GoodsIssues = shipments,
          RecipientName = d.RecipientName, RecipientTaxId = d.RecipientTaxId, RecipientAddress = d.DeliveryAddress,
          IssuedBy = d.IssuedBy, Notes = d.Notes, SoldOn = d.SoldOn, PeriodFrom = d.PeriodFrom, PeriodTo = d.PeriodTo,
          Currency = d.CurrencyInfo, ExemptionBasis = d.ExemptionBasis,
          OutsideKsef = d.OutsideKsef, SplitPayment = d.SplitPayment,
          SplitPaymentRequired = d.SplitPaymentRequired,
          SplitPaymentChosen = d.SplitPaymentChosen,
          ToReceipt = d.ToReceipt,
          FiscalNumber = d.FiscalNumber, FiscalPrinterNumber = d.FiscalPrinterNumber,
          CorrectedFiscalNumber = correctedFiscalNumber,
          CustomerOrderNumber = d.CustomerOrderNumber, CustomerAddress = d.CustomerAddress,
          PriceBasis = d.PriceBasis, DiscountPercent = d.DiscountPercent,
          ToPay = d.ToPay, Correction = d.Correction(),
          Corrections = corrections, StockReturnNumber = d.StockReturnNumber,
          Advance = d.IsAdvanceDocument || d.AdvanceSettlement is not null
              ? new SalesDocumentAdvanceDto
              {
                  ReceivedOn = d.AdvanceReceivedOn,
                  CorrectedNumber = d.CorrectedNumber,
                  PreviousNumbers = d.PreviousAdvanceNumbers,
                  Order = SalesAdvanceInvoices.Snapshot(d.OrderSnapshot),
                  Settlement = SalesAdvanceInvoices.Settlement(d.AdvanceSettlement),
              }
              : null };
    }

    /// <summary>
    /// The date bound is inclusive and the type set becomes an IN filter, so an empty set returns
    /// an empty list.
    /// </summary>
    public async Task<IReadOnlyList<SalesDocumentHeader>> ListAsync(DateTimeOffset from,
        IReadOnlyCollection<SalesDocumentType> types, CancellationToken cancellationToken = default)
    {
        var rows = await _db.Documents.AsNoTracking()
            .Where(d => d.IssuedAt >= from && types.Contains(d.Type))
            .OrderBy(d => d.IssuedAt)
            .Select(d => new SalesDocumentHeader(d.Id, d.Number, d.Type, d.IssuedAt, d.OutsideKsef))
            .ToListAsync(cancellationToken);
        return rows;
    }
}
