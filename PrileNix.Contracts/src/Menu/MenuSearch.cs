using System.Globalization;
using System.Text;

namespace PrileNix.Contracts.Menu;

/// <summary>Matching the menu entries to the searched words.</summary>
public static class MenuSearch {
    /// <summary>Every word of the query has to be in one of the names of the entry.</summary>
    public static bool Matches(string? text, params string[] names) {
        // A null or blank query gives no words and matches every entry.
        string[] keys = Fold(text).Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (keys.Length == 0) {
            return true;
        }
        string searched = Fold(string.Join(' ', names));
        return keys.All(w => searched.Contains(w, StringComparison.Ordinal));
    }

    /// <summary>Lower case without diacritics: "żółw" matches "Zolw", and "l" matches "Ł".</summary>
    private static string Fold(string? text) {
        var folded = new StringBuilder();
        // Lower-casing first makes "Ł" into "ł", which is replaced by hand because FormD does not
        // split it into a letter and a mark.
        string source = (text ?? "").ToLowerInvariant().Replace('ł', 'l').Normalize(NormalizationForm.FormD);
        foreach (char c in source) {
            // Drops the marks split off by FormD, so "ó" becomes "o".
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark) {
                folded.Append(c);
            }
        }
        return folded.ToString();
    }
}
