/*
 * Turns a stored sales order into a PrintDocument. It loads the order with its lines and its
 * customer, then reads product, warehouse and VAT-rate data from other services. From these it
 * fills the header fields, the parties, the item table and the totals. The static Print helpers
 * handle formatting and the seller, delivery and bank parts for this plugin's printed documents.
 * PrintVat turns VAT codes into labels and notes. Two small queries find the newest order and the
 * customer of an order.
 */
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using PrileNix.Catalog.Contracts;
using PrileNix.Contracts.Dictionaries;
using PrileNix.Contracts.Server;
using PrileNix.Domain;
using PrileNix.Inventory.Contracts;
using PrileNix.Sales.Contracts;
using PrileNix.Sales.Server.Domain;
using PrileNix.Sales.Server.Infrastructure;
using PrileNix.Contracts.Localization;

namespace PrileNix.Sales.Server.Printing;

/// <summary>
/// Reads orders without change tracking and combines them with catalog, stock and reference-data
/// lookups to build each printout.
/// </summary>
internal sealed class SalesOrderPrintProvider(SalesDbContext db, IProductCatalog products, IStockQuery stock, IReferenceData dictionaries, IStringLocalizer localizer)
    : IPrintDataProvider
{
    public async Task<PrintDocument> GetAsync(Guid id, PrintContext context, CancellationToken cancellationToken)
    {
        // Lines are included because every line becomes a table row; an unknown id throws
        // NotFoundException instead of returning null.
        var order = await db.Orders.AsNoTracking().Include(o => o.Lines)
            .SingleOrDefaultAsync(o => o.Id == id, cancellationToken)
            ?? throw new NotFoundException(nameof(SalesOrder), id);
        // The customer may be absent, so every use below falls back through null-conditional
        // access.
        var customer = await db.Customers.AsNoTracking().SingleOrDefaultAsync(c => c.Id == order.CustomerId, cancellationToken);

        // Fetches the products for all line product ids in one call rather than one call per line.
        var catalog = await products.GetAsync(order.Lines.Select(l => l.ProductId), cancellationToken);
        var warehouses = await stock.GetWarehousesAsync(cancellationToken);
        var L = localizer;
        // Labels VAT rates by the dictionary entry for their code, falling back to the stored
        // percentage.
        var vat = new PrintVat(await dictionaries.VatRatesByCodeAsync(cancellationToken), L);

        var document = new PrintDocument { Title = L["Sales.Order"], Number = order.Number, Notes = order.Note };
        document.Fields.Add(new PrintField(L["Common.Date"], Print.Date(order.CreatedAt, context)));
        document.Fields.Add(new PrintField(L["Common.Status"], L.Enum(order.Status)));
        // When the warehouse id is unknown, warehouse stays null, so both the warehouse field and
        // the warehouse party are skipped.
        if (warehouses.TryGetValue(order.WarehouseId, out var warehouse))
            document.Fields.Add(new PrintField(L["Sales.Order.Warehouse"], warehouse.Name));

        document.Parties.Add(Print.Seller(context, L));
        // Prefers the snapshot stored on the order over the current customer record. The name
        // falls back to the customer name, then to "?". An address snapshot is split into lines,
        // otherwise the address is built from the customer's street, postal code and city. The tax
        // id line appears only when either source has one.
        document.Parties.Add(new PrintParty(L["Print.Buyer"], order.CustomerName ?? customer?.Name ?? "?",
            order.CustomerAddress is { } snapshot ? Print.Lines(snapshot) : Print.Address(customer?.Street, customer?.PostalCode, customer?.City),
            (order.CustomerTaxId ?? customer?.TaxId) is { } tax ? $"{L["Sales.Customer.TaxId"]}: {tax}" : null));
        if (order.CustomerOrderNumber is { } customerOrder)
            document.Fields.Add(new PrintField(L["Sales.Order.CustomerOrderNumber"], customerOrder));
        if (order.DeliveryDate is { } delivery)
        {
            // Keeps only the times that are set. From 08:00 to 12:00 gives "08:00–12:00", only
            // From gives "08:00", and neither gives "".
            var window = string.Join("–", new[] { order.DeliveryFrom, order.DeliveryTo }.OfType<TimeOnly>().Select(t => t.ToString("HH:mm", CultureInfo.InvariantCulture)));
            // Trim removes the trailing space left when the window is empty.
            document.Fields.Add(new PrintField(L["Sales.Order.DeliveryDate"], $"{delivery.ToString("d", context.Culture)} {window}".Trim()));
        }
        // Adds at most one party: the recipient, or the delivery place.
        Print.AddDelivery(document, order.RecipientName, order.DeliveryAddress, L);
        // Only seller, buyer and at most one delivery party come before this, so the warehouse
        // goes in as a party while the list stays at four or fewer.
        if (warehouse is not null && document.Parties.Count < 4)
            document.Parties.Add(new PrintParty(L["Sales.Order.Warehouse"], warehouse.Name, warehouse.AddressLines ?? [], null));

        // Column keys must match the row dictionary keys below. The price header follows the
        // order's price basis, like the price value in each row.
        document.Columns.AddRange(new PrintColumn[]
        {
            new("no", L["Print.No"], PrintAlign.Right, 0.4f), new("code", L["Common.Code"], PrintAlign.Left, 1.2f),
            new("name", L["Common.Name"], PrintAlign.Left, 3.2f), new("qty", L["Common.Quantity"], PrintAlign.Right, 0.8f),
            new("shipped", L["Sales.Order.Shipped"], PrintAlign.Right, 0.8f), new("discount", L["Sales.Line.Discount"], PrintAlign.Right, 0.6f),
            new("price", L[order.PriceBasis == PriceBasis.Gross ? "Sales.Line.GrossPrice" : "Sales.Order.NetPrice"], PrintAlign.Right, 1.0f),
            new("rate", L["Sales.Order.VatRate"], PrintAlign.Right, 0.6f), new("gross", L["Sales.Line.GrossValue"], PrintAlign.Right, 1.0f)
        });
        var index = 0;
        foreach (var line in order.Lines)
        {
            catalog.TryGetValue(line.ProductId, out var product);
            // Numbering starts at 1. A product missing from the catalog leaves the code blank, and
            // the name then comes only from the line. A zero discount prints as empty.
            document.Rows.Add(new Dictionary<string, string>
            {
                ["no"] = (++index).ToString(CultureInfo.CurrentCulture), ["code"] = product?.Code ?? "",
                ["name"] = Print.Name(string.IsNullOrEmpty(line.Name) ? product?.Name ?? "" : line.Name, line.Description),
                ["qty"] = Print.Quantity(line.Quantity), ["shipped"] = Print.Quantity(line.ShippedQuantity),
                ["discount"] = line.DiscountPercent == 0 ? "" : Print.Rate(line.DiscountPercent),
                ["price"] = Print.Money(order.PriceBasis == PriceBasis.Gross ? line.GrossPrice : line.NetPrice),
                ["rate"] = vat.Label(line.VatCode, line.VatRate), ["gross"] = Print.Money(line.GrossValue)
            });
        }
        // Currency amounts take precedence when the order has them; otherwise the base totals are
        // used.
        document.Totals.Add(new PrintField(L["Sales.Order.NetTotal"], Print.Money(order.CurrencyNet ?? order.NetTotal)));
        // Appends the order's currency code, or the localized default currency label when none is
        // set.
        document.Totals.Add(new PrintField(L["Sales.Order.GrossTotal"], Print.Money(order.CurrencyGross ?? order.GrossTotal) + " " + (order.Currency ?? L["Print.Currency"])));
        return document;
    }

    /// <summary>
    /// Returns the id of the most recently created order, or null when there are no orders.
    /// </summary>
    public async Task<Guid?> FindLatestAsync(CancellationToken cancellationToken) => await db.Orders.AsNoTracking().OrderByDescending(o => o.CreatedAt).Select(o => (Guid?)o.Id).FirstOrDefaultAsync(cancellationToken);
    /// <summary>
    /// Returns null when no order has this id.
    /// </summary>
    public async Task<Guid?> CustomerOfAsync(Guid id, CancellationToken cancellationToken) =>
        await db.Orders.AsNoTracking().Where(o => o.Id == id).Select(o => (Guid?)o.CustomerId).FirstOrDefaultAsync(cancellationToken);
}

/// <summary>Shared building blocks for documents printed by this plugin.</summary>
internal static class Print
{
    /// <summary>
    /// Always two decimals with group separators in the current culture, e.g. 1234.5 as "1,234.50"
    /// in en-US.
    /// </summary>
    public static string Money(decimal value) => value.ToString("N2", CultureInfo.CurrentCulture);
    /// <summary>
    /// Up to four decimals with no trailing zeros: 2.50 as "2.5", 3 as "3", 1.23456 as "1.2346".
    /// </summary>
    public static string Quantity(decimal value) => value.ToString("0.####", CultureInfo.CurrentCulture);
    /// <summary>
    /// Up to two decimals plus a percent sign: 23 as "23%", 8.5 as "8.5%".
    /// </summary>
    public static string Rate(decimal value) => value.ToString("0.##", CultureInfo.CurrentCulture) + "%";
    /// <summary>
    /// Converts to the server's local time before formatting with the print culture, so the printed
    /// day can differ from the UTC day.
    /// </summary>
    public static string Date(DateTimeOffset value, PrintContext context) => value.ToLocalTime().ToString("d", context.Culture);
    /// <summary>
    /// Drops blank lines and trims each line: "A\n\n B " gives ["A", "B"].
    /// </summary>
    public static List<string> Lines(string text) => [.. text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)];
    /// <summary>
    /// A description goes on a second line under the name.
    /// </summary>
    public static string Name(string name, string? description) => string.IsNullOrWhiteSpace(description) ? name : $"{name}\n{description}";
    /// <summary>
    /// Street first, then postal code and city joined by a space. Empty parts are dropped, so
    /// all-null input gives an empty list.
    /// </summary>
    public static List<string> Address(string? street, string? postalCode, string? city) =>
        [.. new[] { street, string.Join(" ", new[] { postalCode, city }.Where(s => !string.IsNullOrEmpty(s))) }.Where(s => !string.IsNullOrEmpty(s))];

    /// <summary>The recipient with the delivery place when one is named; otherwise the delivery place stands alone.</summary>
    public static void AddDelivery(PrintDocument document, string? recipientName, string? deliveryAddress, IStringLocalizer localizer, string? recipientTaxId = null)
    {
        // A missing address gives an empty array, so neither branch below sees null.
        var place = deliveryAddress?.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries) ?? [];
        // With a recipient, every address line is the address. Without one, the first line becomes
        // the party name, e.g. "Depot 3\nMain St 1" gives name "Depot 3" with address ["Main St
        // 1"].
        if (recipientName is not null)
            document.Parties.Add(new PrintParty(localizer["Sales.Order.Recipient"], recipientName, place,
                recipientTaxId is null ? null : $"{localizer["Sales.Customer.TaxId"]}: {recipientTaxId}"));
        else if (place.Length != 0)
            document.Parties.Add(new PrintParty(localizer["Sales.Order.DeliveryAddress"], place[0], place[1..], null));
    }

    /// <summary>The company's bank account for the given currency, when it has one.</summary>
    public static void AddBankAccount(PrintDocument document, PrintContext context, IStringLocalizer localizer, string? currency = null)
    {
        // A null account leaves the payment section unchanged.
        var account = context.Company.BankAccountIn(currency);
        if (account is not null)
            document.Payment.Add(new PrintField(localizer["Print.BankAccount"], account.BankName is { } bank ? $"{account.Number} ({bank})" : account.Number));
    }

    /// <summary>The seller party: the company's name, address lines and tax id.</summary>
    public static PrintParty Seller(PrintContext context, IStringLocalizer localizer) => new(localizer["Print.Seller"], context.Company.Name, context.Company.AddressLines,
            context.Company.TaxId is { } tax ? $"{localizer["Sales.Customer.TaxId"]}: {tax}" : null);
}

/// <summary>
/// VAT presentation for printed documents, using the VAT-rates dictionary so a rate shows the name it
/// has there instead of a bare percentage.
/// </summary>
internal sealed class PrintVat(IReadOnlyDictionary<string, VatRateDto> rates, IStringLocalizer L)
{
    /// <summary>The name of a rate, or the stored percentage for an unknown code or a standard rate.</summary>
    public string Label(string code, decimal rate) => string.IsNullOrWhiteSpace(code) || !rates.TryGetValue(code, out var dto) || dto.Kind == VatRateKind.Standard
        ? Print.Rate(rate)
        : ReferenceDataExtensions.Name(dto.Names, dto.Code);

    /// <summary>The VAT notes to print, one line per kind of rate that needs one; null when none does.</summary>
    public string? Notes(IEnumerable<string> codes, string? exemptionBasis)
    {
        // Codes missing from the dictionary are ignored. Standard and Export0 rates need no
        // note. Each remaining kind gives one note, ordered by enum value. The exempt note uses
        // the given basis, else the first exempt rate that has one, else "—".
        var notes = codes.Select(c => rates.GetValueOrDefault(c)?.Kind).OfType<VatRateKind>()
            .Where(k => k is not (VatRateKind.Standard or VatRateKind.Export0)).Distinct().OrderBy(k => k)
            .Select(kind => kind == VatRateKind.Exempt
                ? L["Print.Vat.Exempt", exemptionBasis ?? rates.Values.FirstOrDefault(r => r.Kind == VatRateKind.Exempt && r.ExemptionBasis is not null)?.ExemptionBasis ?? "—"].Value
                : L["Print.Vat." + kind].Value)
            .ToList();
        // Joins the notes one per line, or returns null when no code needs a note.
        return notes.Count == 0 ? null : string.Join('\n', notes);
    }

    /// <summary>
    /// Skips blank parts: (null, "B") gives "B", ("A", " ") gives "A", ("A", "B") gives "A\nB".
    /// </summary>
    public static string? Join(string? first, string? second) => string.IsNullOrWhiteSpace(first) ? second
        : string.IsNullOrWhiteSpace(second) ? first : first + "\n" + second;
}
