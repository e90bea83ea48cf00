namespace PrileNix.Tasks.Contracts;

/// <summary>One place a rule can begin: its key, the words a user reads, and the fields the
/// conditions may name.</summary>
public sealed record TaskRuleSourceDto(
    string Key,
    string TitleKey,
    IReadOnlyList<string> FieldKeys)
{
    public IReadOnlyList<TaskRuleActionDefinitionDto> Actions { get; init; } = [];
    /// <summary>
    /// False unless set, so a source runs on past mail only when it says so.
    /// </summary>
    public bool CanRunOnPast { get; init; }
}
