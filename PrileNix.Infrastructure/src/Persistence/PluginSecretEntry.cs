namespace PrileNix.Infrastructure.Persistence;

/// <summary>
/// One protected secret of a plugin. <see cref="SettingsKey"/> is the plugin's
/// settings key. <see cref="ProtectedValue"/> holds the value in protected form;
/// never log or render one.
/// </summary>
public sealed class PluginSecretEntry
{
    public required string SettingsKey { get; set; }
    /// <summary>
    /// SettingsKey and SecretKey together name one secret, so a plugin may keep several.
    /// </summary>
    public required string SecretKey { get; set; }
    public required string ProtectedValue { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
    public string? UpdatedBy { get; set; }
}
