/*
 * Builds the printable form of one stock movement. It loads the movement with its lines, the
 * source and target warehouses, the catalog entries of its products and the unit names. It then
 * fills a PrintDocument with header fields, warehouse parties, seven fixed columns, one row per
 * line and, when any line is priced, a value total. Labels come from the localizer. Dates and
 * amounts are formatted in the print context's culture, but the row number uses the current thread
 * culture.
 */
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using PrileNix.Contracts.Localization;
using PrileNix.Contracts.Server;
using PrileNix.Domain;
using PrileNix.Inventory.Server.Application;
using PrileNix.Inventory.Server.Domain;

namespace PrileNix.Inventory.Server.Printing;

/// <summary>
/// The movement document itself: header fields, the warehouses as parties, one row per line in
/// line-number order and the document value.
/// </summary>
internal sealed partial class StockMovementPrintProvider
{
    /// <summary>
    /// Only reads: every query uses AsNoTracking, and nothing is saved. An unknown id ends in
    /// NotFoundException before any other query runs.
    /// </summary>
    public async Task<PrintDocument> GetAsync(Guid id, PrintContext context, CancellationToken cancellationToken)
    {
        // Lines are included here because the rows, the catalog lookup and the total all read
        // movement.Lines.
        var movement = await db.StockMovements.AsNoTracking().Include(m => m.Lines)
            .SingleOrDefaultAsync(m => m.Id == id, cancellationToken)
            ?? throw new NotFoundException(nameof(StockMovement), id);
        // OfType<Guid> drops null ids. A movement with only a source queries one warehouse, one
        // with both queries two, and one with neither gets an empty dictionary.
        var warehouseIds = new[] { movement.SourceWarehouseId, movement.TargetWarehouseId }.OfType<Guid>().ToList();
        var warehouses = await db.Warehouses.AsNoTracking().Where(w => warehouseIds.Contains(w.Id))
            .ToDictionaryAsync(w => w.Id, cancellationToken);
        // One catalog call for all lines. A product it does not return is printed later as "?",
        // with an empty unit.
        var catalog = await products.GetAsync(movement.Lines.Select(l => l.ProductId), cancellationToken);
        // Maps unit code to display name. ToDictionary throws if two units share a code.
        var units = (await dictionaries.GetUnitsAsync(cancellationToken))
            .ToDictionary(u => u.Code, u => ReferenceDataExtensions.Name(u.Names, u.Code));

        // Title is the localized movement type, for example the name of a repack or an issue.
        var doc = new PrintDocument
        {
            Title = localizer.Enum(movement.Type),
            Number = movement.Number,
            Notes = movement.Note
        };

        // Status and creation time are always printed. The optional fields below follow in a fixed
        // order, each only when its value is not null.
        doc.Fields.Add(new PrintField(localizer["Common.Status"], localizer.Enum(movement.Status)));
        // ToLocalTime converts to the server's time zone. "g" is the culture's short date plus
        // short time.
        doc.Fields.Add(new PrintField(localizer["Inventory.Movement.CreatedAt"],
            movement.CreatedAt.ToLocalTime().ToString("g", context.Culture)));
        if (movement.PostedAt is { } posted)
            doc.Fields.Add(new PrintField(localizer["Inventory.Movement.PostedAt"],
                posted.ToLocalTime().ToString("g", context.Culture)));
        if (movement.CorrectedNumber is { } corrected)
            doc.Fields.Add(new PrintField(localizer["Inventory.Movement.Corrects"], corrected));
        // The reason name is looked up only when a code is set. A code with no name row prints
        // alone; otherwise code R1 named Damage prints as "R1 – Damage".
        if (movement.ReasonCode is { } reasonCode)
        {
            var reason = await db.MovementReasons.AsNoTracking().Where(r => r.Code == reasonCode)
                .Select(r => r.Name).FirstOrDefaultAsync(cancellationToken);
            doc.Fields.Add(new PrintField(localizer["Inventory.Internal.Reason"],
                reason is null ? reasonCode : $"{reasonCode} – {reason}"));
        }
        if (movement.CostCenterName is { } costCenter)
            doc.Fields.Add(new PrintField(localizer["Inventory.Internal.CostCenter"], costCenter));
        if (movement.EmployeeName is { } employee)
            doc.Fields.Add(new PrintField(localizer["Inventory.Internal.Employee"], employee));
        if (movement.ProtocolDescription is { } protocol)
            doc.Fields.Add(new PrintField(localizer["Inventory.Internal.ProtocolDescription"], protocol));

        // Source first, then target; a warehouse missing from the table prints no party.
        if (movement.SourceWarehouseId is { } source && warehouses.TryGetValue(source, out var from))
            doc.Parties.Add(new PrintParty(localizer["Inventory.Movement.Source"], from.Name, [from.Code]));
        // Without a source, the target is the only party.
        if (movement.TargetWarehouseId is { } target && warehouses.TryGetValue(target, out var to))
            doc.Parties.Add(new PrintParty(localizer["Inventory.Movement.Target"], to.Name, [to.Code]));

        // Column keys must match the keys of each row dictionary built below, or the cell stays
        // empty.
        doc.Columns.AddRange(
        [
            new PrintColumn("no", localizer["Print.No"], PrintAlign.Right, 0.4f),
            new PrintColumn("code", localizer["Common.Code"], PrintAlign.Left, 1.3f),
            new PrintColumn("name", localizer["Common.Name"], PrintAlign.Left, 3.2f),
            new PrintColumn("quantity", localizer["Common.Quantity"], PrintAlign.Right, 0.9f),
            new PrintColumn("unit", localizer["Catalog.Product.Unit"], PrintAlign.Center, 0.6f),
            new PrintColumn("price", localizer["Inventory.Movement.UnitPrice"], PrintAlign.Right, 1f),
            new PrintColumn("value", localizer["Inventory.Movement.Value"], PrintAlign.Right, 1f)
        ]);

        // Rows follow the order of movement.Lines as loaded.
        foreach (var line in movement.Lines)
        {
            var product = catalog.GetValueOrDefault(line.ProductId);
            // Quantity uses "0.####": at most four decimals, trailing zeros dropped, so 2.5000
            // prints 2.5 and 3 prints 3. An unpriced line leaves price and value empty, and the
            // line's value is Value(quantity, price) in N2.
            doc.Rows.Add(new Dictionary<string, string>
            {
                ["no"] = line.No.ToString(CultureInfo.CurrentCulture),
                ["code"] = product?.Code ?? "?",
                // The incoming side of a repack is marked with a plus.
                ["name"] = (line.Incoming ? "+ " : "") + (product?.Name ?? "?"),
                ["quantity"] = line.Quantity.ToString("0.####", context.Culture),
                ["unit"] = product is null ? "" : units.GetValueOrDefault(product.UnitCode, product.UnitCode),
                ["price"] = line.UnitPrice?.ToString("N2", context.Culture) ?? "",
                ["value"] = line.UnitPrice is { } price ? Value(line.Quantity, price).ToString("N2", context.Culture) : ""
            });
        }

        // The same document value the internal documents show: a repack counts its outgoing side.
        if (movement.Lines.Any(l => l.UnitPrice is not null))
            doc.Totals.Add(new PrintField(localizer["Inventory.Movement.Value"],
                $"{InternalDocumentService.Value(movement).ToString("N2", context.Culture)} {localizer["Print.Currency"]}"));

        // The totals line was added only if at least one line has a unit price.
        return doc;
    }
}
