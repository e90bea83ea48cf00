namespace PrileNix.Tasks.Contracts;

public static class WorkTaskStates
{
    /// <summary>Done and Cancelled close a task; every other status keeps it open.</summary>
    public static bool IsOpen(WorkTaskStatus status) =>
        status is not (WorkTaskStatus.Done or WorkTaskStatus.Cancelled);
}

public static class WorkTaskPriorities
{
    /// <summary>All priorities from Low to Urgent, for pickers.</summary>
    public static readonly IReadOnlyList<WorkTaskPriority> All = Enum.GetValues<WorkTaskPriority>();
}
