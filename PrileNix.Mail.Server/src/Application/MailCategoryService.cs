using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using PrileNix.Domain;
using PrileNix.Mail.Contracts;
using PrileNix.Mail.Server.Infrastructure;

namespace PrileNix.Mail.Server.Application;

/// <summary>The shared set of mail categories (colours) and how many messages carry each.</summary>
public sealed partial class MailCategoryService(MailDbContext db)
{
    public async Task<IReadOnlyList<MailCategoryDto>> ListAsync(CancellationToken cancellationToken)
    {
        var counts = await db.MessageCategories.AsNoTracking().GroupBy(l => l.CategoryId)
            .Select(g => new { g.Key, Count = g.Count() }).ToDictionaryAsync(x => x.Key, x => x.Count, cancellationToken);
        return (await db.Categories.AsNoTracking().OrderBy(c => c.Order).ThenBy(c => c.Name).ToListAsync(cancellationToken))
            .Select(c => new MailCategoryDto(c.Id, c.Name, c.Color, c.Order, c.IsActive, counts.GetValueOrDefault(c.Id)))
            .ToList();
    }

    public async Task<Guid> CreateAsync(SaveMailCategoryRequest request, CancellationToken cancellationToken)
    {
        if (await db.Categories.CountAsync(cancellationToken) >= MailLimits.MaxCategories)
            throw new DomainException("mail_category_too_many", MailLimits.MaxCategories);
        var category = new MailCategory();
        Apply(category, request);
        db.Categories.Add(category);
        await db.SaveChangesAsync(cancellationToken);
        return category.Id;
    }

    public async Task UpdateAsync(Guid id, SaveMailCategoryRequest request, CancellationToken cancellationToken)
    {
        var category = await db.Categories.SingleOrDefaultAsync(c => c.Id == id, cancellationToken)
                       ?? throw new NotFoundException(nameof(MailCategory), id);
        Apply(category, request);
        await db.SaveChangesAsync(cancellationToken);
    }

    /// <summary>Deleting a category removes it from every message (cascade of message_categories).</summary>
    public async Task DeleteAsync(Guid id, CancellationToken cancellationToken)
    {
        var category = await db.Categories.SingleOrDefaultAsync(c => c.Id == id, cancellationToken)
                       ?? throw new NotFoundException(nameof(MailCategory), id);
        db.Categories.Remove(category);
        await db.SaveChangesAsync(cancellationToken);
    }

    private static void Apply(MailCategory category, SaveMailCategoryRequest request)
    {
        var name = request.Name.Trim();
        // The name column holds MaxCategoryName characters and the colour column "#rrggbb".
        if (name.Length == 0 || name.Length > MailLimits.MaxCategoryName || !ColorPattern().IsMatch(request.Color ?? ""))
            throw new DomainException("mail_category_invalid");
        category.Name = name;
        category.Color = request.Color!;
        category.Order = request.Order;
        category.IsActive = request.IsActive;
    }

    [GeneratedRegex("^#[0-9A-Fa-f]{6}$")]
    private static partial Regex ColorPattern();
}
