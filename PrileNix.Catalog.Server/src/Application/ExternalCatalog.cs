/*
 * Serves the outward catalog as a category tree, paged product search, one product's detail and a
 * batch lookup by id. Every product query starts from the filter built in Visible and then narrows
 * it. Results go through Map, which picks text for the requested language. The thumbnail passed to
 * Map is the lowest-SortOrder image, found by MainImagesAsync or by GetAsync. Reads use
 * AsNoTracking, so loaded entities are not tracked by the context.
 */
using System.Linq.Expressions;
using PrileNix.Catalog.Contracts;
using PrileNix.Catalog.Server.Domain;
using PrileNix.Catalog.Server.Infrastructure;
using PrileNix.Contracts.Server;
using PrileNix.Contracts.Localization;
using Microsoft.EntityFrameworkCore;

namespace PrileNix.Catalog.Server.Application;

/// <summary>
/// Reads the externally visible part of the catalog. Every query caps its page size and
/// shares one visibility predicate: active external products in at least one visible category.
/// </summary>
internal sealed class ExternalCatalog : IExternalCatalog
{
    private readonly CatalogDbContext db;

    public const int MaxTake = 100;

    public ExternalCatalog(CatalogDbContext db)
    {
        this.db = db;
    }

    public async Task<IReadOnlyList<ExternalCategory>> CategoriesAsync(string language, CancellationToken cancellationToken = default)
    {
        // All visible categories load in one query and the tree is built in memory; a visible
        // category under a hidden parent is never reached, because Walk starts at roots with a
        // null ParentId and only descends from loaded rows.
        var categories = await db.Categories.AsNoTracking().Where(c => c.Visible).ToListAsync(cancellationToken);
        var byParent = categories.ToLookup(c => c.ParentId);
        var result = new List<ExternalCategory>();

        void Walk(Guid? parentId)
        {
            // Depth-first pre-order puts each category right before its descendants, with siblings
            // sorted by SortOrder and then Name. A missing lookup key yields an empty sequence,
            // which ends the recursion at leaves.
            foreach (var category in byParent[parentId].OrderBy(c => c.SortOrder).ThenBy(c => c.Name, StringComparer.CurrentCulture))
            {
                var translations = TranslationRules.Read(category.Translations);
                var name = ContentTranslations.Pick(translations, language, "name", category.Name);
                result.Add(new ExternalCategory(category.Id, category.ParentId, name, category.SortOrder, category.ImageSmall));
                Walk(category.Id);
            }
        }

        Walk(null);
        return result;
    }

    public async Task<ExternalProductPage> SearchAsync(ExternalProductQuery query, CancellationToken cancellationToken = default)
    {
        var products = Visible();

        if (query.CategoryId is { } categoryId)
        {
            // A hidden or unknown category id returns an empty page with total 0. The filter is
            // not dropped. Descendants are matched by their Path starting with this path.
            var path = await db.Categories
                .AsNoTracking()
                .Where(c => c.Id == categoryId && c.Visible)
                .Select(c => c.Path)
                .SingleOrDefaultAsync(cancellationToken);
            if (path is null)
                return new ExternalProductPage([], 0);

            // Products directly in the picked category or anywhere below it.
            products = products.Where(p =>
                db.ProductCategories.Any(pc => pc.ProductId == p.Id &&
                    db.Categories.Any(c => c.Id == pc.CategoryId && c.Visible && c.Path.StartsWith(path))));
        }

        // A barcode and a catalog code mean the same thing to the person scanning the label.
        var text = query.Text?.Trim();
        if (text is { Length: > 0 })
        {
            // Backslash is escaped first so that the escapes added for % and _ are not doubled
            // afterwards; for example, 50%_ becomes %50\%\_% and matches those characters
            // literally.
            var like = "%" + text.Replace("\\", "\\\\", StringComparison.Ordinal).Replace("%", "\\%", StringComparison.Ordinal).Replace("_", "\\_", StringComparison.Ordinal) + "%";
            // Name and Code match as case-insensitive substrings, but a barcode must equal the
            // trimmed text exactly.
            products = products.Where(p =>
                EF.Functions.ILike(p.Name, like) ||
                EF.Functions.ILike(p.Code, like) ||
                db.Barcodes.Any(b => b.ProductId == p.Id && b.Code == text));
        }

        // The count runs on the filtered query before Skip/Take, so total covers all matches, not
        // just this page.
        var total = await products.CountAsync(cancellationToken);
        var skip = Math.Max(0, query.Skip);
        // A negative Skip becomes 0. A Take of 0 becomes 1 and 500 becomes MaxTake.
        var take = Math.Clamp(query.Take, 1, MaxTake);

        var page = await products
            .OrderBy(p => p.Name).ThenBy(p => p.Code)
            .Skip(skip).Take(take)
            .ToListAsync(cancellationToken);

        // Images are fetched only for the products on this page.
        var images = await MainImagesAsync(page.Select(p => p.Id).ToList(), cancellationToken);
        return new ExternalProductPage(page.Select(p => Map(p, images.GetValueOrDefault(p.Id), query.Language)).ToList(), total);
    }

    public async Task<ExternalProductDetail?> GetAsync(Guid id, string language, CancellationToken cancellationToken = default)
    {
        // The same visibility filter applies, so an inactive, non-external or uncategorised
        // product returns null just like an unknown id.
        var product = await Visible().SingleOrDefaultAsync(p => p.Id == id, cancellationToken);
        if (product is null)
            return null;

        var images = await db.Images.AsNoTracking().Where(i => i.ProductId == id).OrderBy(i => i.SortOrder).ToListAsync(cancellationToken);
        var barcodes = await db.Barcodes.AsNoTracking().Where(b => b.ProductId == id).OrderBy(b => b.Quantity).ThenBy(b => b.Code).Select(b => b.Code).ToListAsync(cancellationToken);
        // Only links to visible categories are listed.
        var categories = await db.ProductCategories.AsNoTracking().Where(pc => pc.ProductId == id)
            .Where(pc => db.Categories.Any(c => c.Id == pc.CategoryId && c.Visible))
            .Select(pc => pc.CategoryId).ToListAsync(cancellationToken);

        var translations = TranslationRules.Read(product.Translations);
        var description = ContentTranslations.Pick(translations, language, "description", product.Description);

        return new ExternalProductDetail(
            Map(product, images.FirstOrDefault()?.Small, language),
            description,
            images.Select(i => new ExternalProductImage(i.Large, i.Medium, i.Small, i.AltText)).ToList(),
            barcodes,
            categories);
    }

    public async Task<IReadOnlyDictionary<Guid, ExternalProduct>> GetManyAsync(IEnumerable<Guid> ids, string language, CancellationToken cancellationToken = default)
    {
        // Duplicate ids are removed before the query. Ids that are missing or not visible are
        // simply absent from the returned dictionary.
        var wanted = ids.Distinct().ToList();
        var products = await Visible().Where(p => wanted.Contains(p.Id)).ToListAsync(cancellationToken);
        var images = await MainImagesAsync(products.Select(p => p.Id).ToList(), cancellationToken);
        return products.ToDictionary(p => p.Id, p => Map(p, images.GetValueOrDefault(p.Id), language));
    }

    /// <summary>
    /// This returns an unexecuted query, so callers can add filters, counts or paging and the
    /// database evaluates them all in one statement.
    /// </summary>
    private IQueryable<Product> Visible() =>
        db.Products.AsNoTracking().Where(p => p.IsActive && p.External &&
            db.ProductCategories.Any(pc => pc.ProductId == p.Id && db.Categories.Any(c => c.Id == pc.CategoryId && c.Visible)));

    private async Task<Dictionary<Guid, string>> MainImagesAsync(List<Guid> productIds, CancellationToken cancellationToken)
    {
        var rows = await db.Images.AsNoTracking()
            .Where(i => productIds.Contains(i.ProductId))
            .Select(i => new { i.ProductId, i.SortOrder, i.Small })
            .ToListAsync(cancellationToken);
        // The pick of the lowest SortOrder per product happens in memory. Products without images
        // get no entry, so GetValueOrDefault yields null for them.
        return rows.GroupBy(i => i.ProductId).ToDictionary(g => g.Key, g => g.OrderBy(i => i.SortOrder).First().Small);
    }

    /// <summary>
    /// Translations are parsed once per product. Name and shortDescription go to Pick with the
    /// stored fields as fallbacks, and the voucher flag comes from Kind.
    /// </summary>
    private static ExternalProduct Map(Product product, string? image, string language)
    {
        var translations = TranslationRules.Read(product.Translations);
        return new ExternalProduct(
            product.Id,
            product.Code,
            ContentTranslations.Pick(translations, language, "name", product.Name),
            product.UnitCode,
            ContentTranslations.Pick(translations, language, "shortDescription", product.ShortDescription),
            image,
            product.NetPrice,
            product.VatRate,
            product.VatCode,
            product.Kind == ProductKind.Voucher);
    }
}
