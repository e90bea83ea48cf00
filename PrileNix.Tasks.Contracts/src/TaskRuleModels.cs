namespace PrileNix.Tasks.Contracts;

/// <summary>What a mail did to the rule. <see cref="Appended"/> is a mail added onto an existing task
/// instead of creating a new one.</summary>
public enum TaskRuleOutcome
{
    /// <summary>
    /// Members take their numbers from their order, so reordering changes what stored values mean.
    /// </summary>
    Created,
    Appended,
    Skipped
}

/// <summary>How a field is read. Word matching only — there is no pattern kind.</summary>
public enum TaskConditionOperator
{
    Contains,
    NotContains,
    Empty,
    NotEmpty
}
