using System.Globalization;
using Microsoft.Extensions.Localization;
using PrileNix.Contracts.Lists;
using PrileNix.Contracts.Settings;

namespace PrileNix.Infrastructure.Lists.Export;

/// <summary>
/// A system-driven xlsx export receipt. This is metadata, so it is rendered from server facts,
/// never supplied by the report that asked for it: the name of the view, which is the list's own
/// identity constant, and an outline of the filter tree with its fields through relation labels
/// and its enumerated values through the same <c>Enum.{value}</c> keys the grid uses.
///
/// The receipt describes the rows that are in the file, so it resolves the filter through
/// <see cref="ListModel.Resolve"/> with the requester's permissions.
/// </summary>
public sealed class ListDescriber
{
    public ListDescriber(IStringLocalizer localizer, ListDataReader reader)
    {
        _localizer = localizer;
        _reader = reader;
    }

    private readonly IStringLocalizer _localizer;
    private readonly ListDataReader _reader;

    /// <summary>
    /// The physical column heading an export writes for a path: the label of the last relation
    /// and the label of the field, joined. It describes the column rather than only the field
    /// because two columns can share a field name and read differently that way — the receipt
    /// says which column a rule reads, so it has to name that column.
    ///
    /// The field is named with its culture's label when the definition carries one, falling back
    /// to English, then to any label, then to its label key or its name.
    /// </summary>
    public string Header(ResolvedListPath path)
    {
        var parts = path.Steps.Select(step => _localizer[step.Relation.LabelKey].Value).ToList();
        var culture = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
        // Labels are keyed by two-letter language, so "de-AT" and "de-DE" both read the "de"
        // label.
        parts.Add(path.Field.Labels is { Count: > 0 } labels
            ? labels.GetValueOrDefault(culture) ?? labels.GetValueOrDefault("en") ?? labels.Values.First()
            : path.Field.LabelKey.Length > 0 ? _localizer[path.Field.LabelKey].Value : path.Field.Name);

        // For example, relation "Customer" with field "Country" gives "Customer › Country".
        return string.Join(" › ", parts);
    }

    /// <summary>
    /// One node as a sentence: the column path, the operator and the value — each in the words the
    /// host offers. Groups recurse; an empty filter is an empty string, which the caller treats the
    /// same as no filter at all.
    /// </summary>
    public string Describe(
        ListModel model,
        ListDefinitionModel list,
        ListFilter? node,
        IReadOnlySet<string> permissions,
        CultureInfo culture,
        bool nested = false)
    {
        if (node is null)
        {
            return "";
        }

        if (node.Children is { Count: > 0 } children)
        {
            // Children that describe to an empty string are dropped, so no stray connector is left
            // behind. A group whose children all come out empty is itself empty.
            var parts = children
                .Select(child => Describe(model, list, child, permissions, culture, nested: true))
                .Where(part => part.Length > 0)
                .ToList();

            // Any other Logic, including null, is joined with the And wording. The "or" match
            // ignores case.
            var connector = string.Equals(node.Logic, "or", StringComparison.OrdinalIgnoreCase)
                ? _localizer["Lists.Export.Or"] : _localizer["Lists.Export.And"];
            var joined = string.Join((string)connector, parts);

            // A NESTED OR must keep its own parentheses: without them the receipt loses the
            // relationship the rule actually applies, and an operator can read a wrong AND/OR
            // meaning from a valid filter.
            return nested && string.Equals(node.Logic, "or", StringComparison.OrdinalIgnoreCase) && parts.Count > 1
                ? "(" + joined + ")"
                : joined;
        }

        // A leaf without a path names no column and describes to nothing, like no filter.
        if (string.IsNullOrEmpty(node.Path))
        {
            return "";
        }

        var path = model.Resolve(list, node.Path, permissions);
        var column = Header(path);

        if (path.Field.Type == ListFieldType.Enum)
        {
            return $"{(path.Field.LabelKey.Length > 0 ? column : path.Field.Name)}: {_localizer["Lists.Export.ChosenRecord"]}";
        }

        // A missing operator reads as equal. Lower-casing lets stored operators match in any
        // casing.
        var op = (node.Operator ?? "equal").ToLowerInvariant();

        if (op == "period")
        {
            return $"{column}: {Period(node.Value, culture)}";
        }

        // Comparing to a null value is written as an emptiness test with no value after it. For
        // example, equal with null reads as "is empty".
        if (node.Value is null && (op is "equal" or "notequal"))
        {
            op = op == "equal" ? "isempty" : "isnotempty";
        }

        // isnull and isnotnull share the wording of isempty and isnotempty, so only the two empty
        // keys are looked up.
        var opLabel = _localizer[$"Lists.Export.Op.{(op is "isnull" ? "isempty" : op is "isnotnull" ? "isnotempty" : op)}"].Value;

        return op is "isnull" or "isnotnull" or "isempty" or "isnotempty"
            ? $"{column} {opLabel}"
            : $"{column} {opLabel} {Value(path.Field, node.Value!, culture)}";
    }

    private string Period(string? rule, CultureInfo culture)
    {
        // A relative rule is written as its label, not as dates.
        if (rule is not null && Periods.Relative.Contains(rule))
        {
            return _localizer[Periods.LabelKey(rule)];
        }

        var range = Periods.Resolve(rule!, default(DateOnly));

        return $"{range.From.ToString("d", culture)} – {range.To.ToString("d", culture)}";
    }

    // A value is written the way the grid shows it: an enumeration as its label, a moment as a
    // user-local date, a flag as yes or no. Anything that does not parse as its kind is written
    // as given.
    private string Value(ListFieldModel field, string value, CultureInfo culture) => field.Type switch
    {
        ListFieldType.Number when decimal.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number)
            => number.ToString("0.############", culture),

        ListFieldType.DateTime when DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var moment)
            => _reader.Local(moment) is var local && local.TimeOfDay == TimeSpan.Zero
                ? local.ToString("d", culture)
                : local.ToString("g", culture),

        ListFieldType.Boolean when bool.TryParse(value, out var flag)
            => _localizer[flag ? "Common.Yes" : "Common.No"],

        _ when field.ValuePrefix is { } prefix
            && _localizer[prefix + value] is { ResourceNotFound: false } found
            => found.Value,

        _ => $"„{value}”"
    };
}
