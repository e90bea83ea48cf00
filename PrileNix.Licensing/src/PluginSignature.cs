namespace PrileNix.Licensing;

/// <summary>
/// A plugin package's signature: the overseer signs a manifest — the plugin identity, its version
/// and the SHA-256 of every file in the folder — so the files the host loads are exactly the ones
/// the overseer built (the license's promise: "the package is checked for tampering").
/// </summary>
public static class PluginSignature
{
    public const string FileName = "plugin.sig";
    public const string Format = "prilenix-plugin/1";

    /// <summary>
    /// Verifies the signature of the folder and matches the signed plugin identity to the
    /// one given. Returns the problem, or null when all good; when not, the plugin is not
    /// loaded — a wrongly placed or tampered plugin cannot run.
    /// </summary>
    public static string? Verify(string directory, string pluginId, byte[] publicKey)
    {
        string path = Path.Combine(directory, FileName);
        // A missing file is reported on its own, before any parsing, so the message says unsigned
        // rather than invalid.
        if (!File.Exists(path)) return "The plugin package is not signed.";

        Content content;
        try { content = Signed.Open<Content>(File.ReadAllText(path), Format, publicKey); }
        catch (SignatureException e) { return $"The signature of the plugin package is not valid ({e.Reason})."; }

        // Case is ignored, so 'Foo' signed and 'foo' requested match; a valid signature of another
        // plugin is still refused.
        if (!string.Equals(content.PluginId, pluginId, StringComparison.OrdinalIgnoreCase))
            return $"The signature is of another plugin ('{content.PluginId}').";

        // The signature file is left out of the actual hashes, the same way the manifest was made.
        var differences = FolderHashes.Differences(content.Files, FolderHashes.Of(directory, FileName));
        // Only the first five differing names go into the message, keeping it short.
        if (differences.Count > 0)
            return $"Files of the plugin package differ from the signed ones: {string.Join(", ", differences.Take(5))}.";

        return null;                // ok
    }

    /// <summary>The manifest itself.</summary>
    public sealed record Content(string PluginId, string Version,
        SortedDictionary<string, string> Files);
}
