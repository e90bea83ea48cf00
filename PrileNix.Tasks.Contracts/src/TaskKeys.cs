namespace PrileNix.Tasks.Contracts;

/// <summary>
/// Keys for the tasks module — the contract every other module reads it by.
/// </summary>
public static class TasksKeys
{
    /// <summary>
    /// Other modules read these strings, so renaming one breaks their lookups.
    /// </summary>
    public const string Entity = "tasks.task";

    public const string List = "tasks.all";
    public const string AssignedTemplate = "tasks.assigned";
    public const string CommentTemplate = "tasks.comment";

    public const string DueTemplate = "tasks.due";

    /// <summary>
    /// Holds the same text as DueTemplate; one names a job, the other a template.
    /// </summary>
    public const string DueJob = "tasks.due";

    public const string CustomerTab = "tasks";
    public const string Widget = "tasks.mine";
}

/// <summary>The general-notice source this module writes.</summary>
public static class TasksNotices
{
    public const string Source = "tasks";
}
