/*
 * Read-only queries against the catalog context that turn product rows into ProductSnapshot
 * values: by a set of ids, by product code, by barcode, by name ranking, or for a whole category
 * subtree. Every query uses AsNoTracking, so nothing returned stays attached to the context.
 * SearchByNameAsync ranks ids in the database and then reuses GetAsync to build the snapshots,
 * keeping the rank order. Custom fields are stored as JSON text and parsed in memory by Read.
 */
using System.Linq.Expressions;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using PrileNix.Catalog.Contracts;
using PrileNix.Catalog.Server.Domain;

namespace PrileNix.Catalog.Server.Infrastructure;

/// <summary>
/// <see cref="IProductCatalog"/> czytane wprost z kontekstu Katalogu.
/// </summary>
internal sealed class ProductCatalog(CatalogDbContext db) : IProductCatalog
{
    public async Task<IReadOnlyDictionary<Guid, ProductSnapshot>> GetAsync(
        IEnumerable<Guid> productIds, CancellationToken cancellationToken = default)
    {
        // Duplicates are removed to shorten the Contains list sent to the database. Ids with no
        // product row are simply absent from the returned dictionary, so callers must check for
        // the key.
        var ids = productIds.Distinct().ToList();
        var products = await db.Products.AsNoTracking()
            .Where(p => ids.Contains(p.Id))
            .Select(p => new ProductSnapshot(p.Id, p.Code, p.Name, p.UnitCode, p.NetPrice, p.VatRate, p.IsActive, p.VatCode, p.Kind)
            {
                Codes = new ProductCodes(p.Gtu, p.Cn, p.Pkwiu) { Annex15 = p.Annex15 },

                // Stawka zakupu — do raportu marży. Pusta dla stawki sprzedaży.
                PurchaseVatCode = p.PurchaseVatCode,
                PurchaseVatRate = p.PurchaseVatRate,

                CurrencyPrices = Product.ReadCurrencyPrices(p.CurrencyPrices),
            })
            .ToDictionaryAsync(p => p.Id, cancellationToken);

        return products;
    }

    public async Task<ProductSnapshot?> FindByCodeAsync(string code, CancellationToken cancellationToken = default)
    {
        // Matching ignores case: the input is trimmed and upper-cased, and the stored code is
        // upper-cased in the query, so " ab-12 " finds "Ab-12". Stored codes are not trimmed. With
        // no ordering, which row comes back when several match is not fixed.
        var normalized = code.Trim().ToUpperInvariant();
        return await db.Products.AsNoTracking()
            .Where(p => p.Code.ToUpper() == normalized)
            .Select(p => new ProductSnapshot(p.Id, p.Code, p.Name, p.UnitCode, p.NetPrice, p.VatRate, p.IsActive, p.VatCode, p.Kind)
            {
                Codes = new ProductCodes(p.Gtu, p.Cn, p.Pkwiu) { Annex15 = p.Annex15 },

                // Stawka zakupu — do raportu marży. Pusta dla stawki sprzedaży.
                PurchaseVatCode = p.PurchaseVatCode,
                PurchaseVatRate = p.PurchaseVatRate,

                CurrencyPrices = Product.ReadCurrencyPrices(p.CurrencyPrices),
            })
            .FirstOrDefaultAsync(cancellationToken);
    }

    // Szuka po kodzie kreskowym. Tabela kodów obsługuje kilka kodów tego samego produktu
    // (i wiązkę z ilością) — szukanie po samej tabeli nie wymaga niczego z produktu.
    public async Task<BarcodeMatch?> FindByBarcodeAsync(string barcode, CancellationToken cancellationToken = default)
    {
        // The barcode is only trimmed, and the comparison is exact and case-sensitive. The join
        // carries the barcode row's Quantity, so a pack barcode returns both the product and the
        // number of units it stands for.
        var code = barcode.Trim();
        var match = await db.Barcodes.AsNoTracking()
            .Where(b => b.Code == code)
            .Join(db.Products.AsNoTracking(), b => b.ProductId, p => p.Id, (b, p) => new
            {
                b.Quantity,
                Product = new ProductSnapshot(p.Id, p.Code, p.Name, p.UnitCode, p.NetPrice, p.VatRate, p.IsActive, p.VatCode, p.Kind)
                {
                    Codes = new ProductCodes(p.Gtu, p.Cn, p.Pkwiu) { Annex15 = p.Annex15 },

                    // Stawka zakupu — do raportu marży. Pusta dla stawki sprzedaży.
                    PurchaseVatCode = p.PurchaseVatCode,
                    PurchaseVatRate = p.PurchaseVatRate,

                    CurrencyPrices = Product.ReadCurrencyPrices(p.CurrencyPrices),
                },
            })
            .FirstOrDefaultAsync(cancellationToken);

        // Because the join is inner, a barcode whose ProductId has no product row also yields
        // null.
        return match == null ? null : new BarcodeMatch(match.Product, match.Quantity);
    }

    public async Task<IReadOnlyList<Guid>> GetProductIdsInCategoriesAsync(
        IEnumerable<Guid> categoryIds, CancellationToken cancellationToken = default)
    {
        // Kategorie ładujemy raz i w pamięci schodzimy falami aż do wyczerpania potomków —
        // bez CTE i bez egzotyki w LINQ.
        var all = await db.Categories.AsNoTracking().Select(c => new { c.Id, c.ParentId }).ToListAsync(cancellationToken);
        // The set starts with the requested ids, and each pass adds the children of categories
        // already in it. For A→B→C starting from A, pass 1 adds B, and also C if C comes after B
        // in the list; otherwise pass 2 adds C. Only ids not yet in the set count as growth, so
        // the loop ends even if the parent links form a cycle.
        HashSet<Guid> wanted = [.. categoryIds];

        bool grew = true;
        while (grew)
        {
            grew = false;
            foreach (var category in all.Where(c => c.ParentId is { } p && wanted.Contains(p) && !wanted.Contains(c.Id)))
            {
                wanted.Add(category.Id);
                grew = true;
            }
        }

        // A product linked to several wanted categories would appear once per link, so Distinct
        // collapses those rows.
        return await db.ProductCategories.AsNoTracking()
            .Where(pc => wanted.Contains(pc.CategoryId))
            .Select(pc => pc.ProductId)
            .Distinct()
            .ToListAsync(cancellationToken);
    }

    public async Task<IReadOnlyList<ProductSnapshot>> SearchByNameAsync(
        string text, int limit, CancellationToken cancellationToken = default)
    {
        // Po słowie: "żywiec 0,5" szuka po tokenach, nie po całym ciągu — tokeny krótsze niż
        // 3 znaki odpadają. Brakujące wzorce to "", które ILIKE dopasowuje tylko do pustej nazwy.
        var words = System.Text.RegularExpressions.Regex.Matches(text ?? "", "[\\p{L}\\p{N}]{3,}")
            .Select(m => m.Value.ToUpperInvariant())
            .Distinct()
            .Take(6)
            .ToList();

        // Words are runs of at least three letters or digits, upper-cased, deduplicated, and
        // capped at the first six. "żywiec 0,5" yields only ŻYWIEC. Empty text or a non-positive
        // limit returns an empty list without querying.
        if (words.Count == 0 || limit <= 0)
        {
            return [];
        }

        // The list is padded to exactly six patterns so the query always has six parameters. For
        // example, [ŻYWIEC, PIWO] becomes "%ŻYWIEC%", "%PIWO%" and four "". Words contain only
        // letters and digits, so they never carry LIKE wildcards.
        var patterns = words.Select(w => $"%{w}%").Concat(Enumerable.Repeat("", 6)).Take(6).ToArray();
        var p1 = patterns[0];
        var p2 = patterns[1];
        var p3 = patterns[2];
        var p4 = patterns[3];
        var p5 = patterns[4];
        var p6 = patterns[5];

        // Score is the number of words found in the name. A name containing two of the query words
        // outranks one containing a single word. Among equal scores, the shorter name comes first,
        // then the lower code.
        List<Guid> ids = await db.Products.AsNoTracking()
            .Where(p => p.IsActive)
            .Select(p => new
            {
                p.Id,
                p.Name,
                p.Code,
                Score =
                    (EF.Functions.ILike(p.Name, p1) ? 1 : 0) +
                    (EF.Functions.ILike(p.Name, p2) ? 1 : 0) +
                    (EF.Functions.ILike(p.Name, p3) ? 1 : 0) +
                    (EF.Functions.ILike(p.Name, p4) ? 1 : 0) +
                    (EF.Functions.ILike(p.Name, p5) ? 1 : 0) +
                    (EF.Functions.ILike(p.Name, p6) ? 1 : 0),
            })
            .Where(x => x.Score > 0)
            .OrderByDescending(x => x.Score)
            .ThenBy(x => x.Name.Length)
            .ThenBy(x => x.Code)
            .Take(limit)
            .Select(x => x.Id)
            .ToListAsync(cancellationToken);

        // Przez [GetAsync] — migawka budowana tak samo jak przy odczycie po identyfikatorach,
        // a kolejność wyników zostaje ta z rankingu.
        var found = await GetAsync(ids, cancellationToken);
        // Ids that GetAsync did not return are dropped, and the remaining ids keep their ranking
        // order.
        return ids.Where(found.ContainsKey).Select(id => found[id]).ToList();
    }

    public async Task<IReadOnlyDictionary<Guid, IReadOnlyDictionary<string, string>>> GetCustomFieldsAsync(
        IEnumerable<Guid> productIds, CancellationToken cancellationToken = default)
    {
        var ids = productIds.Distinct().ToList();
        var raw = await db.Products.AsNoTracking()
            .Where(p => ids.Contains(p.Id))
            .Select(p => new { p.Id, p.CustomFields })
            .ToListAsync(cancellationToken);

        // Ids without a product row are absent from the result.
        return raw.ToDictionary(r => r.Id, r => Read(r.CustomFields));
    }

    private static IReadOnlyDictionary<string, string> Read(string json)
    {
        try
        {
            // Blank text gives an empty dictionary, and the JSON literal null also becomes empty
            // via the ?? fallback. Non-string values such as numbers raise JsonException and land
            // in the catch.
            return string.IsNullOrWhiteSpace(json)
                ? new Dictionary<string, string>()
                : JsonSerializer.Deserialize<Dictionary<string, string>>(json) ?? [];
        }
        catch (JsonException)
        {
            return new Dictionary<string, string>();
        }
    }
}
