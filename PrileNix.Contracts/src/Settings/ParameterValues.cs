using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using PrileNix.Contracts.Forms;

namespace PrileNix.Contracts.Settings;

/// <summary>Parameter values as the API hands them over: strings, whatever the control
/// produced. A value that does not fit its definition falls back to the definition's
/// default, which keeps a settings screen usable even after a parameter's type changes.</summary>
public static class ParameterValues
{
    /// <summary>Values keyed by their Key, one entry per definition.</summary>
    public static Dictionary<string, string> Normalize(
        IEnumerable<ParameterDefinitionDto> definitions,
        IReadOnlyDictionary<string, string>? values)
    {
        // Keys compare ordinally, so "Key" and "key" are different parameters.
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var definition in definitions)
        {
            // A missing key and a null value both become null here. Null fails IsValid, so the
            // default is stored in either case.
            var raw = values is not null && values.TryGetValue(definition.Key, out var value)
                ? value?.Trim()
                : null;
            // The trimmed value is kept only when it validates. Otherwise the definition's default
            // is stored, and that default may itself be null.
            result[definition.Key] = IsValid(definition, raw) ? raw! : definition.DefaultValue!;
        }
        return result;
    }

    /// <summary>True when <paramref name="value"/> can be used for this parameter.
    /// Numbers and booleans have to parse, a period has to be a known rule or an explicit
    /// range, and a choice has to be one of its options when it has any. Text has no
    /// catalogue; its only constraint is that it fits.</summary>
    public static bool IsValid(ParameterDefinitionDto definition, string? value)
    {
        // Blank input fails for every type, so an emptied field always falls back to its default.
        if (string.IsNullOrEmpty(value))
            return false;

        // Select values compare case-sensitively. Any other type, including text, only has to be
        // 500 characters or fewer.
        return definition.Type switch
        {
            ParameterType.Number =>
                decimal.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out _),
            ParameterType.Boolean =>
                bool.TryParse(value, out _),
            ParameterType.DateRange =>
                Periods.TryParse(value, out _),
            ParameterType.Select =>
                definition.Options is not { Count: > 0 }
                || definition.Options.Any(o => o.Value == value),
            _ => value.Length <= 500,
        };
    }
}
