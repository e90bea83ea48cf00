/*
 * Models a customer sales order as an aggregate that owns its lines, shipment records and history
 * entries, and moves it through the Draft, Confirmed, PartiallyShipped, Closed, Invoiced and
 * Cancelled statuses. Mutating methods first check the current status with Require or RequireOpen
 * and then change lines or header snapshots. Most of them finish with Recalculate, which refreshes
 * net, VAT and gross totals (converted line by line when an exchange rate is set), and with
 * UpdateReservationState, which derives the reservation summary from line quantities. Shipping
 * goes through PlanShipment, which checks requested quantities against what was ordered plus any
 * tolerance, before RegisterShipment applies them. Domain events are raised on confirm, shipment,
 * short close, reservation expiry, cancel and delete.
 */
using PrileNix.Contracts.Events;
using PrileNix.Domain;
using PrileNix.Sales.Contracts;

namespace PrileNix.Sales.Server.Domain;

/// <summary>Замовлення покупця.</summary>
public sealed class SalesOrder : AggregateRoot
{
    /// <summary>
    /// Lines are published through Lines via InOrder. Recalculate reads that view and writes
    /// results back by position in it.
    /// </summary>
    private readonly List<SalesOrderLine> _lines = new();
    private readonly List<SalesShipment> _shipments = new();
    /// <summary>
    /// Entries are only ever appended here, one per edit, reservation note, expiry, short close,
    /// reopen or invoice undo.
    /// </summary>
    private readonly List<SalesOrderHistory> _history = new();

    public string Number { get; private set; } = "";
    /// <summary>
    /// Create always overwrites this default through SetTerms, which rejects a blank payment
    /// method.
    /// </summary>
    public string PaymentMethod { get; private set; } = "Transfer";

    /// <summary>
    /// The constructor is private, so code in this file builds an order only through Create.
    /// </summary>
    private SalesOrder() { }

    public Guid CustomerId { get; private set; }
    public Guid WarehouseId { get; private set; }
    public SalesOrderStatus Status { get; private set; }
    public string? Note { get; private set; }
    /// <summary>Одержувач товару.</summary>
    public Guid? RecipientId { get; private set; }
    /// <summary>Зафіксоване ім'я одержувача (знімок на момент).</summary>
    public string? RecipientName { get; private set; }
    public string? DeliveryAddress { get; private set; }
    public string? RecipientTaxId { get; private set; }
    public DateTimeOffset CreatedAt { get; private set; }
    /// <summary>Точка продажу.</summary>
    public Guid? PointOfSaleId { get; private set; }
    /// <summary>Код точки продажу.</summary>
    public string? PointOfSaleCode { get; private set; }

    /// <summary>Номер замовлення покупця.</summary>
    public string? CustomerOrderNumber { get; private set; }

    /// <summary>Строк відстрочки, днів.</summary>
    public int PaymentTermDays { get; private set; }

    /// <summary>
    /// SetTerms accepts values from -1000 to 100.
    /// </summary>
    public decimal DiscountPercent { get; private set; }

    /// <summary>
    /// Chooses whether the calculator reads each line's NetPrice or its GrossPrice. It is also
    /// handed to each line when the line is created or changed.
    /// </summary>
    public PriceBasis PriceBasis { get; private set; }
    public VatCalculation VatCalculation { get; private set; }

    /// <summary>Знімок покупця (ім'я, податковий номер, адреса).</summary>
    public string CustomerName { get; private set; } = default!;
    /// <summary>Дата й години доставки.</summary>
    public DateOnly? DeliveryDate { get; private set; }
    public TimeOnly? DeliveryFrom { get; private set; }
    public TimeOnly? DeliveryTo { get; private set; }
    public string? CustomerTaxId { get; private set; }
    public string? CustomerAddress { get; private set; }

    /// <summary>
    /// These totals are in the base currency. When ExchangeRate is set, the calculator's results go
    /// to the Currency* amounts, and these totals are rebuilt from per-line conversions.
    /// </summary>
    public decimal NetTotal { get; private set; }
    public decimal VatTotal { get; private set; }
    public decimal GrossTotal { get; private set; }

    // Валюта документа й курс — знімок умов заявки.

    public string? Currency { get; private set; }

    /// <summary>
    /// ExchangeRate, RateDate and RateTable are all filled from the same terms.Rate as Currency.
    /// Rate and CurrencyInfo rely on that when they dereference them with ! whenever Currency is
    /// set.
    /// </summary>
    public decimal? ExchangeRate { get; private set; }

    public DateOnly? RateDate { get; private set; }

    public string? RateTable { get; private set; }

    // Суми у валюті документа.
    public decimal? CurrencyNet { get; private set; }

    public decimal? CurrencyVat { get; private set; }

    public decimal? CurrencyGross { get; private set; }

    /// <summary>
    /// Rebuilds the rate snapshot from the stored fields. It returns null when the order has no
    /// document currency.
    /// </summary>
    public DocumentRate? Rate
    {
        get
        {
            if (Currency is not { } currency)
            {
                return null;
            }

            return new DocumentRate(currency, ExchangeRate!.Value, RateDate!.Value, RateTable);
        }
    }

    /// <summary>
    /// Missing currency amounts are reported as 0 rather than null.
    /// </summary>
    public DocumentCurrencyDto? CurrencyInfo
    {
        get
        {
            if (Currency is not { } currency)
            {
                return null;
            }

            return new DocumentCurrencyDto(
                currency,
                ExchangeRate!.Value,
                RateDate!.Value,
                RateTable,
                CurrencyNet ?? 0m,
                CurrencyVat ?? 0m,
                CurrencyGross ?? 0m);
        }
    }

    /// <summary>Чи тримати товар під замовлення.</summary>
    public bool ReserveStock { get; private set; }

    /// <summary>
    /// Set together with ReservedUntil only through SetTimeLimit. ReservedUntil stays null unless
    /// the mode is Until.
    /// </summary>
    public ReservationMode ReservationMode { get; private set; }

    /// <summary>Кінець строку резерву. Актуально лише для режиму <see cref="ReservationMode.Until"/>.</summary>
    public DateOnly? ReservedUntil { get; private set; }

    /// <summary>
    /// Only UpdateReservationState assigns this. Methods that change status, line reservations or
    /// ReservationExpired therefore call it afterwards.
    /// </summary>
    public OrderReservationState ReservationState { get; private set; }

    /// <summary>Резерв прострочено.</summary>
    public bool ReservationExpired { get; private set; }

    /// <summary>Коли нагадано про прострочення резерву.</summary>
    public DateTimeOffset? ReservationRemindedAt { get; private set; }

    /// <summary>Хто підтвердив замовлення.</summary>
    public Guid? ConfirmedById { get; private set; }
    /// <summary>
    /// The confirmer's id is also passed on in the reservation-expired event.
    /// </summary>
    public string? ConfirmedByName { get; private set; }

    public IReadOnlyList<SalesOrderLine> Lines => _lines.InOrder();
    public IReadOnlyList<SalesShipment> Shipments => _shipments;
    public IReadOnlyList<SalesOrderHistory> History => _history;

    /// <summary>
    /// Confirmed and PartiallyShipped still count as open, so RequireOpen lets edits through in
    /// those statuses.
    /// </summary>
    public bool IsClosed => Status is SalesOrderStatus.Closed or SalesOrderStatus.Invoiced or SalesOrderStatus.Cancelled;

    /// <summary>Чи тримає замовлення резерв: підтверджене або частково відвантажене.</summary>
    public bool HoldsReservations => Status is SalesOrderStatus.Confirmed or SalesOrderStatus.PartiallyShipped;

    public static SalesOrder Create(
        string number,
        Guid customerId,
        Guid warehouseId,
        IEnumerable<OrderLineInput> lines,
        DateTimeOffset now,
        string? note = null,
        OrderTerms? terms = null,
        bool reserveStock = false)
    {
        var order = new SalesOrder
        {
            ReserveStock = reserveStock,
            Number = Guard.NotEmpty(number, nameof(Number)),
            CustomerId = customerId,
            WarehouseId = warehouseId,
            Status = SalesOrderStatus.Draft,
            CreatedAt = now,
            Note = string.IsNullOrWhiteSpace(note) ? null : note.Trim()
        };

        // Terms are applied before lines are built so that each line receives the chosen
        // PriceBasis.
        order.SetTerms(terms ?? OrderTerms.Default);

        foreach (var line in lines)
        {
            if (order._lines.Any(l => l.ProductId == line.ProductId))
                throw new DomainException("order_duplicate_product");

            order._lines.Add(new SalesOrderLine(line, order.PriceBasis) { No = order._lines.Count + 1 });
        }

        // An input sequence with no items yields an order with no lines, and that is rejected.
        if (order._lines.Count == 0)
            throw new DomainException("order_has_no_lines");

        order.Recalculate();

        return order;
    }

    /// <summary>
    /// Stores a buyer snapshot while the order is open. The name is required, the tax id is
    /// trimmed, and blank tax id or address values become null.
    /// </summary>
    public void SetBuyer(string name, string? taxId, string? address)
    {
        RequireOpen();

        CustomerName = Guard.NotEmpty(name, nameof(CustomerName));
        CustomerTaxId = string.IsNullOrWhiteSpace(taxId) ? null : taxId.Trim();
        CustomerAddress = string.IsNullOrWhiteSpace(address) ? null : address!;
    }

    /// <summary>
    /// Validates a payment term of 0–365 days, a discount between -1000 and 100, and a non-blank
    /// payment method. The customer order number is trimmed and cut to 64 characters, so a
    /// 70-character number keeps its first 64. A null terms.Rate clears all four currency fields.
    /// </summary>
    private void SetTerms(OrderTerms terms)
    {
        if (terms.PaymentTermDays is < 0 or > 365 || terms.DiscountPercent is < -1000 or > 100
            || string.IsNullOrWhiteSpace(terms.PaymentMethod))
            throw new DomainException("order_invalid_terms");

        CustomerOrderNumber = string.IsNullOrWhiteSpace(terms.CustomerOrderNumber)
            ? null
            : terms.CustomerOrderNumber.Trim()[..Math.Min(terms.CustomerOrderNumber.Trim().Length, 64)];
        PaymentMethod = terms.PaymentMethod;
        PaymentTermDays = terms.PaymentTermDays;
        DiscountPercent = terms.DiscountPercent;
        PriceBasis = terms.Basis;
        VatCalculation = terms.Vat;
        Currency = terms.Rate?.Currency;
        ExchangeRate = terms.Rate?.Rate;
        RateDate = terms.Rate?.Date;
        RateTable = terms.Rate?.Table;
    }

    /// <summary>
    /// Passes each line's billed quantity, price on the chosen basis, VAT rate and code to
    /// DocumentCalculator. It then writes each result line back to the line at the same index and
    /// stores the document totals.
    /// </summary>
    private void Recalculate()
    {
        var source = Lines;
        var calc = DocumentCalculator.Calculate(
            source.Select(l => new CalculationLine(
                l.BilledQuantity,
                PriceBasis == PriceBasis.Net ? l.NetPrice : l.GrossPrice,
                l.VatRate,
                l.VatCode)).ToList(),
            PriceBasis, VatCalculation);

        for (var i = 0; i < source.Count; i++)
            source[i].SetValues(calc.Lines[i]);

        NetTotal = calc.NetTotal;
        VatTotal = calc.VatTotal;
        GrossTotal = calc.GrossTotal;

        // The currency amounts are cleared first, so an order without an exchange rate ends with
        // them null.
        CurrencyNet = CurrencyVat = CurrencyGross = null;
        // With a rate, the calculated amounts become the document-currency totals. Base totals are
        // then summed from per-line conversions, with gross taken as net plus VAT. For example,
        // converted nets of 100.00 and 50.00 with VAT of 23.00 and 11.50 give 150.00, 34.50 and
        // 184.50.
        if (ExchangeRate is { } rate)
        {
            CurrencyNet = NetTotal;
            CurrencyVat = VatTotal;
            CurrencyGross = GrossTotal;

            var perLine = CurrencyCalculator.Lines(
                source.Select(l => (l.VatCode, l.VatRate, l.NetValue, l.VatValue)).ToList(), rate);

            NetTotal = perLine.Sum(v => v.NetValue);
            VatTotal = perLine.Sum(v => v.VatValue);
            GrossTotal = NetTotal + VatTotal;
        }
    }

    /// <summary>
    /// Passing null clears both the point-of-sale id and its code.
    /// </summary>
    public void SetPointOfSale(PointOfSale? point)
    {
        RequireOpen();

        PointOfSaleId = point?.Id;
        PointOfSaleCode = point?.Code;
    }

    /// <summary>
    /// The recipient name is required only when a recipient id is given; without one, the name and
    /// tax id are cleared. Address lines are joined with '\n', so ["Street 1", "City"] becomes
    /// "Street 1\nCity". A null or empty list clears the address.
    /// </summary>
    public void SetDelivery(Guid? recipientId, string? recipientName, IReadOnlyList<string>? addressLines, string? recipientTaxId = null)
    {
        RequireOpen();

        RecipientId = recipientId;
        RecipientName = recipientId is null ? null : Guard.NotEmpty(recipientName, nameof(RecipientName));
        RecipientTaxId = recipientId is null || string.IsNullOrWhiteSpace(recipientTaxId) ? null : recipientTaxId.Trim();
        DeliveryAddress = addressLines is { Count: > 0 } ? string.Join('\n', addressLines) : null;
    }

    /// <summary>
    /// Delivery hours need a date. When both ends are given, the end must be strictly after the
    /// start. With a date set, 09:00–09:00 throws, while 09:00 alone is accepted.
    /// </summary>
    public void SetDeliveryTerm(DateOnly? date, TimeOnly? from, TimeOnly? to)
    {
        RequireOpen();

        if (date is null && (from is not null || to is not null) || from is { } start && to is { } end && end <= start)
            throw new DomainException("order_delivery_hours_invalid");

        DeliveryDate = date;
        DeliveryFrom = from;
        DeliveryTo = to;
    }

    /// <summary>
    /// Allowed only from Draft. It sets the reservation deadline (Until requires a date), records
    /// who confirmed, clears the expiry flag and raises the confirmed event with the open
    /// quantities.
    /// </summary>
    public void Confirm(
        ReservationMode mode = ReservationMode.Indefinite,
        DateOnly? until = null,
        Guid? userId = null,
        string? userName = null)
    {
        Require(SalesOrderStatus.Draft);
        SetTimeLimit(mode, until);
        Status = SalesOrderStatus.Confirmed;
        ConfirmedById = userId;
        ConfirmedByName = userName;
        ReservationExpired = false;
        UpdateReservationState();

        Raise(new SalesOrderConfirmedEvent(Id, Number, CustomerId, WarehouseId,
            ToEventLines(OpenQuantities())));

        // If no line has an open quantity, the order closes immediately. This happens after the
        // confirmed event has already been raised.
        if (_lines.All(l => l.OpenQuantity == 0))
        {
            Status = SalesOrderStatus.Closed;
            UpdateReservationState();
        }
    }

    /// <summary>Доповнення резерву: лише те, чого рядкам ще бракує.</summary>
    public IReadOnlyList<OrderQuantity> ReservationRequests()
        => HoldsReservations
            ? _lines.Where(l => l.MissingQuantity > 0).Select(l => new OrderQuantity(l.ProductId, l.MissingQuantity)).ToList()
            : new List<OrderQuantity>();

    /// <summary>
    /// Adds each positive quantity to the line with the same product. Non-positive items are
    /// skipped, and products not on the order are ignored. Any positive item, even one with no
    /// matching line, clears the expiry flag. The note is optional and only written to history when
    /// given.
    /// </summary>
    public void ApplyReserved(IEnumerable<OrderQuantity> reserved, string userName, DateTimeOffset now, string? note = null)
    {
        var applied = false;
        foreach (var item in reserved.Where(r => r.Quantity > 0))
        {
            _lines.SingleOrDefault(l => l.ProductId == item.ProductId)?.AddReserved(item.Quantity);
            applied = true;
        }

        if (applied)
            ReservationExpired = false;

        if (note is not null)
            _history.Add(new SalesOrderHistory(Id, OrderHistoryAction.ReservationNote, userName, note, now));

        UpdateReservationState();
    }

    /// <summary>
    /// Allowed while Confirmed or PartiallyShipped. A null date switches the reservation to
    /// Indefinite, and any date switches it to Until.
    /// </summary>
    public void ExtendReservation(DateOnly? until, string userName, DateTimeOffset now, string note)
    {
        Require(SalesOrderStatus.Confirmed, SalesOrderStatus.PartiallyShipped);
        SetTimeLimit(until is null ? ReservationMode.Indefinite : ReservationMode.Until, until);

        // Новий строк — нове нагадування.
        ReservationRemindedAt = null;

        _history.Add(new SalesOrderHistory(Id, OrderHistoryAction.ReservationNote, userName, note, now));
    }

    /// <summary>
    /// A null productIds stops reserving on every line; ids not on the order match nothing. The
    /// expiry flag is cleared only once no line still reserves.
    /// </summary>
    public void ReleaseReservation(IReadOnlyCollection<Guid>? productIds, string userName, DateTimeOffset now, string note)
    {
        Require(SalesOrderStatus.Confirmed, SalesOrderStatus.PartiallyShipped);
        foreach (var line in _lines.Where(l => productIds is null || productIds.Contains(l.ProductId)))
            line.StopReserving();

        if (_lines.All(l => !l.Reserve))
            ReservationExpired = false;

        _history.Add(new SalesOrderHistory(Id, OrderHistoryAction.ReservationNote, userName, note, now));
        UpdateReservationState();
    }

    /// <summary>
    /// Passes the expired quantity to the matching line, if any. Only the first call while the flag
    /// is false writes history, with ReservedUntil formatted as yyyy-MM-dd or null, and raises the
    /// expiry event. Later calls only update the line and the state.
    /// </summary>
    public void ReservationExpiredFor(Guid productId, decimal quantity, DateTimeOffset now)
    {
        _lines.SingleOrDefault(l => l.ProductId == productId)?.Expired(quantity);

        // Запис в історію й подія — лише на переході у прострочку.
        if (!ReservationExpired)
        {
            ReservationExpired = true;
            _history.Add(new SalesOrderHistory(Id, OrderHistoryAction.ReservationExpired, null,
                ReservedUntil?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture), now));

            Raise(new SalesOrderReservationExpiredEvent(Id, Number, ConfirmedById));
        }

        UpdateReservationState();
    }

    /// <summary>
    /// ExtendReservation and UndoInvoice reset this stamp to null.
    /// </summary>
    public void MarkReservationReminded(DateTimeOffset now) => ReservationRemindedAt = now;

    /// <summary>
    /// Clears reserved quantities on all lines without changing status or writing history.
    /// </summary>
    public void ResetReserved()
    {
        foreach (var line in _lines)
            line.ClearReserved();

        UpdateReservationState();
    }

    /// <summary>
    /// The Until mode requires a date. Every other mode drops any date that is passed in.
    /// </summary>
    private void SetTimeLimit(ReservationMode mode, DateOnly? until)
    {
        if (mode == ReservationMode.Until && until is null)
            throw new DomainException("order_reservation_until_required");

        ReservationMode = mode;
        ReservedUntil = mode == ReservationMode.Until ? until : null;
    }

    /// <summary>
    /// Each line counts at most its own target, so surplus on one line cannot cover a shortfall on
    /// another. For example, targets 10 and 5 with 12 and 2 reserved give 10 + 2 = 12 against 15,
    /// which is not Satisfied. The state is Idle when the order holds no reservations or the total
    /// target is 0. Otherwise it is Satisfied when fully covered, even if the expiry flag is set.
    /// </summary>
    private void UpdateReservationState()
    {
        var target = _lines.Sum(l => l.ReserveTarget);
        var reserved = _lines.Sum(l => Math.Min(l.ReservedQuantity, l.ReserveTarget));

        ReservationState = !HoldsReservations || target == 0
            ? OrderReservationState.Idle
            : reserved >= target
                ? OrderReservationState.Satisfied
                : ReservationExpired
                    ? OrderReservationState.Expired
                    : OrderReservationState.NeedsMore;
    }

    /// <summary>Невідвантажений залишок за рядками.</summary>
    public IReadOnlyList<OrderQuantity> OpenQuantities()
        => Lines.Where(l => l.OpenQuantity > 0)
            .Select(l => new OrderQuantity(l.ProductId, l.OpenQuantity))
            .ToList();

    /// <summary>
    /// Allowed while Confirmed or PartiallyShipped. Returns the quantities to ship per product
    /// without changing the order. Entries for the same product are summed, and products whose
    /// total is zero or less are skipped.
    /// </summary>
    public IReadOnlyList<OrderQuantity> PlanShipment(
        IReadOnlyCollection<OrderQuantity> requested,
        ShipmentRules? rules = null)
    {
        rules ??= ShipmentRules.Exact;
        Require(SalesOrderStatus.Confirmed, SalesOrderStatus.PartiallyShipped);

        // A null or empty request means the whole open remainder is shipped.
        if (requested is null || requested.Count == 0)
            return OpenQuantities();   // відвантажити решту

        var plan = new List<OrderQuantity>();
        foreach (var group in requested.GroupBy(r => r.ProductId))
        {
            var qty = group.Sum(r => r.Quantity);
            if (qty <= 0)
                continue;

            // Every requested product must be on the order; a service line is rejected by name,
            // with "?" used when the name is empty.
            var line = _lines.SingleOrDefault(l => l.ProductId == group.Key)
                       ?? throw new DomainException("shipment_product_not_ordered");

            // Послуга не відвантажується зі складу.
            if (line.IsService)
                throw new DomainException("shipment_product_is_service", string.IsNullOrEmpty(line.Name) ? "?" : line.Name);

            var tolerance = rules.Of(group.Key);
            // The remaining allowance is SalesShippingRules.Max of the ordered quantity and
            // tolerance, minus what was already shipped. If that limit is 10 and 4 were shipped, 6
            // remain, so entries of 3 and 4 for the product (7 in total) throw unless AllowOver is
            // set.
            var remaining = SalesShippingRules.Max(line.Quantity, tolerance) - line.ShippedQuantity;
            if (qty > remaining && !rules.AllowOver)
            {
                // Without tolerance, the error reports the remaining amount floored at 0 together
                // with the request. With tolerance, it reports the line name, ordered quantity,
                // tolerance and the total that would have been shipped.
                throw tolerance == 0
                    ? new DomainException("shipment_exceeds_order", Math.Max(0, remaining), qty)
                    : new DomainException("shipment_exceeds_tolerance",
                        string.IsNullOrEmpty(line.Name) ? "?" : line.Name, line.Quantity, tolerance,
                        line.ShippedQuantity + qty);
            }

            plan.Add(new OrderQuantity(group.Key, qty));
        }

        // Reached when every requested product totalled zero or less.
        if (plan.Count == 0)
            throw new DomainException("shipment_empty");
        return plan;
    }

    /// <summary>
    /// Runs PlanShipment again, so the same status and limit checks apply and an empty input ships
    /// everything still open. It then ships each planned quantity into its line with that product's
    /// tolerance and records the movement. The status becomes Closed only when no line has anything
    /// left open; otherwise it becomes PartiallyShipped.
    /// </summary>
    public void RegisterShipment(IReadOnlyCollection<OrderQuantity> shipped, Guid movementId, string movementNumber, DateTimeOffset now, ShipmentRules? rules = null)
    {
        rules ??= ShipmentRules.Exact;
        var plan = PlanShipment(shipped, rules);

        foreach (var item in plan)
        {
            // PlanShipment matched every planned product to exactly one line, so Single finds it.
            _lines.Single(l => l.ProductId == item.ProductId)
                .Ship(item.Quantity, rules.Of(item.ProductId));
        }

        _shipments.Add(new SalesShipment(movementId, movementNumber, now));

        var allShipped = _lines.All(l => l.OpenQuantity == 0);
        Status = allShipped ? SalesOrderStatus.Closed : SalesOrderStatus.PartiallyShipped;

        // Totals are rebuilt after shipping because they are computed from the lines' billed
        // quantities.
        Recalculate();
        UpdateReservationState();

        Raise(new SalesOrderShippedEvent(Id, Number, movementId, allShipped, ToEventLines(plan)));
    }

    /// <summary>Знімає резерв із повністю відвантажених рядків; повертає їхні товари.</summary>
    public IReadOnlyList<Guid> ReleaseDone()
    {
        // Picks fully shipped lines that still hold a reserve and clears them. The returned
        // product ids let the caller release the matching stock.
        var released = _lines
            .Where(l => l.OpenQuantity == 0 && l.ReservedQuantity > 0)
            .ToList();

        foreach (var line in released)
            line.ClearReserved();

        UpdateReservationState();
        return released.Select(l => l.ProductId).ToList();
    }

    /// <summary>Закрити невідвантажений залишок назавжди; для кожного відкритого рядка потрібна причина.</summary>
    public void CloseShort(IReadOnlyDictionary<Guid, LineShortage> shortages, string userName, DateTimeOffset now)
    {
        // Allowed while Confirmed or PartiallyShipped. Refuses to close when every line is still
        // open with nothing shipped, naming the order number in the error.
        Require(SalesOrderStatus.Confirmed, SalesOrderStatus.PartiallyShipped);

        var open = _lines.Where(l => l.OpenQuantity > 0).ToList();

        if (_lines.All(l => l.OpenQuantity > 0 && l.ShippedQuantity == 0))
            throw new DomainException("order_close_nothing_shipped", Number);

        // Every open line needs an entry in shortages keyed by its product. The first line without
        // one is named in the error, with "?" used when the name is empty.
        var missing = open.FirstOrDefault(l => !shortages.ContainsKey(l.ProductId));
        if (missing is not null)
            throw new DomainException("shortage_reason_required",
                string.IsNullOrEmpty(missing.Name) ? "?" : missing.Name);

        // Captured before the lines are closed, so the event carries the quantities that were left
        // open at this point.
        var events = open.Select(l => new SalesOrderEventLine(l.ProductId, l.OpenQuantity)).ToList();

        foreach (var line in open)
            line.CloseShort(shortages[line.ProductId], userName, now);

        Status = SalesOrderStatus.Closed;
        Recalculate();
        UpdateReservationState();

        // Builds the history text as "Name: Reason" with " (note)" appended when a note exists,
        // joining lines with "; ", for example "Bolt: Reason1 (late); Nut: Reason2".
        _history.Add(new SalesOrderHistory(Id, OrderHistoryAction.ClosedShort, userName,
            string.Join("; ", open.Select(l => $"{l.Name}: {l.ShortageReason}" +
                (l.ShortageNote is { } note ? $" ({note})" : ""))), now));

        Raise(new SalesOrderClosedShortEvent(Id, Number, events));
    }

    /// <summary>Змінити відкрите замовлення. Один виклик — один запис в історію.</summary>
    public void Update(
        Guid customerId,
        Guid warehouseId,
        IReadOnlyCollection<OrderLineInput> lines,
        string? note,
        string userName,
        DateTimeOffset now,
        OrderTerms? terms = null,
        bool? reserveStock = null)
    {
        // Only an open order can be edited. The reserve flag is kept when reserveStock is null,
        // and terms are replaced only when given.
        RequireOpen();

        ReserveStock = reserveStock ?? ReserveStock;
        if (terms is not null)
            SetTerms(terms);

        // Customer and warehouse may not change once any shipment has been recorded.
        if (customerId != CustomerId || warehouseId != WarehouseId)
            if (_shipments.Count > 0)
                throw new DomainException("order_header_locked_after_shipment");

        if (lines.Count == 0)
            throw new DomainException("order_has_no_lines");

        if (lines.GroupBy(l => l.ProductId).Any(g => g.Count() > 1))
            throw new DomainException("order_duplicate_product");

        // Відвантажений рядок вилучити не можна.
        foreach (var line in _lines.ToList())
        {
            var input = lines.FirstOrDefault(l => l.ProductId == line.ProductId);
            if (input is not null)
            {
                // Uses the current PriceBasis, which already reflects any new terms applied above.
                line.Change(input, PriceBasis);
                continue;
            }

            if (line.ShippedQuantity > 0)
                throw new DomainException("order_line_shipped_remove");

            _lines.Remove(line);
        }

        // Products not yet on the order are added as new lines.
        foreach (var input in lines.Where(l => _lines.All(x => x.ProductId != l.ProductId)))
            _lines.Add(new SalesOrderLine(input, PriceBasis));

        // Renumbers every line as 1, 2, … in the order of the input collection.
        foreach (var (input, number) in lines.Select((l, i) => (l, i)))
            _lines.Single(l => l.ProductId == input.ProductId).No = number + 1;

        Recalculate();

        CustomerId = customerId;
        WarehouseId = warehouseId;
        Note = string.IsNullOrWhiteSpace(note) ? null : note.Trim();

        // A Draft stays a Draft. Otherwise the status becomes Closed when nothing is left open,
        // PartiallyShipped when shipments exist, and Confirmed if neither applies.
        if (Status != SalesOrderStatus.Draft)
            Status = _lines.All(l => l.OpenQuantity == 0)
                ? SalesOrderStatus.Closed
                : _shipments.Count > 0 ? SalesOrderStatus.PartiallyShipped : SalesOrderStatus.Confirmed;

        _history.Add(new SalesOrderHistory(Id, OrderHistoryAction.Edited, userName, null, now));
        UpdateReservationState();
    }

    /// <summary>
    /// A Cancelled order returns to Draft and a Closed one to PartiallyShipped. An Invoiced order
    /// is refused, and any other status throws order_not_closed. Shortages on every line are
    /// reopened, and the reason is required for the history entry.
    /// </summary>
    public void Reopen(string reason, string userName, DateTimeOffset now)
    {
        Status = Status switch
        {
            SalesOrderStatus.Cancelled => SalesOrderStatus.Draft,
            SalesOrderStatus.Closed => SalesOrderStatus.PartiallyShipped,
            SalesOrderStatus.Invoiced => throw new DomainException("order_reopen_invoiced"),
            _ => throw new DomainException("order_not_closed")
        };

        foreach (var line in _lines)
            line.ReopenShortage();

        Recalculate();

        UpdateReservationState();
        _history.Add(new SalesOrderHistory(Id, OrderHistoryAction.Reopened, userName,
            Guard.NotEmpty(reason, nameof(reason)), now));
    }

    /// <summary>Змінити покупця вже фактурованого замовлення.</summary>
    public void ChangeInvoicedBuyer(Guid customerId, string name, string? taxId, string? address)
    {
        // Replaces the buyer id and snapshot; this is allowed only while Invoiced.
        Require(SalesOrderStatus.Invoiced);

        CustomerId = customerId;
        CustomerName = Guard.NotEmpty(name, nameof(CustomerName));
        CustomerTaxId = string.IsNullOrWhiteSpace(taxId) ? null : taxId.Trim();
        CustomerAddress = string.IsNullOrWhiteSpace(address) ? null : address;
    }

    /// <summary>
    /// Allowed only while Invoiced. The inputs must match the billed lines in number, and each
    /// input must name a billed product. With A and B billed, A with C fails, and A alone fails.
    /// </summary>
    public void ChangeInvoiced(IReadOnlyList<OrderLineInput> lines)
    {
        Require(SalesOrderStatus.Invoiced);

        // Набір фактурованих товарів змінювати не можна — лише їхні значення.
        if (lines.Count != _lines.Count(l => l.BilledQuantity > 0)
            || lines.Any(l => _lines.All(o => o.ProductId != l.ProductId || o.BilledQuantity == 0)))
            throw new DomainException("document_order_products_fixed");

        // Each input replaces its matching invoiced line's values using the current PriceBasis,
        // and totals are rebuilt afterwards.
        foreach (var input in lines)
            _lines.Single(l => l.ProductId == input.ProductId).ReplaceInvoiced(input, PriceBasis);

        Recalculate();
    }

    /// <summary>Скасувати фактурування: відвантаження й резерв скидаються.</summary>
    public void UndoInvoice(string invoiceNumber, string userName, DateTimeOffset now, DateOnly today)
    {
        // Allowed only while Invoiced. Every line is unshipped and its reserve cleared, and
        // shipment records are dropped.
        Require(SalesOrderStatus.Invoiced);

        foreach (var line in _lines)
        {
            line.Unship();
            line.ClearReserved();
        }

        _shipments.Clear();

        // Минулий строк резерву переходить у ручний режим.
        if (ReservationMode == ReservationMode.Until && ReservedUntil is { } until && until < today)
            SetTimeLimit(ReservationMode.Indefinite, null);

        ReservationExpired = false;
        ReservationRemindedAt = null;
        // The order returns to Confirmed, or to Closed when no line has an open quantity. The
        // invoice number is then written to history.
        Status = _lines.All(l => l.OpenQuantity == 0) ? SalesOrderStatus.Closed : SalesOrderStatus.Confirmed;

        Recalculate();
        UpdateReservationState();

        _history.Add(new SalesOrderHistory(Id, OrderHistoryAction.InvoiceUndone, userName, invoiceNumber, now));
    }

    /// <summary>
    /// Removes every shipment record with this movement id without changing status or line
    /// quantities.
    /// </summary>
    public void RemoveShipment(Guid movementId)
        => _shipments.RemoveAll(s => s.MovementId == movementId);

    /// <summary>
    /// Only raises the deleted event; the order's state is left unchanged.
    /// </summary>
    public void Delete()
    {
        Raise(new SalesOrderDeletedEvent(Id, Number));
    }

    /// <summary>
    /// Only a Closed order can become Invoiced.
    /// </summary>
    public void MarkInvoiced()
    {
        Require(SalesOrderStatus.Closed);
        Status = SalesOrderStatus.Invoiced;
    }

    public bool Cancel()
    {
        // Cancel is allowed from Draft or Confirmed, and from PartiallyShipped or Closed only when
        // no shipment record exists.
        if (Status is not (SalesOrderStatus.Draft or SalesOrderStatus.Confirmed)
            && !(Status is SalesOrderStatus.PartiallyShipped or SalesOrderStatus.Closed && _shipments.Count == 0))
            throw new DomainException("order_invalid_status", Status);

        // Read before the status changes, because HoldsReservations depends on status. Cancelling
        // a Confirmed order returns true, and cancelling a Draft returns false.
        var heldReservations = HoldsReservations;
        Status = SalesOrderStatus.Cancelled;
        foreach (var line in _lines)
            line.ClearReserved();
        ReservationExpired = false;
        UpdateReservationState();

        Raise(new SalesOrderCancelledEvent(Id, Number));
        return heldReservations;
    }

    private void RequireOpen()
    {
        if (IsClosed)
            throw new DomainException("order_closed", Number);
    }

    /// <summary>
    /// Throws order_invalid_status, carrying the current status, unless that status is one of those
    /// allowed.
    /// </summary>
    private void Require(params SalesOrderStatus[] allowed)
    {
        if (!allowed.Contains(Status))
            throw new DomainException("order_invalid_status", Status);
    }

    /// <summary>
    /// Converts quantity pairs into event lines, keeping their order.
    /// </summary>
    private static List<SalesOrderEventLine> ToEventLines(IEnumerable<OrderQuantity> quantities)
        => quantities.Select(q => new SalesOrderEventLine(q.ProductId, q.Quantity)).ToList();
}
