using PrileNix.Domain;
using PrileNix.Tasks.Contracts;

namespace PrileNix.Tasks.Server.Domain;

/// <summary>The task aggregate: status lifecycle, assignment to a user or a group, links to
/// other records, a checklist and a thread of entries.</summary>
public sealed class WorkTask : AggregateRoot
{
    public string Title { get; set; } = "";
    public WorkTaskPriority Priority { get; set; } = WorkTaskPriority.Normal;

    /// <summary>Exactly one of the two assignees is set: a person (<see cref="AssigneeUserId"/>)
    /// or a whole group (<see cref="AssigneeGroupId"/>).</summary>
    public string AssigneeName { get; private set; } = "";
    public Guid? AssigneeUserId { get; private set; }       // who it is for, if one person
    public Guid? AssigneeGroupId { get; private set; }      // …or which group it is for
    public string AuthorName { get; private set; } = "";
    public Guid? AuthorId { get; private set; }

    public List<TaskLink> Links { get; private set; } = new();
    public List<TaskChecklistItem> Checklist { get; private set; } = new();
    public List<TaskEntry> Entries { get; private set; } = new();

    public DateTimeOffset CreatedAt { get; private set; }
    public DateTimeOffset UpdatedAt { get; set; }
    public DateTimeOffset? ClosedAt { get; private set; }

    /// <summary>Optional categorisation; never required.</summary>
    public string? Category { get; set; }

    /// <summary>Optional colour for the task; never required.</summary>
    public TaskColor Color { get; set; }

    // ── deadlines and notices ──────────────────────────────────────────────
    /// <summary>When it falls due, as a wall-clock date and time.</summary>
    public DateOnly? DueDate { get; set; }
    public TimeOnly? DueTime { get; set; }

    /// <summary>The thread key of a task a rule created. Null for manual tasks.</summary>
    public string? ThreadKey { get; set; }

    /// <summary>The rule that created the task, if any.</summary>
    public Guid? RuleId { get; set; }

    /// <summary>Whether the task has been seen by the person it is for.</summary>
    public bool SeenByAssignee { get; set; }

    /// <summary>The day a due notice was sent for, so it is not sent twice.</summary>
    public DateOnly? DueNoticeOn { get; set; }

    public WorkTaskStatus Status { get; private set; }
    public bool IsOpen => WorkTaskStates.IsOpen(Status);

    /// <summary>
    /// Used by EF when materialising rows.
    /// </summary>
    private WorkTask() { }

    public WorkTask(string title, Guid? authorId, string authorName, DateTimeOffset now)
    {
        Title = title;
        AuthorId = authorId;
        AuthorName = authorName;
        CreatedAt = now;
        UpdatedAt = now;
    }

    public string? Description { get; set; }

    /// <summary>Reassign: exactly one of a person or a group. The task counts as seen when the
    /// actor assigns it to themselves; otherwise the assigned event is raised.</summary>
    public void Assign(Guid? userId, Guid? groupId, string name, Guid? actorId, string by)
    {
        // Reads as (userId is null) == (groupId is null), so it throws when both are null or both
        // are set.
        if (userId is null == groupId is null)
            throw new PrileNix.Domain.DomainException("task_one_assignee");
        AssigneeUserId = userId;
        AssigneeGroupId = groupId;
        AssigneeName = name;
        // Only a single-user assignment to the actor counts as seen. A group assignment never
        // does, and every reassignment resets the flag.
        SeenByAssignee = userId is not null && userId == actorId;
        if (!SeenByAssignee)
            Raise(new TaskAssignedEvent(Id, Title, userId, groupId, actorId, by));
    }

    /// <summary>Sets the status; returns true when the task just reopened.</summary>
    public bool SetStatus(WorkTaskStatus status, DateTimeOffset now)
    {
        // Must be computed before Status changes. Afterwards the old state is gone and this would
        // always be false.
        bool reopened = !IsOpen && WorkTaskStates.IsOpen(status);
        Status = status;
        // Reopening clears ClosedAt. Moving from one closed status to another overwrites it with
        // the new time.
        ClosedAt = WorkTaskStates.IsOpen(status) ? null : now;
        UpdatedAt = now;
        return reopened;
    }

    /// <summary>Adds an entry to the thread.</summary>
    public TaskEntry Log(TaskEntryKind kind, Guid? userId, string userName, DateTimeOffset at,
        string? text = null, string? from = null, string? to = null)
    {
        // Copies Id into TaskId, so Id must already be set. For example, a 4500-character text is
        // stored as its first 4000 characters.
        var entry = new TaskEntry
        {
            TaskId = Id, At = at, UserId = userId, UserName = userName, Kind = kind,
            Text = Clip(text, 4000), From = Clip(from, 300), To = Clip(to, 300),
        };
        Entries.Add(entry);
        UpdatedAt = at;
        return entry;
    }

    /// <summary>Adds a link unless the same target is linked already — false then.</summary>
    public bool AddLink(string kind, Guid targetId, string label)
    {
        // Checks only the Links already loaded, comparing kind with ordinal, case-sensitive
        // equality. The unique index on task, kind and target is the database-side check.
        if (Links.Any(l => l.Kind == kind && l.TargetId == targetId)) return false;
        // A null label clips to null and is stored as "".
        Links.Add(new TaskLink { TaskId = Id, Kind = kind, TargetId = targetId, Label = Clip(label, 300) ?? "" });
        return true;
    }

    /// <summary>
    /// Counts UTF-16 chars. A 300-char limit keeps a 300-char string whole and cuts a 301-char one
    /// to 300.
    /// </summary>
    private static string? Clip(string? text, int length) =>
        text is null ? null : (text.Length <= length ? text : text[..length]);
}

/// <summary>A link from a task to another record, stored as target id + label (no foreign key).</summary>
public sealed class TaskLink
{
    /// <summary>
    /// Set at construction, so a link has its id before it is saved.
    /// </summary>
    public Guid Id { get; set; } = Guid.CreateVersion7();
    public Guid TaskId { get; set; }
    public string Kind { get; set; } = "";
    public Guid TargetId { get; set; }
    public string Label { get; set; } = "";
}

/// <summary>An item of the task's checklist — ordered, toggleable.</summary>
public sealed class TaskChecklistItem
{
    public Guid Id { get; set; } = Guid.CreateVersion7();
    public Guid TaskId { get; set; }
    public string Text { get; set; } = "";
    public bool Done { get; set; }
    public int Position { get; set; }
}

/// <summary>An entry in the task's thread.</summary>
public sealed class TaskEntry
{
    public Guid Id { get; set; } = Guid.CreateVersion7();
    public Guid TaskId { get; set; }
    public DateTimeOffset At { get; set; }
    public Guid? UserId { get; set; }
    public string UserName { get; set; } = "";
    public TaskEntryKind Kind { get; set; }
    public string? Text { get; set; }
    public string? From { get; set; }
    public string? To { get; set; }
}
