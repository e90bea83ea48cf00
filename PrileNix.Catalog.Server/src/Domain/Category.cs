using PrileNix.Domain;

namespace PrileNix.Catalog.Server.Domain;

/// <summary>
/// A node in the product category tree. <see cref="ParentId"/> self-links to the parent (null =
/// root); the ordered path <c>/&lt;rootId&gt;/…/&lt;selfId&gt;/</c> built by <see cref="Derive"/>
/// allows tree traversal without recursive CTEs.
/// </summary>
public sealed class Category : AggregateRoot
{
    /// <summary>
    /// Parameterless constructor for Entity Framework materialization.
    /// </summary>
    private Category()
    {
    }

    /// <summary>
    /// Path, FullName and Visible stay empty until Derive runs.
    /// </summary>
    public Category(Guid? parentId, string name, int sortOrder)
    {
        ParentId = parentId;
        SortOrder = sortOrder;
        Rename(name);
        IsActive = true;
    }

    public string Name { get; private set; } = "";

    public Guid? ParentId { get; private set; }

    public int SortOrder { get; private set; }

    public bool IsActive { get; private set; }

    public bool External { get; private set; }

    /// <summary>Derived on <see cref="Derive"/>: active, external and every ancestor visible.</summary>
    public bool Visible { get; private set; }

    public string? ImageMedium { get; private set; }

    public string? ImageSmall { get; private set; }

    /// <summary>Per-language names, a JSON object {"en":"…"}.</summary>
    public string Translations { get; private set; } = "{}";

    /// <summary>Default tax codes for products in this category.</summary>
    public string? DefaultGtu { get; private set; }

    public string? DefaultCn { get; private set; }

    public string? DefaultPkwiu { get; private set; }

    /// <summary>
    /// Allowed over-shipment for items under this category, as a percent (0–100); null = use the
    /// global setting.
    /// </summary>
    public decimal? ShipmentTolerance { get; private set; }

    /// <summary>Derived on <see cref="Derive"/>: slash-bounded ids path, e.g. "/rootId/.../self/".</summary>
    public string Path { get; private set; } = "";

    /// <summary>Derived on <see cref="Derive"/>: display line "Root › … › Leaf".</summary>
    public string FullName { get; private set; } = "";

    public void Rename(string name)
    {
        // Trimmed before the check, so the 100-char limit applies to the stored value.
        name = Guard.NotEmpty(name, nameof(Name)).Trim();
        if (name.Length > 100)
        {
            throw new DomainException("category_name_too_long", 100);
        }
        Name = name;
    }

    public void SetTranslations(string json)
    {
        Translations = json;
    }

    public void SetDefaultCodes(string? gtu, string? cn, string? pkwiu)
    {
        (DefaultGtu, DefaultCn, DefaultPkwiu) = CatalogCodes.Check(gtu, cn, pkwiu);
    }

    public void SetShipmentTolerance(decimal? percent)
    {
        // Null passes, meaning fall back to the global setting. Both bounds are inclusive.
        if (percent is < 0m or > 100m)
        {
            throw new DomainException("category_tolerance_invalid", 100m);
        }
        ShipmentTolerance = percent;
    }

    public void SetFlags(bool isActive, bool external)
    {
        IsActive = isActive;
        External = external;
    }

    public void SetImage(string? medium, string? small)
    {
        ImageMedium = medium;
        ImageSmall = small;
    }

    /// <summary>
    /// Only stores the new position; Path, FullName and Visible of this node and its descendants
    /// change only when Derive runs again.
    /// </summary>
    public void MoveTo(Guid? parentId, int sortOrder)
    {
        ParentId = parentId;
        SortOrder = sortOrder;
    }

    public void SetSortOrder(int sortOrder)
    {
        SortOrder = sortOrder;
    }

    /// <summary>
    /// Reads the parent's derived fields, so parents must be derived before children. A null parent
    /// means this node is a root.
    /// </summary>
    public void Derive(Category? parent)
    {
        // "N" gives 32 hex digits without hyphens. Root a gives "/a/", child b gives "/a/b/".
        Path = (parent?.Path ?? "/") + Id.ToString("N") + "/";
        FullName = parent is null ? Name : parent.FullName + " › " + Name;
        // A root needs only its own flags. Any hidden ancestor hides the whole subtree.
        Visible = IsActive && External && (parent?.Visible ?? true);
    }
}
