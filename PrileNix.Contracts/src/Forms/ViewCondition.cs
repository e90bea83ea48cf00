namespace PrileNix.Contracts.Forms;

/// <summary>
/// One test against a single field's current value. View rules combine a few of
/// these with AND — "region is SE AND the buyer is not a refund".
///
/// It sits in Contracts because the designer previews it live in the browser and
/// the server evaluates it to decide which fields to hand the cashier. Two copies
/// (C# and JS) disagreeing about whether a field is visible is how an operator
/// ends up signing off a form the cashier cannot see every other Wednesday.
///
/// It deliberately knows nothing about where the value came from. It is given the
/// value as text and compares text. Form keys are opaque here — the same reason
/// <see cref="FormFieldDto.Source"/> is a string.
/// </summary>
public sealed record ViewCondition(
    string FieldKey,
    ConditionOperator Operator = ConditionOperator.Equals,
    string? Value = null)
{
    /// <summary>
    /// Upper bound on the length of Value. IsMet does not check it, so a longer Value still
    /// compares normally.
    /// </summary>
    public const int MaxValueLength = 200;

    /// <summary>
    /// Whether <paramref name="current"/> satisfies this condition. "Current" means
    /// what the cashier has typed right now, not what was saved — which is what
    /// makes a rule react while they are still filling the form in.
    ///
    /// The comparison is case-blind. "Swe" and "SWE" are the same answer, and a
    /// cashier should not lose a field because of how their Windows caps lock was set.
    /// </summary>
    public bool IsMet(string? current)
    {
        // Null, empty and whitespace-only input all become empty text. So Empty is met by null or
        // "  ", and NotEmpty by neither.
        var text = current?.Trim() ?? "";

        // Equals and any undefined operator value fall to the last arm. A null Value compares as
        // empty, so Equals with no Value acts like Empty.
        return Operator switch
        {
            ConditionOperator.Empty => text.Length == 0,
            ConditionOperator.NotEmpty => text.Length > 0,
            ConditionOperator.NotEquals => !string.Equals(text, Value?.Trim() ?? "", StringComparison.OrdinalIgnoreCase),
            _ => string.Equals(text, Value?.Trim() ?? "", StringComparison.OrdinalIgnoreCase)
        };
    }
}
