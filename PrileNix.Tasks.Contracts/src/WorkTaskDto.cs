namespace PrileNix.Tasks.Contracts;

/// <summary>
/// Members run from 0 for Low to 3 for Urgent, in rising urgency.
/// </summary>
public enum WorkTaskPriority { Low, Normal, High, Urgent }

/// <summary>
/// The workflow state of a task:
/// <c>New</c> → <c>InProgress</c> → <c>Done</c> | <c>Cancelled</c>, with <c>OnHold</c> and
/// <c>WaitingForCustomer</c> as the two reasons a task is not moving.
/// </summary>
public enum WorkTaskStatus { New, InProgress, OnHold, WaitingForCustomer, Done, Cancelled }

/// <summary>The color a task is marked with.</summary>
public enum TaskColor { None, Red, Orange, Yellow, Green, Blue, Purple, Gray }

/// <summary>How the board divides the work. <c>None</c> is one pile; the next two are lanes across it.</summary>
public enum TaskBoardLanes { None, Assignee, Priority }

/// <summary>What a history entry recorded, by kind rather than by string, so a client can tell one
/// from another without parsing words.</summary>
public enum TaskEntryKind
{
    /// <summary>
    /// New kinds belong at the end: a kind inserted earlier shifts the numbers of every kind after
    /// it, and recorded entries would read as other kinds.
    /// </summary>
    Created,
    HandedOver,
    Taken,
    Returned,
    StatusChanged,
    DueChanged,
    PriorityChanged,
    /// <summary>The title or the description of a task was edited.</summary>
    Edited,
    Commented,
    LinkAdded,
    ChecklistAdded,
    ChecklistChecked,
    ChecklistUnchecked,
    /// <summary>A rule folded another mail into an open task, instead of creating a second one.</summary>
    MailAppended,
    /// <summary>The task was picked up again.</summary>
    Reopened,
    /// <summary>The color changed.</summary>
    ColorChanged
}

public enum TaskScope { Assigned, Ordered }
