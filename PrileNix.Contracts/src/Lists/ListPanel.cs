using System.Text.Json.Serialization;

namespace PrileNix.Contracts.Lists;

// The personalised filter panel of a list: a set of fields, each holding the values the
// operator picked or typed. The panel defines WHERE; sorting and paging remain the list's.

/// <summary>Limits and path conventions of one grid's personalised panel.</summary>
public static class ListPanel
{
    /// <summary>A path that is not a stored property but a term the list computes for its display.</summary>
    public const string SpecialPrefix = "#";

    /// <summary>At most this many fields on one panel.</summary>
    public const int MaxFields = 20;
    /// <summary>At most this many values on one field.</summary>
    public const int MaxValues = 100;
    /// <summary>A running value of at most this many characters.</summary>
    public const int MaxValueLength = 200;
    /// <summary>A filter set's name of at most this many characters.</summary>
    public const int MaxSetName = 100;
    /// <summary>At most this many filter sets on one grid, own and company's alike.</summary>
    public const int MaxSets = 50;
    /// <summary>At most this many choices offered for one field.</summary>
    public const int MaxChoices = 50;

    /// <summary>The stored path names a term the list computes rather than a database property.</summary>
    public static bool IsSpecial(string path) => path?.StartsWith(SpecialPrefix, StringComparison.Ordinal) == true;
}

/// <summary>The request that stores the panel's position.</summary>
public sealed record SaveListPanelPositionRequest(ListPanelPosition Position);

/// <summary>One field as it appears on the panel: its key, the key of its label and the
/// endpoint its options are fetched from.</summary>
public sealed record ListPanelFilterDto(string Key, string LabelKey, string OptionsEndpoint);

/// <summary>One selectable value of a field — what is stored and what is printed.</summary>
public sealed record ListPanelChoice(string Value, string Text);

/// <summary>What the operator entered on one field: a period, a number range, picked values,
/// a running text or a flag — kept as typed and parsed on the way to the filter.</summary>
public sealed class ListPanelValue
{
    /// <summary>
    /// Several of these may be filled at once, and each filled one becomes its own condition on the
    /// same path.
    /// </summary>
    public string Period { get; set; }
    public string From { get; set; }
    public string To { get; set; }
    public List<string> Values { get; set; }
    public string Text { get; set; }
    public bool? Flag { get; set; }

    /// <summary>Nothing has been entered on the field.</summary>
    [JsonIgnore]
    public bool IsEmpty =>
        string.IsNullOrWhiteSpace(Period) && string.IsNullOrWhiteSpace(From) && string.IsNullOrWhiteSpace(To)
        && (Values == null || Values.Count == 0)
        && string.IsNullOrWhiteSpace(Text)
        && !Flag.HasValue;

    /// <summary>
    /// ToFilter uses this unchanged, including paths starting with "#".
    /// </summary>
    public string Path { get; set; } = "";
}

/// <summary>A filter set — its panel exactly as the operator filled it; company ones are
/// marked, and <c>Values</c> are returned too, so applying a set needs no further round trip.</summary>
public sealed record ListFilterSetDto(Guid Id, string Name, bool Company, IReadOnlyList<ListPanelValue> Values);

/// <summary>The filter sets of a grid, the user's and the company's default, and whether the
/// caller may manage company sets.</summary>
public sealed record ListFilterSetsResponse(
    IReadOnlyList<ListFilterSetDto> Sets,
    Guid? UserDefault,
    Guid? CompanyDefault,
    bool CanSetCompany)
{
    /// <summary>The user's own default when it is among the sets, otherwise the company's
    /// default when it is among the sets, otherwise none.</summary>
    public Guid? Default => UserDefault is { } own && Sets.Any(s => s.Id == own)
        ? own
        : CompanyDefault is { } company && Sets.Any(s => s.Id == company) ? company : null;
}

/// <summary>Save a filter set, own or company's. <c>Id</c> updates an existing set.</summary>
public sealed record SaveListFilterSetRequest(Guid? Id, string Name, bool Company, IReadOnlyList<ListPanelValue> Values);

/// <summary>Set (or clear, with <c>SetId</c> = null) one's own or the company default filter
/// set of a grid.</summary>
public sealed record SetListFilterDefaultRequest(Guid? SetId, bool Company);

/// <summary>Turns the panel's values into one filter: the AND of every field's conditions —
/// a period, a number bound, a values window, a running text or a flag.</summary>
public static class ListPanelFilters
{
    /// <summary>
    /// Conditions come out in input order, and within one value as period, from, to, in, contains,
    /// flag. Two values with the same Path are ANDed rather than merged.
    /// </summary>
    public static ListFilter? ToFilter(IEnumerable<ListPanelValue> values)
    {
        var all = new List<ListFilter>();
        // A null sequence yields null.
        foreach (var value in values ?? [])
        {
            // A blank Path skips the value entirely, whatever was entered on it.
            if (value is null || value.IsEmpty || string.IsNullOrWhiteSpace(value.Path))
                continue;
            var path = value.Path;
            // The period is only trimmed here and passed on as text.
            if (!string.IsNullOrWhiteSpace(value.Period))
                all.Add(new ListFilter { Path = path, Operator = "period", Value = value.Period.Trim() });
            // Number turns a comma into a dot and parses with the invariant culture, so "1,5"
            // gives "1.5". Anything it cannot parse is dropped without error. A value whose only
            // entry is unparseable therefore adds no condition, even though IsEmpty is false.
            var from = Number(value.From);
            // Both bounds are inclusive.
            if (from != null) all.Add(new ListFilter { Path = path, Operator = "greaterthanorequal", Value = from });
            var to = Number(value.To);
            if (to != null) all.Add(new ListFilter { Path = path, Operator = "lessthanorequal", Value = to });
            // Entries are kept as sent, not trimmed, and only exact ordinal duplicates are
            // removed, so "a" and "A" both stay.
            if (value.Values is { Count: > 0 } picked)
                all.Add(new ListFilter { Path = path, Operator = "in", Values = picked.Distinct(StringComparer.Ordinal).ToList() });
            if (!string.IsNullOrWhiteSpace(value.Text))
                all.Add(new ListFilter { Path = path, Operator = "contains", Value = value.Text.Trim() });
            if (value.Flag is { } engaged)
                all.Add(new ListFilter { Path = path, Operator = "equal", Value = engaged ? "true" : "false" });
        }
        // Null means no filter at all. A single condition is returned bare rather than wrapped in
        // an AND group.
        return all.Count switch
        {
            0 => null,
            1 => all[0],
            _ => new ListFilter { Logic = "and", Children = all },
        };
    }

    /// <summary>The invariant decimal form of a number the operator typed, or null when it is none.</summary>
    private static string? Number(string text) =>
        decimal.TryParse(text?.Trim().Replace(',', '.'), System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var number)
            ? number.ToString(System.Globalization.CultureInfo.InvariantCulture)
            : null;
}
