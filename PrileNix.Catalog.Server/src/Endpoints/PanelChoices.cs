/*
 * Returns up to 50 products or categories as id-and-label choices, read without change tracking.
 * Each method filters by a comma-separated id list when one is given, otherwise by a
 * case-insensitive substring match, and orders by code or full name.
 */
using Microsoft.EntityFrameworkCore;
using PrileNix.Catalog.Contracts;
using PrileNix.Catalog.Server.Infrastructure;
using PrileNix.Contracts.Lists;

namespace PrileNix.Catalog.Server.Endpoints;

/// <summary>Domain-specific "panel" choices for the table builder: products and
/// categories as id+label lists for the FK row filter.</summary>
internal static class PanelChoices
{
    public static async Task<IReadOnlyList<ListPanelChoice>> ProductsAsync(
        CatalogDbContext db, string? search, string? ids, CancellationToken cancellationToken)
    {
        IQueryable<PrileNix.Catalog.Server.Domain.Product> q = db.Products.AsNoTracking();
        // A non-null ids string takes precedence over search even if none of its entries parse;
        // that gives an empty list and so no rows.
        List<Guid>? chosen = Ids(ids);
        if (chosen is not null)
        {
            q = q.Where(p => chosen.Contains(p.Id));
        }
        else if (Like(search) is { } pattern)
        {
            q = q.Where(p => EF.Functions.ILike(p.Code, pattern, "\\") || EF.Functions.ILike(p.Name, pattern, "\\"));
        }
        var rows = await q.OrderBy(p => p.Code).Take(50)
            .Select(p => new { p.Id, p.Code, p.Name })
            .ToListAsync(cancellationToken);
        // The label joins code and name; for example, code A1 and name Bolt give "A1 – Bolt".
        return rows.Select(p => new ListPanelChoice(p.Id.ToString(), p.Code + " – " + p.Name)).ToList();
    }

    public static async Task<IReadOnlyList<ListPanelChoice>> CategoriesAsync(
        CatalogDbContext db, string? search, string? ids, CancellationToken cancellationToken)
    {
        IQueryable<PrileNix.Catalog.Server.Domain.Category> q = db.Categories.AsNoTracking();
        List<Guid>? chosen = Ids(ids);
        if (chosen is not null)
        {
            q = q.Where(c => chosen.Contains(c.Id));
        }
        else if (Like(search) is { } pattern)
        {
            q = q.Where(c => EF.Functions.ILike(c.FullName, pattern, "\\"));
        }
        var rows = await q.OrderBy(c => c.FullName).Take(50)
            .Select(c => new { c.Id, c.FullName })
            .ToListAsync(cancellationToken);
        return rows.Select(c => new ListPanelChoice(c.Id.ToString(), c.FullName)).ToList();
    }

    /// <summary>
    /// Keeps at most the first 100 entries after trimming, then drops any entry that does not parse
    /// as a GUID.
    /// </summary>
    private static List<Guid>? Ids(string? ids) =>
        string.IsNullOrWhiteSpace(ids)
            ? null
            : ids.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Take(100).Select(v => Guid.TryParse(v, out var g) ? g : Guid.Empty).Where(id => id != Guid.Empty).ToList();

    /// <summary>
    /// Trims and cuts the text to 200 characters, then escapes backslash before % and _ so the
    /// added escapes are not doubled, and wraps it in % for a contains match; for example, 50%_off
    /// becomes %50\%\_off%.
    /// </summary>
    private static string? Like(string? search) =>
        string.IsNullOrWhiteSpace(search)
            ? null
            : "%" + search.Trim()[..Math.Min(search.Trim().Length, 200)].Replace("\\", "\\\\", StringComparison.Ordinal)
                  .Replace("%", "\\%", StringComparison.Ordinal).Replace("_", "\\_", StringComparison.Ordinal) + "%";
}
