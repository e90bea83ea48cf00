namespace PrileNix.Contracts.Forms;

/// <summary>
/// One field lifted out of the form and shown on the document row itself, so a
/// cashier can see or change the country without opening anything.
///
/// <see cref="Editable"/> decides which copy of the form carries the field, because
/// a pinned field only earns its place on the row if it is worth a click:
///   - <b>Editable</b> fields live on the edit form, where they save with it.
///   - <b>Read-only</b> fields live on the view form. Editing either would strand
///     data that can only change by reopening the whole form.
///
/// Read-only is the default because that is what a form builder reaches for first —
/// the country someone did not pick at refund and that the form cannot change.
/// </summary>
public sealed record PinnedField(string Key, bool Editable = false);

/// <summary>
/// What a list variant puts on its rows.
///
/// Placement lives on the <i>variant</i> and not on the view form, because it is a
/// question the operator answers per list — "on Refunds I want the country, on
/// Transactions I want the supplier" — while the form itself is the same form. A rule
/// belongs where the condition does, and the condition here is which list you are on.
/// </summary>
public sealed record PinnedFields(
    PinnedPlacement Placement,
    IReadOnlyList<PinnedField> Fields)
{
    /// <summary>
    /// The record does not enforce this limit itself, so a list of nine fields constructs without
    /// error.
    /// </summary>
    public const int MaxFields = 8;
}
