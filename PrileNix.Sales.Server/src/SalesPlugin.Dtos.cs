/*
 * Builds read models for the sales API from the persistence entities. ListAsync reads the newest
 * sales documents without change tracking and projects them inside the query. ToOrderDto maps one
 * order, with its lines, shipments, history and linked documents, into a single DTO. It takes the
 * customer names, warehouse snapshots, catalog products and document links as caller-built lookups
 * and does no database access of its own. Lookup misses show as "?" instead of throwing. The
 * lines, shipments and history it maps are only those already loaded on the entity.
 */
using Microsoft.EntityFrameworkCore;
using PrileNix.Contracts.Server;
using PrileNix.Sales.Contracts;
using PrileNix.Sales.Server.Domain;
using PrileNix.Sales.Server.Infrastructure;

namespace PrileNix.Sales.Server;

/// <summary>Rejestracja podsystemu Sprzedaż — zamówienia i dokumenty.</summary>
public sealed partial class SalesPlugin : IServerPlugin
{
    /// <summary>
    /// Sorting by IssuedAt descending before Take keeps the most recent ListLimit documents, newest
    /// first. With 250 documents and a limit of 100, only the 100 latest are returned. Because the
    /// Select is part of the query, only the mapped columns are fetched. PointOfSaleCode goes
    /// through an initializer because the constructor does not take it.
    /// </summary>
    private static async Task<List<SalesDocumentDto>> ListAsync(SalesDbContext db, CancellationToken ct)
        => await db.Documents.AsNoTracking()
            .OrderByDescending(d => d.IssuedAt)
            .Take(ListLimit)
            .Select(d => new SalesDocumentDto(d.Id, d.Number, d.Type, d.OrderId, d.OrderNumber,
                d.CustomerName, d.CustomerTaxId,
                d.IssuedAt, d.NetTotal, d.VatTotal, d.GrossTotal) { PointOfSaleCode = d.PointOfSaleCode })
            .ToListAsync(ct);

    /// <summary>Mapuje encję zamówienia na DTO.</summary>
    private static SalesOrderDto ToOrderDto(
        SalesOrder o,
        Dictionary<Guid, string> customers,
        IReadOnlyDictionary<Guid, PrileNix.Inventory.Contracts.WarehouseSnapshot> warehouses,
        IReadOnlyDictionary<Guid, PrileNix.Catalog.Contracts.ProductSnapshot> catalog,
        ILookup<Guid, SalesDocumentLinkDto> documents) =>
        new(o.Id, o.Number, o.CustomerId, customers.GetValueOrDefault(o.CustomerId, "?"),
            o.WarehouseId, warehouses.TryGetValue(o.WarehouseId, out var w) ? w.Code : "?",
            o.Status, o.CreatedAt, o.Note, o.NetTotal, o.GrossTotal,
            o.Lines.Select(l =>
            {
                // When the product is missing from the catalog snapshot, p stays null and every
                // product field below falls back to "?".
                catalog.TryGetValue(l.ProductId, out var p);
                // Name prefers the name stored on the line, then the catalog name, then "?".
                // CustomFields is stored as JSON text, and a JSON null becomes an empty
                // dictionary. A shortage is reported only when ShortageCode is set. A missing
                // reason reuses the code, and a missing timestamp uses the order's CreatedAt, so a
                // code "X" with no reason shows reason "X".
                return new SalesOrderLineDto(l.ProductId, p?.Code ?? "?", p?.Name ?? "?",
                    l.Quantity, l.ShippedQuantity, l.NetPrice, l.VatRate, l.NetValue, l.GrossValue)
                {
                    No = l.No,
                    CustomFields = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(l.CustomFields)
                        ?? new Dictionary<string, string>(),
                    Name = !string.IsNullOrEmpty(l.Name) ? l.Name : p?.Name ?? "?",
                    VatCode = l.VatCode,
                    Description = l.Description,
                    ListPrice = l.ListPrice,
                    DiscountPercent = l.DiscountPercent,
                    LineDiscountPercent = l.LineDiscountPercent,
                    PriceSource = l.PriceSourceKind,
                    PriceSourceText = l.PriceSourceText,
                    NoHeaderDiscount = l.NoHeaderDiscount,
                    PriceBinding = l.PriceBinding,
                    GrossPrice = l.GrossPrice,
                    VatValue = l.VatValue,
                    Reserve = l.Reserve,
                    ReserveQuantity = l.ReserveQuantity,
                    ReservedQuantity = l.ReservedQuantity,
                    // Braki nie istnieją dla zamówienia bez rezerwacji.
                    MissingQuantity = o.HoldsReservations ? l.MissingQuantity : 0M,
                    IsService = l.IsService,
                    OpenQuantity = l.OpenQuantity,
                    Shortage = l.ShortageCode is null ? null
                        : new OrderLineShortageDto(l.ShortageCode, l.ShortageReason ?? l.ShortageCode,
                            l.ShortageNote, l.ShortageBy, l.ShortageAt ?? o.CreatedAt),
                };
            }).ToList(),
            o.Shipments.OrderBy(s => s.ShippedAt)
                .Select(s => new SalesShipmentDto(s.MovementId, s.MovementNumber, s.ShippedAt)).ToList())
        {
            // History is listed newest first with null notes turned into empty strings, while
            // shipments above are listed oldest first. Indexing the ILookup by order id yields an
            // empty sequence when no document is linked, so Documents is never null.
            RecipientName = o.RecipientName,
            DeliveryAddress = o.DeliveryAddress,
            RecipientId = o.RecipientId,
            PointOfSaleId = o.PointOfSaleId,
            History = o.History.OrderByDescending(h => h.At)
                .Select(h => new OrderHistoryDto(h.At, h.Action, h.UserName, h.Note ?? "")).ToList(),
            CustomerOrderNumber = o.CustomerOrderNumber,
            PaymentMethod = o.PaymentMethod,
            PaymentTermDays = o.PaymentTermDays,
            DiscountPercent = o.DiscountPercent,
            PriceBasis = o.PriceBasis,
            VatCalculation = o.VatCalculation,
            VatTotal = o.VatTotal,
            CustomerTaxId = o.CustomerTaxId,
            CustomerAddress = o.CustomerAddress,
            ReserveStock = o.ReserveStock,
            ReservationMode = o.ReservationMode,
            ReservedUntil = o.ReservedUntil,
            ReservationState = o.ReservationState,
            ConfirmedBy = o.ConfirmedByName,
            DeliveryDate = o.DeliveryDate,
            DeliveryFrom = o.DeliveryFrom,
            DeliveryTo = o.DeliveryTo,
            Currency = o.CurrencyInfo,
            Documents = documents[o.Id].ToList(),
        };
}
