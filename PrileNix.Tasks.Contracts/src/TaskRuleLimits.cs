namespace PrileNix.Tasks.Contracts;

/// <summary>
/// Limits on a task rule: how much of its log is shown, how far back it may run, and how many
/// conditions and actions it may hold.
/// </summary>
public static class TaskRuleLimits
{
    /// <summary>Rows shown in a rule's own history.</summary>
    public const int LogShown = 100;

    /// <summary>How many days back the history reaches.</summary>
    public const int LogDays = 90;

    /// <summary>How far back a rule may be told to run.</summary>
    public const int RunDays = 30;
    /// <summary>
    /// The furthest back a run may be told to reach; RunDays lies inside it.
    /// </summary>
    public const int RunDaysMax = 365;

    /// <summary>Rows shown when estimating what a rule would have done.</summary>
    public const int PreviewShown = 15;

    /// <summary>The most conditions one rule may hold.</summary>
    public const int MaxConditions = 20;

    /// <summary>The longest search text a condition may hold.</summary>
    public const int MaxWords = 500;

    /// <summary>The most actions one rule may hold.</summary>
    public const int MaxActions = 10;
}
