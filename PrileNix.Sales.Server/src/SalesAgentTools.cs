/*
 * Registers three assistant tools: a customer lookup and two writers that prepare an invoice or
 * receipt draft or a sales order draft. Both writers resolve the warehouse through WarehouseAsync
 * and build lines through LinesAsync. Each request then passes any FluentValidation validator
 * registered for its type before a domain service stores it. Neither writer issues or confirms
 * anything. Each returns the stored result with an in-app link so the user can review and approve
 * it.
 */
using FluentValidation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using PrileNix.Catalog.Contracts;
using PrileNix.Contracts.Server;
using PrileNix.Inventory.Contracts;
using PrileNix.Sales.Contracts;
using PrileNix.Sales.Server.Application;
using PrileNix.Sales.Server.Domain;
using PrileNix.Sales.Server.Infrastructure;
using static PrileNix.Contracts.Server.AgentToolServiceCollectionExtensions;

namespace PrileNix.Sales.Server;

/// <summary>Sales tools a sales assistant can drive — it prepares drafts that the user approves in the application.</summary>
internal static class SalesAgentTools
{
    /// <summary>A line of a document the assistant proposes — a product it found, with what the merchant asked for.</summary>
    private static readonly object LineSchema = new
    {
        type = "array",
        description = "Lines of the document; each with the id of a product (find it with find_products).",
        items = Schema(
            new { productId = new { type = "string", description = "Id of the product or service." },
                  quantity = new { type = "number", description = "Quantity in the unit of the product." },
                  netPrice = new { type = "number", description = "Net unit price in PLN; omit to use the price of the product." },
                  vatCode = new { type = "string", description = "Code of the VAT rate (see dictionaries); omit to use the rate of the product." },
                  name = new { type = "string", description = "Name on the line, when it should differ from the product's name." } },
            "productId", "quantity"),
    };

    /// <summary>
    /// Each tool pairs a JSON schema for the assistant with a handler and a permission; only the
    /// two draft tools are marked as writing.
    /// </summary>
    public static void AddSalesAgentTools(this IServiceCollection services)
    {
        services.AddAgentTool(
            "find_customers",
            "Finds customers (business partners) by a part of the name or by the tax id (NIP). Returns up to 20 with id, name, " +
            "tax id, city and their default payment terms (method code, days, discount %).",
            Schema(new { text = new { type = "string", description = "A part of the name or the NIP." } }, "text"),
            async context =>
            {
                // The raw text is used twice: as a name pattern, and as a source of digits for a
                // tax id match.
                var text = context.RequiredText("text");
                // Keeps only the digits, so "PL 123-45" becomes "12345" and punctuation typed
                // around a NIP is ignored.
                var digits = new string(text.Where(char.IsDigit).ToArray());
                // Removes % and _ so the user's text cannot act as ILIKE wildcards, then wraps it
                // for a substring match; "Nowak_%" becomes "%Nowak%".
                var pattern = $"%{text.Replace("%", string.Empty).Replace("_", string.Empty)}%";
                // Only active customers match. The tax id branch applies only when at least five
                // digits were found, so a short number inside a name does not match many tax ids.
                var customers = await context.Service<SalesDbContext>().Customers.AsNoTracking()
                    .Where(c => c.IsActive && (EF.Functions.ILike(c.Name, pattern)
                        || (digits.Length >= 5 && c.TaxId != null && c.TaxId.Contains(digits))))
                    .OrderBy(c => c.Name).Take(20).ToListAsync(context.CancellationToken);
                // The payload carries all matches, up to 20 sorted by name, but only the first
                // five get a link.
                return AgentToolResult.Of(
                    new { customers = customers.Select(c => new { id = c.Id, name = c.Name, taxId = c.TaxId, city = c.City,
                        paymentMethod = c.PaymentMethod, paymentTermDays = c.PaymentTermDays,
                        discountPercent = c.DiscountPercent, isRecipient = c.IsRecipient }) },
                    [.. customers.Take(5).Select(c =>
                        new AgentLink(c.Name, $"sales/customers/{c.Id}"))]);
            },
            permission: "sales.orders.view");

        // This tool writes an OPEN draft through DocumentDraftService, not an issued document.
        services.AddAgentTool(
            "create_invoice_draft",
            "Prepares an OPEN (draft) invoice or receipt for a customer – it is not issued: the user checks and approves it in the application. " +
            "Payment method and term default to the customer's terms. Returns the draft with totals and a link.",
            Schema(new
                {
                    customerId = new { type = "string", description = "Id of the customer (find_customers)." },
                    documentType = new { type = "string", @enum = new[] { "invoice", "receipt" }, description = "Default invoice." },
                    warehouseId = new { type = "string", description = "Warehouse the goods leave on approval; omit when there is only one." },
                    lines = LineSchema,
                    paymentMethod = new { type = "string", description = "Code of the payment method (dictionaries); omit for the customer's." },
                    paymentTermDays = new { type = "integer", description = "Days to pay; omit for the customer's term." },
                },
                "customerId", "lines"),
            async context =>
            {
                // Fails early on an unknown id, before any product or warehouse lookups.
                var customerId = context.RequiredId("customerId");
                var customer = await context.Service<SalesDbContext>().Customers.AsNoTracking().SingleOrDefaultAsync(c => c.Id == customerId, context.CancellationToken)
                    ?? throw new AgentToolInputException("Unknown customer id.");
                // Lines are built with the customer id so that customer-specific prices can
                // replace catalogue prices.
                var lines = await LinesAsync(context, customerId);
                // An explicit term wins over the customer's term; the cast drops any fraction, so
                // 14.9 becomes 14 days.
                var days = (int?)context.Number("paymentTermDays") ?? customer.PaymentTermDays;
                // The document type is a receipt only when documentType is exactly "receipt"; any
                // other or missing value gives an invoice.
                var request = new DirectSaleRequest
                {
                    Type = context.Text("documentType") == "receipt" ? SalesDocumentType.Receipt : SalesDocumentType.Invoice,
                    CustomerId = customerId,
                    WarehouseId = await WarehouseAsync(context),
                    PaymentMethod = context.Text("paymentMethod") ?? customer.PaymentMethod,
                    DueDate = context.Service<IBusinessCalendar>().Today.AddDays(days),
                    Lines = lines,
                };
                // Validation runs before the line rules and the insert, so a rejected request
                // stores nothing.
                await ValidateAsync(context, request);
                // Line rules are checked after validation and before the draft is created; a
                // failure here also stops creation.
                await context.Service<SalesLineRules>().EnsureAllowedAsync(request, null, context.CancellationToken);
                var id = await context.Service<DocumentDraftService>().CreateAsync(request, context.CancellationToken);
                // The draft is read back after creation so the assistant sees the stored totals,
                // not only the id.
                var draft = await context.Service<DocumentDraftService>().GetAsync(id, context.CancellationToken);
                // The link opens the open-drafts tab with this draft selected.
                return AgentToolResult.Of(
                    new { draftId = id, status = "open draft – not issued", customer = customer.Name, paymentMethod = request.PaymentMethod, dueDate = request.DueDate, draft },
                    new AgentLink($"Projekt dokumentu – {customer.Name}", $"sales/documents?tab=open&draft={id}"));
            },
            permission: "sales.documents.edit",
            writes: true);

        // This tool creates an unconfirmed order through SalesOrderService; its schema gives no
        // descriptions for the payment and note fields.
        services.AddAgentTool(
            "create_order_draft",
            "Prepares a sales ORDER in draft for a customer (not confirmed, nothing reserved). The user confirms it in the application. " +
            "Warehouse: give warehouseId when the company has more than one.",
            Schema(new
                {
                    customerId = new { type = "string", description = "Id of the customer (find_customers)." },
                    warehouseId = new { type = "string", description = "Id of the warehouse; omit when there is only one." },
                    lines = LineSchema,
                    paymentMethod = new { type = "string" },
                    paymentTermDays = new { type = "integer" },
                    note = new { type = "string" },
                },
                "customerId", "lines"),
            async context =>
            {
                var customerId = context.RequiredId("customerId");
                // Unlike the invoice tool, this request does not look up the customer and does not
                // fill the payment fields from the customer's terms; omitted values are passed on
                // as null.
                var request = new CreateSalesOrderRequest
                {
                    CustomerId = customerId,
                    WarehouseId = await WarehouseAsync(context),
                    PaymentMethod = context.Text("paymentMethod"),
                    PaymentTermDays = (int?)context.Number("paymentTermDays"),
                    Note = context.Text("note"),
                    Lines = await LinesAsync(context, customerId),
                };
                // Validation must succeed before SalesOrderService.CreateAsync is called.
                await ValidateAsync(context, request);
                var order = await context.Service<SalesOrderService>().CreateAsync(request, context.CancellationToken);
                // The order's number and totals come from the created order, so the reply shows
                // what was stored.
                return AgentToolResult.Of(
                    new { orderId = order.Id, number = order.Number, status = "draft – not confirmed", netTotal = order.NetTotal, grossTotal = order.GrossTotal },
                    new AgentLink($"Zamówienie {order.Number}", $"sales/orders/{order.Id}"));
            },
            permission: "sales.orders.manage",
            writes: true);
    }

    /// <summary>Where the goods leave: explicit, else the user's point of sale, else the only warehouse.</summary>
    private static async Task<Guid> WarehouseAsync(AgentToolContext context)
    {
        // An explicit warehouseId always wins, even when the user has a point of sale.
        if (context.Id("warehouseId") is { } named)
            return named;
        // This step needs a signed-in user; only the first point of sale returned for that user is
        // used.
        if (context.Service<ICurrentUser>().UserId is { } userId && (await context.Service<PointOfSaleService>().GetForUserAsync(userId, context.CancellationToken)).FirstOrDefault() is { } pos)
            return pos.WarehouseId;
        // Only active warehouses are counted.
        var warehouses = (await context.Service<IStockQuery>().GetWarehousesAsync(context.CancellationToken)).Values.Where(w => w.IsActive).ToList();
        // With none or several active warehouses the assistant gets an error listing code, name
        // and id so it can retry with warehouseId; with none the list is empty.
        if (warehouses.Count != 1)
            throw new AgentToolInputException("Choose the warehouse (warehouseId): " + string.Join(", ", warehouses.Select(w => $"{w.Code} – {w.Name} ({w.Id})")));
        return warehouses[0].Id;
    }

    /// <summary>Lines with a product the assistant found — price and VAT rate default from the catalogue; an explicit price wins.</summary>
    private static async Task<List<SalesOrderLineRequest>> LinesAsync(AgentToolContext context, Guid customerId)
    {
        // An empty or missing lines array is rejected before any catalogue call.
        var items = context.Items("lines");
        if (items.Count == 0)
            throw new AgentToolInputException("'lines' must have at least one line.");
        // All product ids are read first so the catalogue and price lookups each run once for the
        // whole document; a missing productId fails here.
        var ids = items.Select(i => i.RequiredId("productId")).ToList();
        var products = await context.Service<IProductCatalog>().GetAsync(ids, context.CancellationToken);
        var prices = context.Service<ICustomerPrices>();
        // Customer prices are requested only when price sources are configured, for the machine's
        // current date; otherwise an empty map leaves catalogue prices in place.
        var quoted = prices.HasSources
            ? await prices.GetLinePricesAsync(new(customerId, DateOnly.FromDateTime(DateTime.Today), ids), context.CancellationToken)
            : new Dictionary<Guid, SalesPrice>();
        var lines = new List<SalesOrderLineRequest>();
        foreach (var item in items)
        {
            var productId = item.RequiredId("productId");
            // A missing and an inactive product give the same error.
            if (!products.TryGetValue(productId, out var product) || !product.IsActive)
                throw new AgentToolInputException($"Unknown or inactive product {productId}.");
            // Quantity must be positive, so 0 or a negative value is rejected. The price falls
            // back to the product's, and so does the VAT code. VatRate always comes from the
            // product.
            var line = new SalesOrderLineRequest
            {
                ProductId = productId,
                Quantity = item.Number("quantity") is { } qty && qty > 0 ? qty : throw new AgentToolInputException("'quantity' must be greater than 0."),
                NetPrice = item.Number("netPrice") ?? product.NetPrice,
                VatRate = product.VatRate,
                VatCode = item.Text("vatCode") ?? product.VatCode,
                Name = item.Text("name"),
            };
            // An explicit price wins; otherwise the commercial one would — the price list, the customer's special price or their catalogue —
            // because the merchant, reading the draft afterwards, must find the price they were given, not some other one.
            if (item.Number("netPrice") is null && quoted.TryGetValue(productId, out var price) && price.Source.Kind != "catalog")
                line.NetPrice = price.NetPrice;
            // Lines keep the order the assistant gave them in.
            lines.Add(line);
        }
        return lines;
    }

    /// <summary>
    /// Validates any request type, using whatever validator the container holds for that type.
    /// </summary>
    private static async Task ValidateAsync<T>(AgentToolContext context, T request)
    {
        // When no validator is registered the request passes unchecked; otherwise a failed rule
        // throws and stops the tool.
        if (context.Services.GetService<IValidator<T>>() is { } validator)
            await validator.ValidateAndThrowAsync(request, context.CancellationToken);
    }
}
