/*
 * Drives the Catalog plugin's category endpoints over HTTP as the admin and checks the tree
 * listing, moves and deletes, along with the 422 problem codes they answer with. Every test shares
 * one CatalogHost through the collection, so categories made by other tests stay in the database.
 * For that reason each test builds its own named categories, often through LeafAsync, and filters
 * the listing down to them. Products come from ProductTests.Product, which puts each product in
 * the one category it is given.
 */
using System.Net.Http.Json;
using PrileNix.Catalog.Contracts;
using PrileNix.Contracts.Api;
using static PrileNix.Catalog.Tests.CatalogHost;
using static PrileNix.Catalog.Tests.ProductTests;

namespace PrileNix.Catalog.Tests;

/// <summary>The Catalog plugin's category tree jobs and the rules they rest on.</summary>
[Collection(CatalogCollection.Name)]
public sealed class CategoryTests(CatalogHost host)
{
    [Fact]
    public async Task A_tree_is_built_renamed_and_listed_in_order_with_full_names_and_product_counts()
    {
        var admin = await host.AdminAsync();
        var garden = await PostAsync(admin, "/api/catalog/categories", new SaveCategoryRequest { Name = "Garden" });
        // Tools and Seeds are both children of Garden, created in that order; Tools stays a leaf
        // so the product below can go into it.
        var tools = await PostAsync(admin, "/api/catalog/categories", new SaveCategoryRequest { Name = "Tools", ParentId = garden });
        var seeds = await PostAsync(admin, "/api/catalog/categories", new SaveCategoryRequest { Name = "Seeds", ParentId = garden });
        await PostAsync(admin, "/api/catalog/products", Product("SPADE-1", tools));

        // Renames Garden to Yard; the children are not saved again, so the assertion below shows
        // their full names are built from the parent's current name.
        await OkAsync(admin.PutAsJsonAsync($"/api/catalog/categories/{garden}", new SaveCategoryRequest { Name = "Yard", External = true }, ApiJson.Options));

        // Keeps only Garden and its direct children, because the listing holds every category made
        // in the shared host.
        var tree = (await GetAsync<List<CategoryDto>>(admin, "/api/catalog/categories")).Where(c => c.Id == garden || c.ParentId == garden).ToList();
        // Full names join the path with ' › '; Yard reports children but no product of its own,
        // while Tools counts the one spade.
        Assert.Equal([("Yard", true, 0), ("Yard › Tools", false, 1), ("Yard › Seeds", false, 0)], tree.Select(c => (c.FullName, c.HasChildren, c.ProductCount)));
        // The listing places the parent before its children, and the children in creation order.
        Assert.Equal([garden, tools, seeds], tree.Select(c => c.Id));
    }

    [Fact]
    public async Task A_category_moves_under_another_parent_at_a_position_and_never_under_itself()
    {
        var admin = await host.AdminAsync();
        var home = await PostAsync(admin, "/api/catalog/categories", new SaveCategoryRequest { Name = "Home" });
        var kitchen = await PostAsync(admin, "/api/catalog/categories", new SaveCategoryRequest { Name = "Kitchen", ParentId = home });
        var office = await PostAsync(admin, "/api/catalog/categories", new SaveCategoryRequest { Name = "Office" });
        var paper = await PostAsync(admin, "/api/catalog/categories", new SaveCategoryRequest { Name = "Paper", ParentId = office });
        var pens = await LeafAsync(admin, "Pens");
        await PostAsync(admin, "/api/catalog/products", Product("PEN-1", pens));

        // Moves Office under Home at position 0, which pushes Kitchen, Home's only child so far,
        // from 0 to 1, as the next assertion checks.
        await OkAsync(admin.PostAsJsonAsync($"/api/catalog/categories/{office}/move", new MoveCategoryRequest(home, 0), ApiJson.Options));
        var tree = (await GetAsync<List<CategoryDto>>(admin, "/api/catalog/categories")).ToDictionary(c => c.Id);
        // Paper was not moved itself, yet its full name now starts with Home.
        Assert.Equal((home, 0, "Home › Office › Paper"), (tree[office].ParentId!.Value, tree[office].SortOrder, tree[paper].FullName));
        Assert.Equal(1, tree[kitchen].SortOrder);

        // Not under its own descendant, and not under a category that holds products.
        Assert.Equal((422, "category_move_cycle"), await ProblemAsync(admin.PostAsJsonAsync($"/api/catalog/categories/{office}/move", new MoveCategoryRequest(paper, 0), ApiJson.Options)));
        // Pens is a leaf holding PEN-1, so it cannot take Kitchen as a child.
        Assert.Equal((422, "category_has_products"), await ProblemAsync(admin.PostAsJsonAsync($"/api/catalog/categories/{kitchen}/move", new MoveCategoryRequest(pens, 0), ApiJson.Options)));
        // The same rule holds when a new child is created under Pens rather than moved there.
        Assert.Equal((422, "category_has_products"), await ProblemAsync(admin.PostAsJsonAsync("/api/catalog/categories", new SaveCategoryRequest { Name = "Ink", ParentId = pens }, ApiJson.Options)));
    }

    [Fact]
    public async Task Deleting_a_category_with_products_moves_them_to_the_target_first()
    {
        var admin = await host.AdminAsync();
        // Each leaf sits under its own new root.
        var (old, target) = (await LeafAsync(admin, "Old stock"), await LeafAsync(admin, "New stock"));
        var product = await PostAsync(admin, "/api/catalog/products", Product("BOLT-1", old));

        // Deleting a category that holds a product is refused when no target is named.
        Assert.Equal((422, "category_target_required"), await ProblemAsync(admin.DeleteAsync($"/api/catalog/categories/{old}")));
        // This parent is the 'Old stock root' category that LeafAsync made.
        var parent = (await GetAsync<List<CategoryDto>>(admin, "/api/catalog/categories")).Single(c => c.Id == old).ParentId;
        // A category with children cannot be deleted, even when a target is given.
        Assert.Equal((422, "category_has_children"), await ProblemAsync(admin.DeleteAsync($"/api/catalog/categories/{parent}?targetId={target}")));

        await OkAsync(admin.DeleteAsync($"/api/catalog/categories/{old}?targetId={target}"));
        Assert.DoesNotContain(await GetAsync<List<CategoryDto>>(admin, "/api/catalog/categories"), c => c.Id == old);
        // The product that was in Old stock now lists only the target.
        Assert.Equal([target], (await GetAsync<ProductDetailDto>(admin, $"/api/catalog/products/{product}")).CategoryIds);
    }
}
