namespace PrileNix.Contracts.Lists;

/// <summary>
/// One conditional-formatting rule, pinned to ONE column. This is the shape persisted under
/// <c>AppListState.Rules</c> — deliberately flat (Column + Condition + Style + Format) rather than a generic
/// selector/declare/priority triple, because the admin grids are column-oriented: a rule's home is always a
/// column, and priority is just a property of the column's ordered rule list (first match wins, <see cref="Stop"/>
/// halts it).
/// </summary>
/// <param name="Column">The dotted record path this rule belongs to (<c>Variables.Code</c>, <c>createdOn</c>, ...),
/// in the same casing the compiled Radzen column uses.</param>
/// <param name="Condition">An <c>EntityCondition</c> source (<c>Variables.Code contains 'TR'</c>); empty matches every row.</param>
/// <param name="Style">The treatment painted on a match; also used for the totals pass.</param>
/// <param name="Format">A whole-value transformation — when set it REPLACES the column's own Display rather than
/// augmenting it.</param>
/// <param name="MaxLength">Optional ceiling applied BEFORE <see cref="Format"/>, for "first 5 digits of a 20-digit value".</param>
/// <param name="Enabled">A disabled rule is kept on purpose (so a previewed rule does not evaporate on close) and skipped at runtime.</param>
/// <param name="Stop">Halt the column's rule list at this rule. Declaration order decides priority, NOT rule kind.</param>
/// <param name="Key">Stable identity for diffs and analytics (a Design selection, a rule template's bundled rules);
/// null means "address me by position", which is how the pre-seeded gallery rules are addressed.</param>
public sealed record ListRule(
    string Column,
    string Condition,
    ListRuleStyle? Style = null,
    ListValueFormat Format = ListValueFormat.Default,
    int? MaxLength = null,
    bool Enabled = true,
    bool Stop = false,
    string? Key = null);

/// <summary>
/// What a ruleset produced for ONE cell (or one column's total), already flattened to the first match's values per
/// property. Every "nothing asserted it" slot is a null / false / <see cref="ListRuleIcon.None"/> / <see cref="ListValueFormat.Default"/>
/// so a renderer can treat "no rule matched" and "a rule matched with no opinion on this property" identically.
/// </summary>
public sealed record ListRuleResult(
    ListRuleColor? Text,
    ListRuleColor? Background,
    bool Bold,
    bool Italic,
    ListRuleColor? Badge,
    ListRuleIcon Icon,
    ListValueFormat Format,
    int? MaxLength);
