namespace PrileNix.Licensing;

/// <summary>
/// The Release: a signed claim that a folder is a release of our product — the release's
/// information (B30: version, channel, build date, a short release page — stamped inside the
/// signature, one thing to verify) plus the SHA-256 of every file in it.
/// </summary>
public static class ReleaseSignature
{
    public const string FileName = "release.sig";
    /// <summary>The signed info inside (B30): what the release is and the short page for the operator.</summary>
    public const string InfoFileName = "release.json";
    public const string Format = "prilenix-release/1";

    /// <summary>
    /// Verifies a release folder: its signature and, for every file, its SHA-256.
    /// Returns the signed content; throws <see cref="SignatureException"/> (reason "unsigned"
    /// when there is no signature at all).
    /// </summary>
    public static Content Verify(string directory, byte[] publicKey)
    {
        string path = Path.Combine(directory, FileName);
        // Reason 'unsigned' lets callers tell an unsigned folder from a tampered one.
        if (!File.Exists(path)) throw new SignatureException("unsigned");
        // The hashes below are compared only against a manifest whose signature has already held.
        Content content = Signed.Open<Content>(File.ReadAllText(path), Format, publicKey);
        // Only release.sig is left out; any release.json in the folder is compared like every
        // other file.
        var differences = FolderHashes.Differences(content.Files, FolderHashes.Of(directory, FileName));
        if (differences.Count > 0)                             // missing, extra, or changed
            throw new SignatureException("files: " + string.Join(", ", differences.Take(5)));
        return content;
    }

    /// <summary>A non-throwing read of a directory's release signature — a missing or
    /// invalid signature is simply unknown.</summary>
    public static Content? ReadInstalled(string directory, byte[] publicKey)
    {
        string path = Path.Combine(directory, FileName);
        // File hashes are not checked here, so a folder whose files changed still returns its
        // signed content.
        try { return File.Exists(path) ? Signed.Open<Content>(File.ReadAllText(path), Format, publicKey) : null; }
        catch (SignatureException) { return null; }
    }

    /// <summary>The signed content actually stored here: the release's information (B30) and the hashes.</summary>
    public sealed record Content(ReleaseInfo Release, SortedDictionary<string, string> Files);
}
