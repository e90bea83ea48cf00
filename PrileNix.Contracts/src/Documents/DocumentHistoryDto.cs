/*
 * Describes one document history entry, optionally with each changed field's before and after
 * values.
 */
namespace PrileNix.Contracts.Documents;

public sealed record DocumentFieldChange(string Field, string? Before, string? After);

public sealed record DocumentHistoryEntryDto(
    Guid Id,
    string Action,
    DateTimeOffset At,
    string? UserName,
    string Number,
    string? Note,
    IReadOnlyList<DocumentFieldChange>? Changes);
