/*
 * Manages a catalog category tree stored through Entity Framework, and answers reads with a flat,
 * depth-first ordered list that carries product counts and child flags. Each tree mutation first
 * loads every category as a tracked snapshot into the private Tree class, then validates against
 * it and changes the entities, and finally re-derives the edited category and its whole subtree
 * through Category.Derive. Product links live in ProductCategories, and the rules keep products on
 * leaf categories: a category with products may not gain children, and products may only move to a
 * childless target. Only DeleteAsync calls SaveChangesAsync; the other mutations just change
 * tracked entities.
 */
using Microsoft.EntityFrameworkCore;
using PrileNix.Catalog.Contracts;
using PrileNix.Catalog.Server.Domain;
using PrileNix.Catalog.Server.Infrastructure;
using PrileNix.Contracts.Server;
using PrileNix.Domain;

namespace PrileNix.Catalog.Server.Application;

/// <summary>
/// Category management. Tree mutations re-derive the changed category and every category below it.
/// </summary>
public sealed class CategoryService : ICategoryTree
{
    private readonly CatalogDbContext db;
    private readonly IImageStore images;

    public CategoryService(CatalogDbContext db, IImageStore images)
    {
        this.db = db;
        this.images = images;
    }

    async Task<IReadOnlyList<CategoryDto>> ICategoryTree.GetAsync(CancellationToken cancellationToken) => await TreeAsync(cancellationToken);

    /// <summary>All categories as a flat in-order tree with their product counts - one query plus one for counts.</summary>
    public async Task<List<CategoryDto>> TreeAsync(CancellationToken ct)
    {
        // Categories are read untracked because this path only builds DTOs and changes nothing.
        var categories = await db.Categories.AsNoTracking().ToListAsync(ct);
        var counts = await db.ProductCategories.AsNoTracking()
            .GroupBy(pc => pc.CategoryId)
            .Select(g => new { CategoryId = g.Key, Count = g.Count() })
            .ToDictionaryAsync(g => g.CategoryId, g => g.Count, ct);
        // A category has children exactly when some category names it as parent, so one set of
        // parent ids answers HasChildren for every row.
        var withChildren = categories.Where(c => c.ParentId is not null).Select(c => c.ParentId!.Value).ToHashSet();
        // Categories with no links are missing from the counts dictionary, and GetValueOrDefault
        // turns that into a count of 0.
        return Ordered(categories).Select(c => new CategoryDto(c.Id, c.ParentId, c.Name, c.SortOrder, c.IsActive, c.External, c.Visible, c.FullName, counts.GetValueOrDefault(c.Id), withChildren.Contains(c.Id), TranslationRules.Read(c.Translations), c.ImageMedium, c.ImageSmall) { DefaultCodes = new ProductCodes(c.DefaultGtu, c.DefaultCn, c.DefaultPkwiu), ShipmentTolerance = c.ShipmentTolerance }).ToList();
    }

    public async Task<Guid> CreateAsync(SaveCategoryRequest request, CancellationToken ct)
    {
        var tree = await LoadAsync(ct);
        // Tree.Get throws NotFoundException for an unknown parent, so a non-null ParentId always
        // yields a non-null parent and the null-forgiving use below holds.
        var parent = request.ParentId is { } parentId ? tree.Get(parentId) : null;
        if (request.ParentId is { } assigned && await HasProductsAsync(assigned, ct))
            throw new DomainException("category_has_products", parent!.Name);

        // A new category goes after its siblings: with sibling sort orders 0, 1 and 4 it gets 5,
        // and under an empty parent it gets 0.
        var category = new Category(request.ParentId, request.Name, tree.Children(request.ParentId).Select(c => c.SortOrder + 1).DefaultIfEmpty(0).Max());
        category.SetFlags(request.IsActive, request.External);
        category.SetTranslations(TranslationRules.Normalize(request.Translations, CatalogRules.CategoryFields));
        category.SetDefaultCodes(request.DefaultGtu, request.DefaultCn, request.DefaultPkwiu);
        category.SetShipmentTolerance(request.ShipmentTolerance);
        // Derive is handed the parent entity, or null for a root category.
        category.Derive(parent);
        db.Categories.Add(category);
        return category.Id;
    }

    public async Task UpdateAsync(Guid id, SaveCategoryRequest request, CancellationToken ct)
    {
        var tree = await LoadAsync(ct);
        var category = tree.Get(id);
        category.Rename(request.Name);
        category.SetFlags(request.IsActive, request.External);
        category.SetTranslations(TranslationRules.Normalize(request.Translations, CatalogRules.CategoryFields));
        category.SetDefaultCodes(request.DefaultGtu, request.DefaultCn, request.DefaultPkwiu);
        category.SetShipmentTolerance(request.ShipmentTolerance);
        // The parent is unchanged, but DeriveBranch also re-derives every descendant of the edited
        // category.
        tree.DeriveBranch(category);
    }

    /// <summary>Moves a category under a new parent (null = root) at <paramref name="request"/> position within the new sibling list.</summary>
    public async Task MoveAsync(Guid id, MoveCategoryRequest request, CancellationToken ct)
    {
        var tree = await LoadAsync(ct);
        var category = tree.Get(id);
        if (request.ParentId is { } parentId)
        {
            var parent = tree.Get(parentId);
            // The move is rejected when the new parent's Path begins with the moved category's
            // Path; this also covers moving a category under itself.
            if (parent.Path.StartsWith(category.Path, StringComparison.Ordinal))
                throw new DomainException("category_move_cycle");
            // The product check runs only when the parent actually changes, so reordering under a
            // parent that already holds products stays allowed.
            if (parentId != category.ParentId && await HasProductsAsync(parentId, ct))
                throw new DomainException("category_has_products", parent.Name);
        }

        // The moved category is dropped from the new sibling list before being inserted, so moving
        // within the same parent does not count it twice.
        var siblings = tree.Children(request.ParentId).Where(c => c.Id != id).ToList();
        // Position is clamped: with 3 remaining siblings, position 10 becomes 3 (the end) and -2
        // becomes 0.
        siblings.Insert(Math.Clamp(request.Position, 0, siblings.Count), category);
        // The 0 passed here is replaced by the renumbering loop, which gives the siblings a dense
        // sequence 0..n-1.
        category.MoveTo(request.ParentId, 0);
        for (var i = 0; i < siblings.Count; i++)
            siblings[i].SetSortOrder(i);
        tree.DeriveBranch(category);
    }

    /// <summary>
    /// Removes a category. A category that itself carries products moves them to <paramref name="targetId"/> first
    /// (a product is always on a leaf category) - a category only holding child categories cannot be deleted until
    /// those children are.
    /// </summary>
    public async Task DeleteAsync(Guid id, Guid? targetId, CancellationToken ct)
    {
        var tree = await LoadAsync(ct);
        var category = tree.Get(id);
        // Children are checked before products, so a category that has both reports
        // category_has_children.
        if (tree.Children(id).Any())
            throw new DomainException("category_has_children", category.Name);
        if (await HasProductsAsync(id, ct))
        {
            // A missing target, or one equal to the category being deleted, cannot receive the
            // products.
            if (targetId is not { } target || target == id)
                throw new DomainException("category_target_required", category.Name);
            await MoveProductsAsync(id, new MoveProductsRequest(target), ct);
            // The reassigned links are saved before the category is marked for removal.
            await db.SaveChangesAsync(ct);
        }

        db.Categories.Remove(category);
    }

    /// <summary>
    /// Reassigns every product of a category to another leaf category.
    /// Products already on the target get no second assignment - the link is one row per pair.
    /// </summary>
    public async Task MoveProductsAsync(Guid id, MoveProductsRequest request, CancellationToken ct)
    {
        var tree = await LoadAsync(ct);
        // Called only so that an unknown source id throws NotFoundException.
        tree.Get(id);
        var target = tree.Get(request.TargetId);
        // The leaf check runs before the same-id shortcut, so a non-leaf target is rejected even
        // when it equals the source.
        if (tree.Children(target.Id).Any())
            throw new DomainException("category_not_leaf", target.Name);
        if (request.TargetId == id) return;

        var links = await db.ProductCategories.Where(pc => pc.CategoryId == id).ToListAsync(ct);
        var productIds = links.Select(l => l.ProductId).ToList();
        // With products A and B on the source and A already on the target, both source links are
        // removed and only B gets a new target link.
        var already = (await db.ProductCategories.Where(pc => pc.CategoryId == target.Id && productIds.Contains(pc.ProductId)).Select(pc => pc.ProductId).ToListAsync(ct)).ToHashSet();
        db.ProductCategories.RemoveRange(links);
        db.ProductCategories.AddRange(productIds.Where(p => !already.Contains(p)).Select(p => new ProductCategory(p, target.Id)));
    }

    /// <summary>Sets or clears the external flag of a whole subtree.</summary>
    public async Task SetBranchExternalAsync(Guid id, bool external, CancellationToken ct)
    {
        var tree = await LoadAsync(ct);
        var root = tree.Get(id);
        // Branch yields the root first, then every descendant. Each keeps its own IsActive value
        // and only the external flag changes.
        foreach (var category in tree.Branch(root))
            category.SetFlags(category.IsActive, external);
        tree.DeriveBranch(root);
    }

    /// <summary>
    /// Sets the card image from a data URL upload.
    /// </summary>
    public async Task SetImageAsync(Guid id, UploadImageRequest request, CancellationToken ct)
    {
        // FindAsync returns a tracked entity, so the image change below is picked up by the
        // context.
        var category = await db.Categories.FindAsync([id], ct) ?? throw new NotFoundException(nameof(Category), id);
        // The decoded bytes go to the image store, and the two returned references are kept as the
        // medium and small images.
        var stored = await images.SaveAsync(DataUrls.Decode(request.DataUrl), ct);
        category.SetImage(stored.Medium, stored.Small);
    }

    public async Task RemoveImageAsync(Guid id, CancellationToken ct)
    {
        var category = await db.Categories.FindAsync([id], ct) ?? throw new NotFoundException(nameof(Category), id);
        category.SetImage(null, null);
    }

    /// <summary>
    /// Guard for product writes: every assigned category must exist and none of them may have children.
    /// Returns the category ids in request order (each once) for persisting the assignment.
    /// </summary>
    public async Task<List<Guid>> CheckLeavesAsync(IEnumerable<Guid> categoryIds, CancellationToken ct)
    {
        // Duplicates are removed while the first-seen order is kept: [X, Y, X] becomes [X, Y].
        var ids = categoryIds.Distinct().ToList();
        if (ids.Count == 0)
            throw new DomainException("product_category_required");

        var found = await db.Categories.AsNoTracking()
            .Where(c => ids.Contains(c.Id))
            .Select(c => new { c.Id, c.Name })
            .ToListAsync(ct);
        // Because ids holds no duplicates, a shorter result means at least one id matched no
        // category.
        if (found.Count != ids.Count)
            throw new DomainException("category_unknown");

        // Any category whose parent is among the requested ids proves that parent is not a leaf,
        // and one such row is enough to reject the request.
        var parent = await db.Categories.AsNoTracking()
            .Where(c => c.ParentId != null && ids.Contains(c.ParentId!.Value))
            .Select(c => c.ParentId)
            .FirstOrDefaultAsync(ct);
        if (parent is { } parentId)
            throw new DomainException("category_not_leaf", found.First(k => k.Id == parentId).Name);
        return ids;
    }

    private Task<bool> HasProductsAsync(Guid categoryId, CancellationToken ct) =>
        db.ProductCategories.AnyAsync(pc => pc.CategoryId == categoryId, ct);

    /// <summary>All categories loaded as a tracked snapshot.</summary>
    private async Task<Tree> LoadAsync(CancellationToken ct) => new(await db.Categories.ToListAsync(ct));

    /// <summary>
    /// Yields categories depth-first in pre-order, starting from the roots, with siblings ordered
    /// by SortOrder and then by name under the current culture.
    /// </summary>
    private static IEnumerable<Category> Ordered(List<Category> categories)
    {
        // The lookup is keyed by ParentId, so the null key collects the root categories.
        var children = categories.ToLookup(c => c.ParentId);
        IEnumerable<Category> Walk(Guid? parentId)
        {
            foreach (var child in children[parentId].OrderBy(c => c.SortOrder).ThenBy(c => c.Name, StringComparer.CurrentCulture))
            {
                yield return child;
                foreach (var descendant in Walk(child.Id)) yield return descendant;
            }
        }
        return Walk(null);
    }

    /// <summary>Id-indexed snapshot of the whole tree with subtree traversal for tree-wide derivation passes.</summary>
    private sealed class Tree
    {
        /// <summary>
        /// Holds every category keyed by id. Children filters this dictionary on each call rather
        /// than keeping a separate child index.
        /// </summary>
        private readonly Dictionary<Guid, Category> _byId;

        public Tree(List<Category> all) => _byId = all.ToDictionary(c => c.Id);

        public Category Get(Guid id) => _byId.GetValueOrDefault(id) ?? throw new NotFoundException(nameof(Category), id);

        public IEnumerable<Category> Children(Guid? parentId) => _byId.Values.Where(c => c.ParentId == parentId).OrderBy(c => c.SortOrder);

        public IEnumerable<Category> Branch(Category root)
        {
            yield return root;
            // Children are copied to a list before recursing, so the sequence being walked is
            // fixed first.
            foreach (var child in Children(root.Id).ToList())
                foreach (var descendant in Branch(child))
                    yield return descendant;
        }

        /// <summary>
        /// The parent is derived before its children, so each child derives from a parent that has
        /// already been updated.
        /// </summary>
        public void DeriveBranch(Category root)
        {
            root.Derive(root.ParentId is { } parentId ? Get(parentId) : null);
            foreach (var child in Children(root.Id).ToList())
                DeriveBranch(child);
        }
    }
}
