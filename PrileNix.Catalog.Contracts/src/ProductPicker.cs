namespace PrileNix.Catalog.Contracts;

/// <summary>
/// Önüm saýlamak üçin dialogyň sazlamalary.
/// </summary>
public sealed class ProductPickerOptions
{
    public const int MaxPick = 500;

    /// <summary>Diňe harytlar, hyzmatlar görkezilmeýär.</summary>
    public bool GoodsOnly { get; init; }

    /// <summary>Işjeň däl önümleri hem görkez.</summary>
    public bool IncludeInactive { get; init; }

    /// <summary>Saýlanan önümiň mukdary hem girizilýär.</summary>
    public bool WithQuantity { get; init; } = true;

    /// <summary>Çagyrýanyň eýýäm goşan önümleri.</summary>
    public IReadOnlyCollection<Guid> Existing { get; init; } = [];

    /// <summary>Bir gezekde saýlanyp bilinýän önümleriň iň köp sany.</summary>
    public int MaxProducts { get; init; } = MaxPick;
}

/// <summary>
/// Önüm saýlaýan dialog.
/// </summary>
public interface IProductPicker
{
    Task<bool> IsAllowedAsync();

    Task<ProductPick> PickAsync(ProductPickerOptions? options);
}

/// <summary>
/// Dialogda saýlanan önümler.
/// </summary>
public sealed record ProductPick(IReadOnlyList<PickedProduct> Products, bool IncreaseExisting)
{
    /// <summary>
    /// Saýlanan önümleri setirlere goşýar we täze döredilen setirleri gaýtarýar.
    /// </summary>
    public IReadOnlyList<TLine> MergeInto<TLine>(
        List<TLine> lines,
        Func<TLine, Guid> productOf,
        Func<TLine, bool> isEmpty,
        Action<TLine, decimal> addQuantity,
        Func<PickedProduct, TLine> create) where TLine : class
    {
        ArgumentNullException.ThrowIfNull(lines);
        ArgumentNullException.ThrowIfNull(productOf);
        ArgumentNullException.ThrowIfNull(isEmpty);
        ArgumentNullException.ThrowIfNull(addQuantity);
        ArgumentNullException.ThrowIfNull(create);

        // Empty lines are removed first, so a pick never fills an empty line; it gets a new line
        // instead.
        lines.RemoveAll(line => isEmpty(line));

        var added = new List<TLine>();
        foreach (var product in Products)
        {
            // Only the first line holding the product is matched. Lines created earlier in this
            // call are searched too, so a second pick of the same product adds nothing.
            var existing = lines.FirstOrDefault(line => productOf(line) == product.Id);
            if (existing is not null)
            {
                // Without IncreaseExisting, a product already in the list is left unchanged.
                if (IncreaseExisting && !added.Contains(existing))
                {
                    addQuantity(existing, product.Quantity);
                }
            }
            else if (create(product) is { } line)
            {
                // A null from create skips the product. The caller's list is changed in place.
                lines.Add(line);
                added.Add(line);
            }
        }

        return added;
    }
}

/// <summary>Operatoryň saýlan önümi.</summary>
public sealed record PickedProduct(Guid Id, string Code, string Name, decimal Quantity);
