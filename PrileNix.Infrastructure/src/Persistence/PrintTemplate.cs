namespace PrileNix.Infrastructure.Persistence;

/// <summary>
/// The print settings of one certificate definition: which engine prints it and
/// the engine's options.
/// </summary>
public sealed class PrintSettingsEntry
{
    public required string DefinitionKey { get; set; }

    /// <summary>
    /// The engine the print settings screen edits, or null for one without the choice.
    /// </summary>
    public string? Engine { get; set; }

    /// <summary>
    /// An engine's own options as JSON.
    /// </summary>
    public string Options { get; set; } = "{}";

    public DateTimeOffset UpdatedAt { get; set; }
}

/// <summary>
/// A version of a print template. A new text is a new version, and
/// <see cref="IsActive"/> names the one printing uses.
/// </summary>
public sealed class PrintTemplateEntry
{
    public Guid Id { get; set; } = Guid.CreateVersion7();
    public required string DefinitionKey { get; set; }
    /// <summary>
    /// Required here, while PrintSettingsEntry.Engine may be null.
    /// </summary>
    public required string Engine { get; set; }
    public required string Name { get; set; }

    /// <summary>The template text, or the Base64 Word template.</summary>
    public required string Content { get; set; }

    /// <summary>
    /// A new template text becomes a new version, so earlier texts stay stored next to the active
    /// one.
    /// </summary>
    public int Version { get; set; }
    public bool IsActive { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public Guid? CreatedBy { get; set; }
}
