namespace PrileNix.Contracts.Lists;

/// <summary>
/// A COMPILED ruleset — the rules of the lists that share a grid, parsed once and then resolved per cell. Compiling
/// up front is what keeps the pass cheap: a page with 300 rendered cells and 12 rules must not re-parse 12
/// conditions 300 times.
/// </summary>
/// <remarks>
/// One ruleset serves every cell of a given grid because it holds the rules of several different columns. A rule whose
/// condition fails to parse is SKIPPED rather than thrown on — the Design page owns surfacing that, and a
/// persisted rule that no longer parses must not take the admin's entire list page down with it.
/// </remarks>
public sealed class ListRuleSet
{
    private readonly List<(ListRule Rule, ListExpression? Expression)> _rules = [];

    /// <summary>
    /// Every dotted path any rule's condition references, plus every rule's own column, de-duplicated
    /// case-insensitively.
    /// </summary>
    public IReadOnlyList<string> Paths { get; private set; } = [];

    private ListRuleSet() { }

    /// <summary>True when no rule survived compilation, so callers can skip the pass (and the wrapper) entirely.</summary>
    public bool IsEmpty => _rules.Count == 0;

    /// <summary>The compiled rules, disabled ones already dropped.</summary>
    public IEnumerable<ListRule> Rules => _rules.Select(r => r.Rule);

    /// <summary>Compiles a ruleset from persisted rules; see the type docs for the drop / never-throw contract.</summary>
    public static ListRuleSet Compile(IEnumerable<ListRule> rules)
    {
        ListRuleSet set = new();

        // A null sequence compiles to an empty set.
        foreach (ListRule rule in rules ?? [])
        {
            if (!rule.Enabled)
                continue;

            if (string.IsNullOrWhiteSpace(rule.Condition))
            {
                // An empty condition MATCHES EVERY ROW — "always highlight this column". Held on a null expression
                // rather than an always-true one so Resolve needs no special case beyond the null-condition one.
                set._rules.Add((rule, null));
                continue;
            }

            // The parse error is discarded, and a rule that fails to parse never reaches Resolve.
            bool parsed = ListExpression.TryParse(rule.Condition, out ListExpression expression, out _);
            if (parsed)
                set._rules.Add((rule, expression));
        }

        set.Paths = [.. set._rules.SelectMany(r => (r.Expression?.Paths ?? []).Concat(r.Rule.Column is null ? Enumerable.Empty<string>() : new[] { r.Rule.Column })).Distinct(StringComparer.OrdinalIgnoreCase)];

        return set;
    }

    /// <summary>
    /// Evaluates every rule defined against <paramref name="column"/> against the ruleset's columns (RULES NOT BOUND
    /// TO THIS COLUMN ARE SKIPPED, NOT EVALUATED AGAINST ITS VALUE)
    /// </summary>
    /// <remarks>
    /// When no rule matched, the result is <see langword="null"/> rather than a result full of Nones, so a caller can
    /// skip the wrapper it would otherwise paint around every single cell.
    /// </remarks>
    public ListRuleResult? Resolve(string column, Func<string, object?> value, DateTime now)
    {
        ListRuleColor? text = null;
        ListRuleColor? background = null;
        ListRuleColor? badge = null;
        bool? bold = null;
        bool? italic = null;
        ListRuleIcon? icon = null;
        ListValueFormat? format = null;
        int? maxLength = null;
        bool matched = false;

        foreach ((ListRule rule, ListExpression? expression) in _rules)
        {
            if (!string.Equals(rule.Column, column, StringComparison.OrdinalIgnoreCase))
                continue;

            if (expression is not null && !expression.IsTrue(value, now))
                continue;

            // This is set before the style check, so a matching rule with no Style and no Format
            // still yields a non-null, all-default result.
            matched = true;

            if (rule.Style is ListRuleStyle style)
            {
                // The first rule to assert a property wins, and later matches only fill slots
                // still null. Default, false and None map to null so they leave the slot open. If
                // rule A sets Text and Bold and rule B sets Text and Italic, Text comes from A and
                // both Bold and Italic end up true.
                text ??= style.Text == ListRuleColor.Default ? null : style.Text;
                background ??= style.Background == ListRuleColor.Default ? null : style.Background;
                bold ??= style.Bold ? true : null;
                italic ??= style.Italic ? true : null;
                badge ??= style.Badge ?? null;
                icon ??= style.Icon == ListRuleIcon.None ? null : style.Icon;
            }

            // Format and MaxLength are taken together from the first rule with a non-default
            // Format, so a MaxLength on a rule whose Format is Default is never used.
            if (format is null && rule.Format != ListValueFormat.Default)
            {
                format = rule.Format;
                maxLength = rule.MaxLength;
            }

            // This is checked after the rule's values are taken, so the stopping rule still
            // contributes its own style and format.
            if (rule.Stop)
                break;
        }

        if (!matched)
            return null;

        return new ListRuleResult(text, background, bold ?? false, italic ?? false, badge, icon ?? ListRuleIcon.None, format ?? ListValueFormat.Default, maxLength ?? null);
    }
}
