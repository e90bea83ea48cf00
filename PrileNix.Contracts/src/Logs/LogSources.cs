namespace PrileNix.Contracts.Logs;

/// <summary>Sources of log records.</summary>
public static class LogSources {
    /// <summary>The system itself – no module context (lifecycle, infrastructure).</summary>
    public const string Core = "core";

    /// <summary>The host process – before the modules are known (configuration, boot, build).</summary>
    public const string Host = "host";

    /// <summary>Modules – by their keys.</summary>
    public static readonly IReadOnlyList<string> Modules = ["catalog", "inventory", "sales"];
}
