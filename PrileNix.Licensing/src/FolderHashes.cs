using System.Security.Cryptography;

namespace PrileNix.Licensing;

/// <summary>The SHA-256 of every file of a folder, named with the /‑separated relative path.</summary>
public static class FolderHashes
{
    /// <param name="directory">The folder.</param>
    /// <param name="signatureFile">The file of the signature itself — left out of the list, so that signing it is possible.</param>
    public static SortedDictionary<string, string> Of(string directory, string signatureFile)
    {
        // Ordinal comparison keeps the key order the same on every machine and culture.
        var files = new SortedDictionary<string, string>(StringComparer.Ordinal);
        foreach (string path in Directory.EnumerateFiles(directory, "*", SearchOption.AllDirectories))
        {
            // Backslashes become '/', so a manifest hashed on Windows matches one hashed
            // elsewhere: 'lib\a.dll' becomes 'lib/a.dll'.
            string rel = Path.GetRelativePath(directory, path).Replace('\\', '/');
            // Only the top-level signature file is skipped; one in a subfolder has the path
            // 'sub/plugin.sig' and is hashed.
            if (rel == signatureFile) continue;
            using FileStream stream = File.OpenRead(path);
            files[rel] = Convert.ToHexStringLower(SHA256.HashData(stream));
        }
        return files;
    }

    /// <summary>The files that differ between the two manifests — missing, extra, or changed.</summary>
    public static List<string> Differences(
        IReadOnlyDictionary<string, string> signed, IReadOnlyDictionary<string, string> actual)
        => signed.Keys.Union(actual.Keys, StringComparer.Ordinal)
            .Where(file => !signed.TryGetValue(file, out var a) || !actual.TryGetValue(file, out var b) || a != b)
            .Order(StringComparer.Ordinal).ToList();
}
