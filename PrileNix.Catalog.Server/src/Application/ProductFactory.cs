/*
 * Creates products through ProductService and saves them, suggests the next numbered product code
 * for a prefix, and lists leaf categories with their full path names. Code numbering and category
 * listing each run one no-tracking query and do the rest in memory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using PrileNix.Catalog.Server.Domain;
using PrileNix.Catalog.Server.Infrastructure;
using PrileNix.Catalog.Contracts;

namespace PrileNix.Catalog.Server.Application;

internal sealed class ProductFactory : IProductFactory
{
    private readonly CatalogDbContext db;
    private readonly ProductService products;

    /// <summary>Длина порядкового номера в артикуле.</summary>
    public const int Digits = 5;

    public ProductFactory(CatalogDbContext db, ProductService products)
    {
        this.db = db;
        this.products = products;
    }

    public async Task<Guid> CreateAsync(SaveProductRequest request, CancellationToken cancellationToken = default)
    {
        var id = await products.CreateAsync(request, cancellationToken);
        // Pending changes on db are written only here, after the service call has returned the id.
        await db.SaveChangesAsync(cancellationToken);
        return id;
    }

    /// <summary>Следующий свободный заводской артикул для префикса.</summary>
    public async Task<string> NextCodeAsync(string prefix, CancellationToken cancellationToken = default)
    {
        // A null or blank prefix becomes empty, so every product code matches and only all-digit
        // codes count.
        var start = (prefix ?? "").Trim().ToUpperInvariant();
        var codes = await db.Products.AsNoTracking()
            .Where(p => p.Code.StartsWith(start))
            .Select(p => p.Code)
            .ToListAsync(cancellationToken);

        // Only remainders made of ASCII digits count: prefix "AB" with codes AB00007 and ABX1
        // gives max 7. A remainder too long for long parses to 0.
        var max = codes.Select(c => c.Substring(start.Length))
            .Where(rest => rest.Length > 0 && rest.All(char.IsAsciiDigit))
            .Select(rest => long.TryParse(rest, out var n) ? n : 0L)
            .DefaultIfEmpty(0L)
            .Max();

        // PadLeft only pads, so a number longer than Digits stays whole: 123456 keeps all six
        // digits.
        return start + (max + 1).ToString().PadLeft(Digits, '0');
    }

    /// <summary>Выбираемые категории — только конечные (листья) дерева: товар нельзя вешать на группу.</summary>
    public async Task<IReadOnlyList<CategoryLeaf>> GetLeafCategoriesAsync(CancellationToken cancellationToken = default)
    {
        var cats = await db.Categories.AsNoTracking()
            .Select(c => new { c.Id, c.ParentId, c.Name })
            .ToListAsync(cancellationToken);
        var byId = cats.ToDictionary(c => c.Id);
        // A category is a leaf when no row names it as its parent.
        var parents = cats.Where(c => c.ParentId != null).Select(c => c.ParentId!.Value).ToHashSet();

        string Path(Guid id)
        {
            var parts = new List<string>();
            Guid? cur = id;
            // The limit of 20 names caps depth and ends a cyclic parent chain. An unknown parent
            // id ends the path early.
            while (cur.HasValue && byId.TryGetValue(cur.Value, out var c) && parts.Count < 20)
            {
                parts.Insert(0, c.Name);
                cur = c.ParentId;
            }
            return string.Join(" / ", parts);
        }

        return cats.Where(c => !parents.Contains(c.Id))
            .Select(c => new CategoryLeaf(c.Id, Path(c.Id)))
            .OrderBy(c => c.Path, System.StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }
}
