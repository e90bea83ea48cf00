using PrileNix.Contracts.Forms;

namespace PrileNix.Infrastructure.Persistence;

/// <summary>
/// A field the customer added, on one entity. The shape mirrors the contract a
/// plugin registers in code: the same label languages, options and kinds.
/// <para>
/// Fields are immutable once they are referenced: the <see cref="Key"/> is
/// written into object keys and the options into data, and renaming either
/// would leave the data dangling. Deactivate and re-create instead.
/// </para>
/// </summary>
public sealed class CustomFieldDefinition
{
    public Guid Id { get; set; } = Guid.CreateVersion7();
    public required string EntityKey { get; set; }
    public required string Key { get; set; }
    /// <summary>The names by language, as JSON.</summary>
    public string Labels { get; set; } = "{}";
    public CustomFieldType Type { get; set; }
    public bool Required { get; set; }
    /// <summary>
    /// Deactivation is how a referenced field is retired, since its Key and options must not
    /// change.
    /// </summary>
    public bool IsActive { get; set; } = true;
    public int Order { get; set; }
    /// <summary>The options, as JSON.</summary>
    public string Options { get; set; } = "[]";
    public string? OwnerPlugin { get; set; }
    /// <summary>The field's condition, as JSON.</summary>
    public string? Condition { get; set; }
    /// <summary>The dictionary a dictionary field pulls its options from.</summary>
    public string? Dictionary { get; set; }
}
