using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using PrileNix.Catalog.Contracts;
using PrileNix.Domain;
using PrileNix.Contracts.Documents;
using PrileNix.Contracts.Server;
using PrileNix.Inventory.Contracts;
using PrileNix.Sales.Contracts;
using PrileNix.Sales.Server.Domain;
using PrileNix.Sales.Server.Infrastructure;
using Microsoft.Extensions.Localization;

namespace PrileNix.Sales.Server.Application;

/// <summary>Life of a sales order: number, reservation, shipment, invoicing, edit, cancellation.
/// The commercial terms are resolved here – the contact's credit limit, the customer's default terms,
/// the number range – so the operator confirms rather than re-keys them on every order.</summary>
public sealed class SalesOrderService(
    SalesDbContext db,
    IUnitOfWork unitOfWork,
    IStockReservationService reservations,
    IStockQuery stock,
    IProductCatalog products,
    INumberSequence numbers,
    IBusinessCalendar calendar,
    IReferenceData dictionaries,
    DocumentPoints points,
    SalesWarehouseRules warehouseRules,
    IWarehouseRules stockRules,
    ICurrentUser user,
    IEnumerable<ICustomerExposure> exposures,
    ICustomFieldService customFields,
    SalesCalculation calculation,
    LinePriceSources priceSources,
    SalesAdvanceInvoices advances,
    DocumentRates documentRates,
    IEnumerable<IOrderPaymentsInfo> paymentsInfo,
    IPluginSettings settings,
    IStringLocalizer localizer,
    TimeProvider clock)
{
    // ── Reservation ─────────────────────────────────────────

    /// <summary>Defaults for this installation – what we offer, instead of defaulting customers to 'always'.</summary>
    public async Task<ReservationDefaultsDto> ReservationDefaultsAsync(CancellationToken cancellationToken = default)
    {
        var values = await settings.GetAsync("sales", cancellationToken);
        // The setting is kept within 1..365 and defaults to 7. For example, 0 becomes 1 and 1000
        // becomes 365.
        var days = Math.Clamp(values.Int("reservation.days", 7), 1, 365);
        var working = values.Flag("reservation.working_days", true);

        // With working days on, 5 days counts five business days from today as the calendar
        // defines them; otherwise it adds plain days.
        var until = working ? calendar.AddWorkingDays(calendar.Today, days) : calendar.Today.AddDays(days);
        // A missing or unparseable mode falls back to Indefinite.
        var mode = Enum.TryParse<ReservationMode>(values.Text("reservation.mode"), out var parsed) ? parsed : ReservationMode.Indefinite;
        return new(values.Flag("reservation.reserve", true), mode, until, days, working);
    }

    /// <summary>Changes (or with <c>Until</c> null, removes) the date until which the order holds its stock.</summary>
    public Task<OrderReservationDto> ExtendReservationAsync(Guid orderId, ExtendReservationRequest request, CancellationToken cancellationToken = default) =>
        unitOfWork.ExecuteAsync(async ct =>
        {
            var order = await LoadAsync(orderId, ct);
            // A null Until is allowed and removes the date. Today is allowed; only earlier dates
            // are refused.
            if (request.Until.HasValue && request.Until.Value < calendar.Today)
                throw new DomainException("order_reservation_until_past");

            // The order takes the new date first, because ExpiresAt below reads the order's mode
            // and date. Swapping the two calls would send the old expiry to the stock hold.
            order.ExtendReservation(request.Until, user.UserName, clock.GetUtcNow(), UntilNote(request.Until));
            await reservations.ExtendAsync(Reference(order), ExpiresAt(order), ct);
            // A null note records nothing in the order's reservation notes when there is nothing
            // to reserve.
            await ReserveMissingAsync(order, note: null, ct); // a broadened hold may now cover lines that weren't
            return await ReservationAsync(order, ct);
        }, cancellationToken);

    /// <summary>Releases the hold – for the given lines or, without lines, everything the order holds.
    /// Lines stay on the order; only their hold is given back.</summary>
    public Task<OrderReservationDto> ReleaseReservationAsync(Guid orderId, ReleaseReservationRequest request, CancellationToken cancellationToken = default) =>
        unitOfWork.ExecuteAsync(async ct =>
        {
            var order = await LoadAsync(orderId, ct);

            // An empty list is treated like no list at all, so it releases everything the order
            // holds.
            var productIds = request.ProductIds is { Count: > 0 } ? request.ProductIds : null;
            var what = productIds is null ? localizer["Sales.Reservation.Note.AllLines"].Value : string.Join(", ",
                await CodesAsync(productIds, ct));

            order.ReleaseReservation(productIds, user.UserName, clock.GetUtcNow(), localizer["Sales.Reservation.Note.Released", what].Value);
            if (productIds is null)
                await reservations.ReleaseAsync(Reference(order), ct);
            else
                await reservations.ReleaseProductsAsync(Reference(order), productIds, ct);
            return await ReservationAsync(order, ct);
        }, cancellationToken);

    /// <summary>Holds the stock for what the order still misses. Whatever is not in stock stays missing –
    /// we do not promise goods we do not have.</summary>
    public Task<OrderReservationDto> CompleteReservationAsync(Guid orderId, CancellationToken cancellationToken = default) =>
        unitOfWork.ExecuteAsync(async ct =>
        {
            var order = await LoadAsync(orderId, ct);

            // Only statuses that hold reservations can be completed.
            if (!order.HoldsReservations)
                throw new DomainException("order_invalid_status", order.Status);

            // The date must not lie in the past.
            if (order.ReservationMode == ReservationMode.Until && order.ReservedUntil < calendar.Today)
                throw new DomainException("order_reservation_until_past");

            await ReserveMissingAsync(order, localizer["Sales.Reservation.Note.Completed"].Value, ct);
            return await ReservationAsync(order, ct);
        }, cancellationToken);

    /// <summary>Holds what the order still needs of what is available; whatever the stock cannot cover
    /// stays recorded on the order as missing.</summary>
    internal async Task ReserveMissingAsync(SalesOrder order, string? note, CancellationToken ct)
    {
        var requests = order.ReservationRequests();
        // With nothing to reserve, the stock service is not called. A note is still recorded
        // through an empty ApplyReserved, but only when one is given.
        if (requests.Count == 0) { if (note is not null) order.ApplyReserved([], user.UserName, clock.GetUtcNow(), note); return; }

        // Only what is available is held. The shortfall is left on the lines as missing.
        var reserved = await reservations.ReserveAvailableAsync(Reference(order), order.WarehouseId, ToStock(requests), ExpiresAt(order), ct);

        order.ApplyReserved(reserved.Select(r => new OrderQuantity(r.ProductId, r.Reserved)), user.UserName, clock.GetUtcNow(), note);
    }

    /// <summary>
    /// Only Until mode with a date gives an expiry. Null means the hold does not expire. The expiry
    /// is the start of the next day, so the whole chosen day is covered. For example, until 10
    /// March expires at the start of 11 March.
    /// </summary>
    private DateTimeOffset? ExpiresAt(SalesOrder order) =>
        order.ReservationMode == ReservationMode.Until && order.ReservedUntil is { } until
            ? calendar.StartOf(until.AddDays(1)).ToUniversalTime() // holds until the end of the chosen day
            : null;

    private string UntilNote(DateOnly? until) =>
        until is { } date ? localizer["Sales.Reservation.Note.Until", date.ToString("d", System.Globalization.CultureInfo.CurrentCulture)].Value : localizer["Sales.Reservation.Note.Indefinite"].Value;

    /// <summary>
    /// Codes are sorted so the release note lists them in a stable order.
    /// </summary>
    private async Task<List<string>> CodesAsync(IEnumerable<Guid> productIds, CancellationToken ct) =>
        (await products.GetAsync(productIds, ct)).Values.Select(p => p.Code).Order().ToList();

    public async Task<OrderReservationDto> ReservationAsync(SalesOrder order, CancellationToken ct)
    {
        var missing = order.Lines.Where(l => l.MissingQuantity > 0).ToList();
        // The catalog is not queried when no line is short.
        var catalog = missing.Count == 0 ? new Dictionary<Guid, ProductSnapshot>() : await products.GetAsync(missing.Select(l => l.ProductId), ct);

        return new(
            order.ReservationMode,
            order.ReservedUntil,
            order.ReservationState,
            missing.Select(l =>
            {
                catalog.TryGetValue(l.ProductId, out var product);
                // The line's own name is preferred. A product missing from the catalog shows "?".
                // The reserved amount shown is capped at the target.
                return new ReservationShortageDto(l.ProductId, product?.Code ?? "?", string.IsNullOrEmpty(l.Name) ? product?.Name ?? "?" : l.Name, l.ReserveTarget, Math.Min(l.ReservedQuantity, l.ReserveTarget));
            }).ToList());
    }

    // ── Creation and confirmation ───────────────────────────

    /// <summary>Creates a sales order from the contact card: it resolves the commercial
    /// terms (payment method, due days, discount, price basis) and checks the customer,
    /// the delivery, the warehouse and the products. Nothing is reserved or deducted yet.</summary>
    public Task<SalesOrder> CreateAsync(CreateSalesOrderRequest request, CancellationToken cancellationToken = default) =>
        unitOfWork.ExecuteAsync(async ct =>
        {
            // A card with a payer of its own is ordered on the payer's account.
            await ApplyPayerAsync(request, ct);

            // Only customers that are still active are taken.
            var customer = await db.Customers.AsNoTracking()
                .Include(c => c.Recipients).Include(c => c.DeliveryAddresses)
                .SingleOrDefaultAsync(c => c.Id == request.CustomerId && c.IsActive, ct)
                ?? throw new DomainException("customer_unknown");

            // Only a customer marked as recipient can take an order.
            if (!customer.IsRecipient) throw new DomainException("customer_not_recipient");
            var (recipient, address) = await DeliveryAsync(customer, request.RecipientId, request.DeliveryAddressId, ct);

            var warehouses = await stock.GetWarehousesAsync(ct);
            if (!warehouses.TryGetValue(request.WarehouseId, out var warehouse) || !warehouse.IsActive)
                throw new DomainException("warehouse_unknown");
            // Stock rules of the warehouse are checked by its owner in one stroke.
            await stockRules.EnsureNewAsync([request.WarehouseId], ct);
            await warehouseRules.EnsureOrderWarehouseAsync(request.WarehouseId, ct);

            var known = await products.GetAsync(request.Lines.Select(l => l.ProductId), ct);
            // Every product must exist and be active.
            if (request.Lines.Any(l => !known.TryGetValue(l.ProductId, out var product) || !product.IsActive))
                throw new DomainException("product_unknown");

            await SalesVat.ResolveAsync(dictionaries, request.Lines, calendar.Today, ct);
            // Indexing known[] is safe here because the check above already threw for any unknown
            // product.
            await dictionaries.EnsurePrecisionAsync(
                request.Lines.Select(l => (known[l.ProductId].UnitCode, l.Quantity, known[l.ProductId].Code)), ct);

            var terms = await TermsAsync(request, customer, current: null, ct);
            // A request without its own choice takes the installation default.
            var reserveStock = request.ReserveStock ?? (await ReservationDefaultsAsync(ct)).Reserve;
            var lines = await LineInputsAsync(request.CustomerId, request.Lines, terms, reserveStock, current: null, ct);

            // The point of sale is resolved before the number, because the number range is keyed
            // by the point's code and the warehouse's code.
            var point = await points.RequireAsync(request.PointOfSaleId, request.WarehouseId, false, ct);
            var number = await numbers.NextAsync("sales.order", new NumberingContext { PointOfSale = point.Code, Warehouse = warehouse.Code }, cancellationToken: ct);

            var order = SalesOrder.Create(number, request.CustomerId, request.WarehouseId, lines, clock.GetUtcNow(), request.Note, terms, reserveStock);

            // The buyer's and the recipient's name, address and tax number are copied onto the order.
            order.SetBuyer(customer.Name, customer.TaxId, customer.AddressText());
            order.SetDelivery(recipient?.Id, recipient?.Name, address?.Lines(), recipient?.TaxId);
            order.SetDeliveryTerm(request.DeliveryDate, request.DeliveryFrom, request.DeliveryTo);
            order.SetPointOfSale(point);
            db.Orders.Add(order);
            return order;
        }, cancellationToken);

    /// <summary>Confirms the order and holds the stock that is available. If the customer has a credit
    /// limit and this order together with the open orders and the other exposures exceeds it,
    /// <c>DomainException(customer_credit_limit_exceeded)</c> is thrown, unless
    /// <paramref name="allowCreditOverride"/> is set.</summary>
    public Task<OrderReservationDto> ConfirmAsync(Guid orderId, CancellationToken cancellationToken = default, bool allowCreditOverride = false, ConfirmSalesOrderRequest? request = null) =>
        unitOfWork.ExecuteAsync(async ct =>
        {
            var order = await LoadAsync(orderId, ct);

            // SingleAsync throws if the customer record is gone.
            var customer = await db.Customers.AsNoTracking().SingleAsync(c => c.Id == order.CustomerId, ct);

            // The credit limit covers this order together with the customer's open orders.
            if (customer.CreditLimit is { } limit && !allowCreditOverride)
            {
                var exposure = await OpenOrdersGrossAsync(customer.Id, ct) + (order.Status == SalesOrderStatus.Draft ? 0m : order.GrossTotal);

                // External receivables (created by other modules) are added on top of outstanding orders.
                foreach (var source in exposures) exposure += await source.GetOpenAmountAsync(customer.Id, ct);

                // Only an exposure strictly above the limit fails. For example, a limit of 10000
                // with an exposure of exactly 10000 passes.
                if (exposure > limit) throw new DomainException("customer_credit_limit_exceeded", limit, exposure);
            }

            // The reservation option – the request's, otherwise the installation default that we are offering.
            var offered = await ReservationDefaultsAsync(ct);
            var mode = request?.Mode ?? offered.Mode;
            // A date exists only in Until mode. The request's date wins, otherwise the offered
            // default date is used, even when only the mode came from the request.
            DateOnly? until = mode == ReservationMode.Until ? request?.Until ?? offered.Until : null;
            // Today is allowed; only a date before today is refused.
            if (until.HasValue && until.Value < calendar.Today) throw new DomainException("order_reservation_until_past");

            // Confirm sets the reservation mode and date before anything is held.
            // ReserveMissingAsync passes ExpiresAt(order), which reads them, so reserving first
            // would use the draft's values.
            order.Confirm(mode, until, user.UserId, user.UserName);
            await ReserveMissingAsync(order, note: null, ct);   // the stock that is there is held
            return await ReservationAsync(order, ct);
        }, cancellationToken);

    // ── Výdej ───────────────────────────────────────────────

    /// <summary>Ships the given quantities against the sales order exactly.</summary>
    public async Task ShipAsync(Guid orderId, IReadOnlyCollection<OrderQuantity> quantities, CancellationToken cancellationToken = default) =>
        await ShipAsync(orderId, quantities, ShipmentRules.Exact, cancellationToken);

    /// <summary>Ships against the sales order under the given rules: the planned quantities are issued
    /// from the hold, the shipment is registered and the hold of finished lines is released.</summary>
    public Task<OrderShipmentResult> ShipAsync(Guid orderId, IReadOnlyCollection<OrderQuantity> quantities, ShipmentRules rules, CancellationToken cancellationToken = default) =>
        unitOfWork.ExecuteAsync(async ct =>
        {
            var order = await LoadAsync(orderId, ct);

            var plan = order.PlanShipment(quantities, rules);

            // Stock is issued from the hold before the shipment is registered, because the
            // shipment records the movement id and number returned here.
            var issued = await reservations.IssueReservedAsync(Reference(order), order.WarehouseId, ToStock(plan), order.Number, ct);

            order.RegisterShipment(plan, issued.MovementId, issued.MovementNumber, clock.GetUtcNow(), rules);

            // This runs after RegisterShipment, because the lines it reports as done depend on the
            // shipment just recorded. Only those products are released; the rest of the hold
            // stays.
            var released = order.ReleaseDone();
            if (released.Count > 0) await reservations.ReleaseProductsAsync(Reference(order), released, ct);

            return new OrderShipmentResult(issued.MovementId, issued.MovementNumber, order.Status == SalesOrderStatus.Closed);
        }, cancellationToken);

    /// <summary>Close the rest of the order as not being delivered – the shipments are kept;
    /// the reservation is released.</summary>
    public Task CloseShortAsync(Guid orderId, IReadOnlyDictionary<Guid, LineShortage> shortages, CancellationToken cancellationToken = default) =>
        unitOfWork.ExecuteAsync(async ct =>
        {
            var order = await LoadAsync(orderId, ct);
            order.CloseShort(shortages, user.UserName, clock.GetUtcNow());
            // The whole remaining hold is released after the rest is closed. Earlier shipments
            // stay.
            await reservations.ReleaseAsync(Reference(order), ct);
        }, cancellationToken);

    // ── Fakturace ───────────────────────────────────────────

    /// <summary>Issues the invoice (or receipt) for the order and marks the order invoiced.</summary>
    public Task<SalesDocument> InvoiceAsync(Guid orderId, CancellationToken cancellationToken = default, IssueDocumentRequest? request = null, bool byPlugin = false) =>
        unitOfWork.ExecuteAsync(async ct =>
        {
            request ??= new();
            var order = await LoadAsync(orderId, ct);

            // The order is marked invoiced before any point, rate or number is resolved.
            order.MarkInvoiced();

            // An explicitly chosen point of sale wins; otherwise an invoice takes the order's own point
            // while it still works there, and everything else falls back to the default one.
            var chosen = request.PointOfSaleId;
            // Receipts never take the order's point on their own. An invoice uses it only while
            // the point still works.
            if (chosen is null && request.Type != SalesDocumentType.Receipt
                && order.PointOfSaleId is { } ofOrder && await points.WorksAtAsync(ofOrder, ct))
                chosen = ofOrder;
            // The plugin path applies only when a point was actually chosen. Otherwise the default
            // point is required, as for any caller.
            var point = byPlugin && chosen is { } issuing
                ? await points.OfPluginAsync(issuing, ct)                                      // the plugin chose – only on its own cash register
                : await points.RequireAsync(chosen, order.WarehouseId, false, ct);

            var customer = await db.Customers.SingleAsync(c => c.Id == order.CustomerId, ct);
            var names = (await products.GetAsync(order.Lines.Select(l => l.ProductId), ct)).ToDictionary(p => p.Key, p => p.Value.Name);

            // The sale date, the VAT day and the rate follow from the request and the order's currency.
            var now = clock.GetUtcNow();
            var type = request.Type;

            // The point must be able to issue this type before a number is drawn from its range.
            point.EnsureIssues(type);

            // Only lines with a billed quantity contribute their VAT codes and rates.
            var terms = await documentRates.ForInvoiceAsync(type, order.Currency, request.ExchangeRate, request.SoldOn, order.Lines.Where(l => l.BilledQuantity > 0).Select(l => (l.VatCode, l.VatRate)).ToList(), calendar.Today, ct);
            // Receipts and invoices draw from separate ranges, each kept per point of sale.
            var number = await numbers.NextAsync(type == SalesDocumentType.Receipt ? "sales.receipt" : "sales.invoice", new NumberingContext { PointOfSale = point.Code }, now, ct);

            var lineFields = new Dictionary<Guid, string>();
            var productFields = await products.GetCustomFieldsAsync(order.Lines.Select(l => l.ProductId), ct);
            // Every order line gets normalised fields, including lines with nothing billed.
            foreach (var line in order.Lines)
                lineFields[line.Id] = await customFields.NormalizeAsync(
                    "sales.document-line", customFields.Read(line.CustomFields), DirectSaleService.Related(productFields.GetValueOrDefault(line.ProductId)), cancellationToken: ct);

            var payments = new List<OrderPaymentInfo>();
            foreach (var source in paymentsInfo)
                payments.AddRange(await source.GetAsync(order.Id, ct));

            var settlement = await advances.SettlementAsync(order.Id, payments, ct);
            var (from, to) = SalesDocument.CheckPeriod(type, request.PeriodFrom, request.PeriodTo, terms.SoldOn, calendar.Today);
            // The period is checked again after CheckPeriod has settled the final end date.
            DocumentRates.EnsurePeriod(calendar.Today, to);

            var document = SalesDocument.IssueForOrder(
                new DocumentHeader(number, type, customer, now, calendar.Today, point, CustomerOrderNumber: null)
                { SplitPayment = request.SplitPayment,
                  SoldOn = terms.SoldOn, VatDay = terms.VatDay, Rate = terms.Rate, PeriodFrom = from, PeriodTo = to },
                order, names, lineFields, settlement);
            document.SetExemptionBasis(request.ExemptionBasis);
            document.SetNotes(request.Notes);
            db.Documents.Add(document);
            return document;
        }, cancellationToken);

    // ── Změna objednávky ────────────────────────────────────

    /// <summary>Edits the sales order in one place: customer, warehouse, terms, lines and delivery.
    /// A hold the order had is released and taken again for the new lines.</summary>
    public Task UpdateAsync(Guid orderId, CreateSalesOrderRequest request, CancellationToken cancellationToken = default) =>
        unitOfWork.ExecuteAsync(async ct =>
        {
            var order = await LoadAsync(orderId, ct);

            var customer = await db.Customers.AsNoTracking()
                .Include(c => c.Recipients).Include(c => c.DeliveryAddresses)
                .SingleOrDefaultAsync(c => c.Id == request.CustomerId && c.IsActive, ct)
                ?? throw new DomainException("customer_unknown");

            if (!customer.IsRecipient) throw new DomainException("customer_not_recipient");

            if (!(await stock.GetWarehousesAsync(ct)).TryGetValue(request.WarehouseId, out var warehouse) || !warehouse.IsActive)
                throw new DomainException("warehouse_unknown");

            // Stock rules of a new warehouse are checked by its owner in one stroke; a number range
            // kept per warehouse does not let the order move to another one.
            if (request.WarehouseId != order.WarehouseId) {
                await stockRules.EnsureNewAsync([request.WarehouseId], ct);
                // An order numbered per warehouse keeps its warehouse, because its number belongs
                // to that warehouse's range.
                if (await numbers.ScopeAsync("sales.order", ct) == NumberingScope.Warehouse)
                    throw new DomainException("order_warehouse_fixed", order.Number);
            }
            await warehouseRules.EnsureOrderWarehouseAsync(request.WarehouseId, ct);

            var terms = await TermsAsync(request, customer, order, ct);
            // Without a new choice, the order keeps its current reserve setting.
            var reserveStock = request.ReserveStock ?? order.ReserveStock;
            var lines = await LineInputsAsync(request.CustomerId, request.Lines, terms, reserveStock, order, ct);
            // This is read before Update, so the release-and-rehold below depends on whether the
            // order held stock before this edit.
            var reserved = order.HoldsReservations;

            order.SetBuyer(customer.Name, customer.TaxId, customer.AddressText());
            order.SetDeliveryTerm(request.DeliveryDate, request.DeliveryFrom, request.DeliveryTo);
            // The point of sale is set only once. An edit never moves an order that already has
            // one.
            if (order.PointOfSaleId is null)
                order.SetPointOfSale(await points.RequireAsync(request.PointOfSaleId, request.WarehouseId, false, ct));
            order.Update(request.CustomerId, request.WarehouseId, lines, request.Note, user.UserName, clock.GetUtcNow(), terms, reserveStock);

            // The delivery is only checked and rewritten when the request does not keep it.
            if (!request.KeepDelivery)
            {
                var (recipient, address) = await DeliveryAsync(customer, request.RecipientId, request.DeliveryAddressId, ct);
                order.SetDelivery(recipient?.Id, recipient?.Name, address?.Lines(), recipient?.TaxId);
            }

            // We release the old lines and hold the new ones; what the hold is short of stays missing.
            // The old lines are gone along with the reservation, so the accounting has to be reset.
            if (reserved)
            {
                // The whole hold is released first, and the order's own reserved quantities are
                // reset to match. Only then are the new lines held.
                await reservations.ReleaseAsync(Reference(order), ct);
                order.ResetReserved();
                await ReserveMissingAsync(order, note: null, ct);
            }
        }, cancellationToken);

    /// <summary>Reopens the order for the given reason.</summary>
    public Task ReopenAsync(Guid orderId, string reason, CancellationToken cancellationToken = default) =>
        unitOfWork.ExecuteAsync(async ct =>
        {
            var order = await LoadAsync(orderId, ct);
            order.Reopen(reason, user.UserName, clock.GetUtcNow());
        }, cancellationToken);

    // ── Helpers ─────────────────────────────────────────────

    /// <summary>Terms resolved from the contact’s card, but with the explicit values of <paramref name="request"/>,
    /// then those of the order being changed, taking precedence.</summary>
    private async Task<OrderTerms> TermsAsync(CreateSalesOrderRequest request, Customer customer, SalesOrder? current, CancellationToken ct)
    {
        var defaults = await calculation.DefaultsAsync(ct);
        // A blank or whitespace payment method keeps the order's method, or else the card's. An
        // explicit method must exist in the reference data.
        var method = string.IsNullOrWhiteSpace(request.PaymentMethod)
            ? current?.PaymentMethod ?? customer.PaymentMethod
            : (await dictionaries.EnsurePaymentMethodAsync(request.PaymentMethod, ct)).Code;

        var rate = await documentRates.ForOrderAsync(request.Currency, current?.Rate, calendar.Today, ct);
        // The rate pinned on the order moves only when the currency actually changes. The payments are
        // booked at the rate of their day; a change beneath them would reach deep into their history.
        if (current is not null && rate?.Currency != current.Currency && await HasPaymentsAsync(current.Id, ct))
            throw new DomainException("order_currency_paid", current.Number);

        // The precedence is the request, then the order being edited, then the customer card. The
        // VAT calculation never comes from the request.
        return new OrderTerms(
            request.CustomerOrderNumber ?? current?.CustomerOrderNumber,
            method,
            request.PaymentTermDays ?? current?.PaymentTermDays ?? customer.PaymentTermDays,
            request.DiscountPercent ?? current?.DiscountPercent ?? customer.DiscountPercent,
            request.PriceBasis ?? current?.PriceBasis ?? defaults.For(SalesDocumentType.Invoice, customer.TaxId),
            current?.VatCalculation ?? defaults.Vat)
        { Rate = rate, Discounts = defaults.Discounts };
    }

    /// <summary>Payments are booked at the rate of their day; once there are any, the rate of the order
    /// does not move with a change of the currency.</summary>
    private async Task<bool> HasPaymentsAsync(Guid orderId, CancellationToken ct)
    {
        // This stops at the first source that reports a payment.
        foreach (var source in paymentsInfo)
            if ((await source.GetAsync(orderId, ct)).Count > 0) return true;

        // An issued document counts as well, even without a payment.
        return await db.Documents.AnyAsync(d => d.OrderId == orderId, ct);
    }

    private async Task<List<OrderLineInput>> LineInputsAsync(Guid customerId, IReadOnlyCollection<SalesOrderLineRequest> requested, OrderTerms terms, bool reserveStock, SalesOrder? current, CancellationToken ct)
    {
        await priceSources.ResolveAsync(customerId, calendar.Today, terms.Basis, terms.Rate, requested, ct);

        // A kept source keeps its kind only if the list price and the discount behind it are the same.
        if (current is not null)
            foreach (var line in requested.Where(l => l.PriceSource == "manual"))
                if (current.Lines.FirstOrDefault(b => b.ProductId == line.ProductId && b.PriceSourceKind is not null
                        && b.ListPrice == SalesCalculation.ListOf(line, terms.Basis) && b.LineDiscountPercent == SalesCalculation.OwnDiscount(line)) is { } kept)
                    (line.PriceSource, line.PriceSourceText, line.NoHeaderDiscount, line.PriceBinding) = (kept.PriceSourceKind, kept.PriceSourceText, kept.NoHeaderDiscount, kept.PriceBinding);

        var known = await products.GetAsync(requested.Select(l => l.ProductId), ct);
        // Update reaches this check too, so new products are validated here as well.
        if (requested.Any(l => !known.TryGetValue(l.ProductId, out var product) || !product.IsActive))
            throw new DomainException("product_unknown");

        await SalesVat.ResolveAsync(dictionaries, requested, calendar.Today, ct);

        // Item precision: integers for pieces, two places for the rest (metres, kg...).
        await dictionaries.EnsurePrecisionAsync(
            requested.Select(l => (known[l.ProductId].UnitCode, l.Quantity, known[l.ProductId].Code)), ct);

        // Custom fields on the order line are normalised together with the related
        // product fields, just as the dispatch/invoice document lines already do.
        var productFields = await products.GetCustomFieldsAsync(requested.Select(l => l.ProductId), ct);
        var lines = new List<OrderLineInput>();
        foreach (var line in requested)
        {
            var fields = await customFields.NormalizeAsync(
                "sales.order-line", line.CustomFields, DirectSaleService.Related(productFields.GetValueOrDefault(line.ProductId)), cancellationToken: ct);

            // Whether a line is held follows its own switch, otherwise the order's.
            var input = SalesCalculation.LineInput(line, known[line.ProductId].Name, fields, terms.Basis, terms.DiscountPercent, terms.Discounts);
            lines.Add(new OrderLineInput(
                input.ProductId, input.Quantity, input.ListPrice, input.VatRate, fields,
                input.ProductName, input.Description, input.DiscountPercent, line.Reserve ?? reserveStock, line.ReserveQuantity, input.VatCode, known[line.ProductId].IsService)
            { LineDiscountPercent = SalesCalculation.OwnDiscount(line), PriceSourceKind = line.PriceSource,
              PriceSourceText = line.PriceSourceText, NoHeaderDiscount = line.NoHeaderDiscount, PriceBinding = line.PriceBinding });
        }

        return lines;
    }

    /// <summary>Cancels the order; when it is cancelled now, its hold is released.</summary>
    public Task CancelAsync(Guid orderId, CancellationToken cancellationToken = default) =>
        unitOfWork.ExecuteAsync(async ct =>
        {
            var order = await LoadAsync(orderId, ct);
            // Cancel reports whether the order was cancelled by this call. The hold is released
            // only then.
            if (order.Cancel()) await reservations.ReleaseAsync(Reference(order), ct);
        }, cancellationToken);

    // ── Credit exposure ─────────────────────────────────────

    /// <summary>Part of the customer's credit limit taken by open orders – what outstanding <c>draft</c>/<c>confirmed</c>/
    /// <c>partially_shipped</c> orders are worth, sales totalwise.</summary>
    public async Task<decimal> OpenOrdersGrossAsync(Guid customerId, CancellationToken cancellationToken)
    {
        // The orders are loaded into memory before summing.
        var openOrders = await db.Orders
            .Where(o => o.CustomerId == customerId
                     && (o.Status == SalesOrderStatus.Draft
                      || o.Status == SalesOrderStatus.Confirmed
                      || o.Status == SalesOrderStatus.PartiallyShipped))
            .ToListAsync(cancellationToken);

        // GrossTotal is calculated from the order lines in the domain — EF cannot translate it to SQL.
        return openOrders.Sum(o => o.GrossTotal);
    }

    /// <summary>Without an explicit recipient, a card that has a payer of its own is ordered on the payer's
    /// account; the card itself becomes the recipient.</summary>
    private async Task ApplyPayerAsync(CreateSalesOrderRequest request, CancellationToken cancellationToken)
    {
        // An explicit recipient means the caller has already chosen. No payer swap happens.
        if (request.RecipientId is not null) return;

        // An unknown customer gives null here, so no swap happens. The active-customer check in
        // CreateAsync then throws customer_unknown.
        var payerId = await db.Customers.AsNoTracking().Where(c => c.Id == request.CustomerId)
            .Select(c => c.PayerId).SingleOrDefaultAsync(cancellationToken);

        // The card becomes the recipient and its payer becomes the customer. For example, branch B
        // with payer P is ordered as customer P with recipient B.
        if (payerId is { } payer)
            (request.RecipientId, request.CustomerId) = (request.CustomerId, payer);
    }

    private async Task<(Customer? recipient, DeliveryAddress? address)> DeliveryAsync(
        Customer customer, Guid? recipientId, Guid? addressId, CancellationToken cancellationToken)
    {
        Customer? recipient = null;
        if (recipientId is { } rid)
        {
            // The recipient must be linked to the customer and also still be active; both failures
            // give the same error.
            if (customer.Recipients.All(r => r.RecipientId != rid))
                throw new DomainException("order_recipient_not_of_customer");

            recipient = await db.Customers.AsNoTracking()
                .Include(c => c.DeliveryAddresses)
                .SingleOrDefaultAsync(c => c.Id == rid && c.IsActive, cancellationToken)
                ?? throw new DomainException("order_recipient_not_of_customer");
        }

        // Without an address id the delivery carries no address lines.
        if (addressId is not { } aid) return (recipient, null);

        // The customer's own addresses are searched first, then the recipient's.
        var address = customer.DeliveryAddresses.SingleOrDefault(a => a.Id == aid)
            ?? recipient?.DeliveryAddresses.SingleOrDefault(a => a.Id == aid)
            ?? throw new DomainException("order_address_not_of_customer");

        return (recipient, address);
    }

    private async Task<SalesOrder> LoadAsync(Guid orderId, CancellationToken cancellationToken) =>
        await db.Orders.AsSplitQuery().Include(o => o.Lines).Include(o => o.Shipments).Include(o => o.History)
            .SingleOrDefaultAsync(o => o.Id == orderId, cancellationToken) ?? throw new NotFoundException("SalesOrder", orderId);

    /// <summary>
    /// Every reservation call uses this same reference, so releases reach what was reserved and
    /// issued under the order.
    /// </summary>
    internal static StockReference Reference(SalesOrder order) =>
        new("SalesOrder", order.Id, order.Number);

    private static List<StockQuantity> ToStock(IEnumerable<OrderQuantity> quantities) =>
        quantities.Select(q => new StockQuantity(q.ProductId, q.Quantity)).ToList();
}
