using System;
using System.Collections.Generic;

namespace PrileNix.Tasks.Contracts;

// Creation and edit in one request. Priority comes with the full form (4D),
// Links with the task entity card; the lists start empty.
public sealed class SaveTaskRequest
{
    /// <summary>
    /// null! only quiets the compiler; Title stays null until a binder or caller sets it.
    /// </summary>
    public string Title { get; set; } = null!;
    public string? Description { get; set; }
    /// <summary>
    /// Requests that omit Priority, as every form but the full one does, keep Normal.
    /// </summary>
    public WorkTaskPriority Priority { get; set; } = WorkTaskPriority.Normal;

    /// <summary>Free label or null (5B.4).</summary>
    public string? Category { get; set; }

    /// <summary>Color flag (5B.4).</summary>
    public TaskColor Color { get; set; }

    public DateOnly? DueDate { get; set; }
    public TimeOnly? DueTime { get; set; }
    public Guid? AssigneeUserId { get; set; }
    public Guid? AssigneeGroupId { get; set; }
    public List<TaskLinkDto> Links { get; set; } = new List<TaskLinkDto>();
    public List<string> Checklist { get; set; } = new List<string>();
}
