using System.Text.RegularExpressions;

namespace PrileNix.Contracts.Api;

/// <summary>
/// Publiczne pliki — adresy i nazwy plików dostępnych bez zalogowania. Ich nazwy to
/// skróty zawartości.
/// </summary>
public static partial class PublicFiles
{
    /// <summary>Adres pliku względem serwera.</summary>
    public static string Url(string name) => "api/files/public/" + name;

    /// <summary>
    /// Czy to poprawna nazwa pliku publicznego: 64 znaki szesnastkowe, kropka i dozwolone
    /// rozszerzenie. Bez ukośników nie da się wyjść poza katalog.
    /// </summary>
    public static bool IsName(string? name) => name is not null && NamePattern().IsMatch(name);

    /// <summary>
    /// Lowercase hex only and anchored at both ends, so uppercase digits, paths or extra extensions
    /// never match; 64 digits hold 32 bytes.
    /// </summary>
    [GeneratedRegex("^[0-9a-f]{64}\\.(webp|png|jpg|pdf|bin)$")]
    private static partial Regex NamePattern();
}
