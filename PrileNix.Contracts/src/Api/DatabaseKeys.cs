// Nazwy firmowych baz — czysta logika, bez dostępu do serwera, więc można je
// sprawdzać wszędzie.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace PrileNix.Contracts.Api;

/// <summary>
/// Proponowane nazwy baz firm: slug z nazwy firmy, przycięty do limitu, z kolejnym
/// numerem, gdy nazwa jest już zajęta.
/// </summary>
public static class DatabaseKeys
{
    /// <summary>Sufiks bazy testowej obok bazy firmy.</summary>
    public const string TestSuffix = "-test";

    /// <summary>
    /// Limit długości proponowanej nazwy bazy.
    /// </summary>
    public const int MaxSuggestedLength = 27;

    /// <summary>
    /// Proponuje nazwę bazy firmy: slug z nazwy, przycięty do limitu; gdy jest zajęty
    /// (także jako baza testowa lub nazwa na serwerze), dokleja się kolejny numer.
    /// Pusty slug daje losową nazwę „db-…”.
    /// </summary>
    public static string Suggest(string name, IEnumerable<(string Key, string Server)> existing)
    {
        // Read once because the pairs are scanned twice; keys and server names compare
        // case-insensitively.
        var pairs = existing.ToList();
        var keys = pairs.Select(d => d.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var servers = pairs.Select(d => d.Server).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // A key is taken if it exists, if its test twin exists, if it ends in "-test" and its base
        // exists, or if its server name is used, since '-' and '_' map alike.
        bool Free(string key) => !keys.Contains(key)
            && !keys.Contains(key + TestSuffix)
            && !(key.EndsWith(TestSuffix, StringComparison.Ordinal)
                && keys.Contains(key[..^TestSuffix.Length]))
            && !servers.Contains(ServerName(key));

        var slug = Slug(name ?? "");
        if (slug.Length == 0)
        {
            string suffix;
            // Three random bytes give six hex digits, so names have nine characters; drawn again
            // until free.
            do { suffix = "db-" + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(3)); }
            while (!Free(suffix));
            return suffix;
        }

        var key = Cut(slug, MaxSuggestedLength);
        for (var n = 2; !Free(key); n++)
        {
            var tail = "-" + n.ToString(CultureInfo.InvariantCulture);
            // The number replaces the slug's end to keep the limit: a 27-character slug with n = 2
            // gives 25 characters plus "-2".
            key = Cut(slug, MaxSuggestedLength - tail.Length) + tail;
        }
        return key;
    }

    /// <summary>
    /// Nazwa bazy na serwerze dla danego klucza.
    /// </summary>
    public static string ServerName(string key) => "prilenix_" + key.Replace('-', '_');

    /// <summary>
    /// Dashes left at the cut are trimmed, so the result can be shorter than length and never ends
    /// in a dash before a number.
    /// </summary>
    private static string Cut(string slug, int length) => slug.Length <= length
        ? slug
        : slug[..length].TrimEnd('-');

    /// <summary>
    /// Slug nazwy: małe litery i cyfry ASCII bez znaków diakrytycznych, pozostałe znaki
    /// zamienione na pojedyncze myślniki.
    /// </summary>
    private static string Slug(string name)
    {
        var builder = new StringBuilder();
        // Lowercase first so 'Ł' becomes 'ł', which FormD does not split; other accented letters
        // split into letter and mark.
        var decomposed = name.ToLowerInvariant().Replace('ł', 'l').Normalize(NormalizationForm.FormD);
        foreach (var charera in decomposed)
        {
            if (char.IsAsciiLetterLower(charera) || char.IsAsciiDigit(charera))
            {
                builder.Append(charera);
            }
            else if (CharUnicodeInfo.GetUnicodeCategory(charera) != UnicodeCategory.NonSpacingMark
                && builder.Length > 0 && builder[^1] != '-')
            {
                builder.Append('-');
            }
        }
        // Can yield an empty string, which Suggest handles.
        return builder.ToString().Trim('-');
    }
}
