/*
 * Holds one image of a product, with three size variants as strings, its pixel dimensions, its
 * position among the product's images, alt text and a creation time. The constructor assigns
 * values without checks, and CreatedAt stays at its default until Created is called.
 */
using PrileNix.Domain;

namespace PrileNix.Catalog.Server.Domain;

public sealed class ProductImage : Entity
{
    public Guid ProductId { get; private set; }

    public int SortOrder { get; private set; }

    public string Large { get; private set; } = "";

    public string Medium { get; private set; } = "";

    public string Small { get; private set; } = "";

    public int Width { get; private set; }

    public int Height { get; private set; }

    public string AltText { get; private set; } = "";

    public DateTimeOffset CreatedAt { get; private set; }

    private ProductImage()
    { }

    public ProductImage(Guid productId, int sortOrder, string large, string medium, string small, int width, int height)
    {
        ProductId = productId;
        SortOrder = sortOrder;
        Large = large;
        Medium = medium;
        Small = small;
        Width = width;
        Height = height;
    }

    public void SetSortOrder(int sortOrder) => SortOrder = sortOrder;

    /// <summary>Ustawia tekst alternatywny obrazka.</summary>
    public void SetAltText(string? text)
    {
        text = (text ?? "").Trim();

        // The limit applies after trimming, so 210 characters that include surrounding spaces pass
        // as long as the trimmed text is 200 characters or fewer.
        if (text.Length > 200)
            throw new DomainException("product_image_alt_too_long", 200);

        AltText = text;
    }

    /// <summary>
    /// The caller supplies the timestamp, and calling this again overwrites the earlier value.
    /// </summary>
    public void Created(DateTimeOffset now) => CreatedAt = now;
}
