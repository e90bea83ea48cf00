/*
 * Builds the printable stocktaking sheet from a stocktaking loaded through StocktakingService:
 * header fields, the warehouse as party, one row per line, separate surplus and shortage totals,
 * and one signature per committee member. FindLatestAsync picks the most recently opened
 * stocktaking straight from the inventory context.
 */
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using PrileNix.Contracts.Localization;
using PrileNix.Contracts.Server;
using PrileNix.Inventory.Contracts;
using PrileNix.Inventory.Server.Application;
using PrileNix.Inventory.Server.Infrastructure;

namespace PrileNix.Inventory.Server.Printing;

/// <summary>
/// Provider tisku pro <see cref="Stocktaking"/> — inventarizační listinu. Listina je
/// povinný doklad inventarizace (§ 29 odst. 1 ZÚ), proto se dává na stůl komisi
/// ve formě, v níž ji podepisovatelé projdou řádek po řádku.
/// </summary>
internal sealed class StocktakingPrintProvider(
    StocktakingService stocktakings, InventoryDbContext db, IStringLocalizer localizer) : IPrintDataProvider
{
    public async Task<PrintDocument> GetAsync(Guid id, PrintContext context, CancellationToken cancellationToken)
    {
        // The stocktaking arrives with lines that already carry product code, name, unit,
        // difference and value.
        var st = await stocktakings.GetAsync(id, cancellationToken);

        var doc = new PrintDocument
        {
            Title = localizer["Print.Stocktaking"],
            Number = st.Number,
            Notes = st.Note
        };

        doc.Fields.Add(new PrintField(localizer["Inventory.Stocktaking.Kind"], localizer.Enum(st.Kind)));
        doc.Fields.Add(new PrintField(localizer["Common.Status"], localizer.Enum(st.Status)));
        // Opening time is converted to the server's local time and printed in the short "g"
        // pattern of the print culture.
        doc.Fields.Add(new PrintField(localizer["Inventory.Stocktaking.OpenedAt"],
            st.OpenedAt.ToLocalTime().ToString("g", context.Culture)));
        // Both an approval time and Approved status are needed, so an approval time on a
        // stocktaking in another status is not printed.
        if (st.ApprovedAt is { } approved && st.Status == StocktakingStatus.Approved)
            doc.Fields.Add(new PrintField(localizer["Inventory.Stocktaking.ApprovedAt"],
                approved.ToLocalTime().ToString("g", context.Culture) + " – " + st.ApprovedBy));
        // Joins whichever of the receipt and issue numbers are not null; with neither, the field
        // is left out.
        var documents = string.Join(", ", new[] { st.ReceiptNumber, st.IssueNumber }.OfType<string>());
        if (documents.Length > 0)
            doc.Fields.Add(new PrintField(localizer["Inventory.Stocktaking.Documents"], documents));

        doc.Parties.Add(new PrintParty(localizer["Inventory.Warehouse"],
            st.WarehouseName, new[] { st.WarehouseCode }, null));

        // Column keys must match the keys of each row dictionary below.
        doc.Columns.AddRange(
        [
            new PrintColumn("no", localizer["Print.No"], PrintAlign.Right, 0.4f),
            new PrintColumn("code", localizer["Common.Code"], PrintAlign.Left, 1.3f),
            new PrintColumn("name", localizer["Common.Name"], PrintAlign.Left, 3.2f),
            new PrintColumn("unit", localizer["Catalog.Product.Unit"], PrintAlign.Center, 0.6f),
            new PrintColumn("book", localizer["Inventory.Stocktaking.Book"], PrintAlign.Right, 0.9f),
            new PrintColumn("counted", localizer["Inventory.Stocktaking.Counted"], PrintAlign.Right, 0.9f),
            new PrintColumn("diff", localizer["Inventory.Stocktaking.Difference"], PrintAlign.Right, 0.9f),
            new PrintColumn("price", localizer["Inventory.Internal.LastPrice"], PrintAlign.Right, 1f),
            new PrintColumn("value", localizer["Inventory.Movement.Value"], PrintAlign.Right, 1f)
        ]);

        // Pre-increment makes row numbers start at 1.
        var no = 0;
        foreach (var line in st.Lines)
        {
            // Quantities print with up to four decimals and no trailing zeros, so 12.5000 prints
            // as 12.5 and a difference of 3 as +3; a missing difference, price or value prints
            // empty.
            doc.Rows.Add(new Dictionary<string, string>
            {
                ["no"] = (++no).ToString(CultureInfo.CurrentCulture),
                ["code"] = line.ProductCode,
                ["name"] = line.ProductName,
                ["unit"] = line.UnitCode,
                ["book"] = line.BookQuantity.ToString("0.####", context.Culture),
                // Nepočítané položky tisknou pomlčku, nikoli "0": to by
                // čtenář četl jako napočítanou nulu.
                ["counted"] = line.CountedQuantity is { } counted
                    ? counted.ToString("0.####", context.Culture) : "–",
                // Kladný rozdíl je přebytek, záporný manko — formátování zobrazí znaménko.
                ["diff"] = line.Difference?.ToString("+0.####;-0.####;0", context.Culture) ?? "",
                ["price"] = line.LastPrice?.ToString("N2", context.Culture) ?? "",
                ["value"] = line.Value?.ToString("N2", context.Culture) ?? ""
            });
        }

        // Manko a přebytek se u sebe nevyrovnávají — vykazují se
        // proto zvlášť jako dvě částky.
        var surplus = st.Lines.Where(l => l.Value is > 0).Sum(l => l.Value!.Value);
        // Lines without a value are skipped, and shortage sums the negative values, so it prints
        // negative: -120.00 and -30.50 give -150.50.
        var shortage = st.Lines.Where(l => l.Value is < 0).Sum(l => l.Value!.Value);
        // Both totals are printed even when zero, followed by the localized currency.
        doc.Totals.Add(new PrintField(localizer["Inventory.Stocktaking.Surplus"],
            $"{surplus.ToString("N2", context.Culture)} {localizer["Print.Currency"]}"));
        doc.Totals.Add(new PrintField(localizer["Inventory.Stocktaking.Shortage"],
            $"{shortage.ToString("N2", context.Culture)} {localizer["Print.Currency"]}"));

        // Každý člen komise na vlastní řádek podpisu.
        foreach (var member in (st.Committee ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            doc.Signatures.Add(member);

        // Signatures now hold one entry per non-blank committee line, trimmed so CRLF input works
        // too; a null committee leaves none.
        return doc;
    }

    /// <summary>
    /// Latest means by OpenedAt, not approval time; returns null when no stocktaking exists.
    /// </summary>
    public async Task<Guid?> FindLatestAsync(CancellationToken cancellationToken) =>
        await db.Stocktakings.AsNoTracking()
            .OrderByDescending(s => s.OpenedAt)
            .Select(s => (Guid?)s.Id)
            .FirstOrDefaultAsync(cancellationToken);
}
