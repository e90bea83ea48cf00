using Microsoft.Extensions.Localization;

using PrileNix.Contracts.Forms;

namespace PrileNix.Contracts.Client.Forms;

/// <summary>
/// Three-tier form text lookup: <c>Labels[uiCulture] ?? Labels[en] ?? first value</c>,
/// falling back to the <c>LabelKey</c> catalog entry, then to the given key.
/// </summary>
public static class FormText
{
    /// <summary>The three-tier pick, for a definition's <c>Labels</c> map.</summary>
    public static string Pick(IStringLocalizer localizer, IReadOnlyDictionary<string, string>? labels,
        string? labelKey, string fallback)
    {
        // A null or empty map falls through to LabelKey. A non-empty map always wins, even when it
        // lacks both the UI language and "en".
        if (labels is { Count: > 0 })
        {
            // Only the two-letter language is compared: under "de-AT" the key "de" matches, while
            // a map key with a region, such as "de-AT", never does.
            string culture = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
            return labels.TryGetValue(culture, out string? text) || labels.TryGetValue("en", out text)
                ? text
                : labels.Values.First();
        }

        // An empty LabelKey counts as absent and gives the fallback, never a lookup of "".
        return string.IsNullOrEmpty(labelKey) ? fallback : localizer[labelKey];
    }

    /// <summary>The pick without a catalog key: labels map first, then <paramref name="code"/>.</summary>
    public static string Pick(IStringLocalizer localizer, IReadOnlyDictionary<string, string>? labels, string code = "")
        => Pick(localizer, labels, null, code);

    /// <summary>Field label: labels map first, then <c>LabelKey</c>, then the field key.</summary>
    public static string Field(IStringLocalizer localizer, FormFieldDto field)
        => Pick(localizer, field.Labels, field.LabelKey, field.Key);

    /// <summary>Section label: labels map first, then <c>LabelKey</c>, then the section key.</summary>
    public static string Section(IStringLocalizer localizer, FormSectionDto section)
        => Pick(localizer, section.Labels, section.LabelKey, section.Key);

    /// <summary>Tab label: labels map first, then <c>LabelKey</c>, then the tab key.</summary>
    public static string Tab(IStringLocalizer localizer, FormTabDto tab)
        => Pick(localizer, tab.Labels, tab.LabelKey, tab.Key);

    /// <summary>List-option label: labels map first, then <c>LabelKey</c>, then the raw value.</summary>
    public static string Option(IStringLocalizer localizer, FormOptionDto option)
        => Pick(localizer, option.Labels, option.LabelKey, option.Value);
}
