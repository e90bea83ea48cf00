namespace PrileNix.Infrastructure.Plugins;

/// <summary>Whether an active plugin is operable.</summary>
public enum PluginStatus
{
    /// <summary>All types resolved and every registrator succeeded.</summary>
    Ready,

    /// <summary>The operator switched this plugin off.</summary>
    Disabled,

    /// <summary>The library, a type, or a registrator could not be loaded.</summary>
    Failed
}
