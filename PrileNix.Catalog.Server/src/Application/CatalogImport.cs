/*
 * Supports catalog import over the shared database context by checking whether any product exists
 * and by finding or creating a category by name under a given parent. The category lookup loads
 * the Id and Name of each sibling and compares names in memory. When no name matches, it creates
 * the category through the category service and then saves the context.
 */
using Microsoft.EntityFrameworkCore;
using PrileNix.Catalog.Contracts;
using PrileNix.Catalog.Server.Domain;
using PrileNix.Catalog.Server.Infrastructure;

namespace PrileNix.Catalog.Server.Application;

internal sealed class CatalogImport(CatalogDbContext db, CategoryService categories) : ICatalogImport
{
    public async Task<bool> IsEmptyAsync(CancellationToken cancellationToken = default) =>
        !await db.Products.AnyAsync(cancellationToken);

    /// <summary>Kategoria pod tym rodzicem o tej nazwie, a gdy jej nie ma – tworzona.</summary>
    public async Task<Guid> EnsureCategoryAsync(
        Guid? parentId, string name, CancellationToken cancellationToken = default)
    {
        var wanted = name.Trim();
        var existing = await db.Categories.AsNoTracking()
            .Where(c => c.ParentId == parentId)
            .Select(c => new { c.Id, c.Name })
            .ToListAsync(cancellationToken);

        // The match uses the current culture and ignores case, so an input of "  Books " is
        // trimmed to "Books" and returns the id of an existing sibling named "BOOKS".
        var hit = existing.FirstOrDefault(c => string.Equals(c.Name, wanted, StringComparison.CurrentCultureIgnoreCase));
        if (hit is not null) return hit.Id;

        var id = await categories.CreateAsync(new SaveCategoryRequest { ParentId = parentId, Name = wanted }, cancellationToken);
        await db.SaveChangesAsync(cancellationToken);
        return id;
    }
}
