namespace PrileNix.Infrastructure.Persistence;

/// <summary>
/// One plugin's settings: a JSON object validated against the plugin's declared
/// schema. <see cref="Key"/> is the plugin's settings key.
/// </summary>
public sealed class PluginSettingsEntry
{
    public required string Key { get; set; }
    /// <summary>The whole settings object, validated against the plugin's schema.</summary>
    public required string Values { get; set; }
    /// <summary>
    /// UpdatedAt and UpdatedBy record the last save of the whole object, not of single keys.
    /// </summary>
    public DateTimeOffset UpdatedAt { get; set; }
    public string? UpdatedBy { get; set; }
    /// <summary>
    /// Concurrency token: two saves racing in read-modify-write code both read
    /// the same stored values, and the later save would otherwise silently drop
    /// the earlier one's keys.
    /// </summary>
    public uint RowVersion { get; set; }
}
