/*
 * Runs a modal form that both creates and edits tasks. OpenNew or OpenEdit must be called first:
 * each replaces the model, resets the assignee and checklist fields, sets _id and shows the
 * dialog. On submit, SaveAsync copies the assignee and checklist fields into the model, then sends
 * a PUT when _id is set and a POST otherwise. Only a successful save closes the dialog and raises
 * OnSaved; after a failure the form stays open with its input.
 */
using Microsoft.AspNetCore.Components;
using Syncfusion.Blazor.Buttons;
using Syncfusion.Blazor.DropDowns;
using Syncfusion.Blazor.Inputs;
using Syncfusion.Blazor.Popups;
using PrileNix.Contracts.Api;
using PrileNix.Contracts.Client;
using PrileNix.Tasks.Contracts;

namespace PrileNix.Tasks.Client;

/// <summary>
/// Create / edit task modal. Can be opened with links, title and description already pre-filled.
/// </summary>
public partial class TaskDialog : PluginComponentBase
{
    private bool _open;
    private bool _busy;
    /// <summary>
    /// Null means create mode; a value means the existing task to update.
    /// </summary>
    private Guid? _id;
    /// <summary>
    /// Combined picker key for a user or group, split back into two ids on save.
    /// </summary>
    private string? _assignee;
    /// <summary>
    /// Raw multi-line checklist text; each non-blank line becomes one checklist item.
    /// </summary>
    private string? _checklist;
    private SaveTaskRequest _model = new SaveTaskRequest();

    /// <summary>Raised with the new task id after a successful save.</summary>
    [Parameter]
    public EventCallback<Guid> OnSaved { get; set; }

    /// <summary>Opens the dialog for a new task.</summary>
    public void OpenNew(IEnumerable<TaskLinkDto>? links = null, string? title = null, string? description = null)
    {
        _id = null;
        // Links are copied into a new list, and an empty list is used when none are given.
        _model = new SaveTaskRequest { Links = links?.ToList() ?? new List<TaskLinkDto>(), Title = title, Description = description };
        _assignee = null;
        _checklist = null;
        _open = true;
        StateHasChanged();
    }

    /// <summary>Opens the dialog for an existing task.</summary>
    public void OpenEdit(TaskSummaryDto task, string? description)
    {
        _id = task.Id;
        _model = new SaveTaskRequest
        {
            Title = task.Title,
            Description = description,
            Category = task.Category,
            Priority = task.Priority,
            Color = task.Color,
            DueDate = task.DueDate,
            DueTime = task.DueTime
        };
        // With no user or group assigned, the key stays null so that no assignee is selected.
        _assignee = task.AssigneeUserId is null && task.AssigneeGroupId is null
            ? null : TaskAssigneePicker.Key(new TaskAssigneeDto(task.AssigneeUserId, task.AssigneeGroupId, null));
        _checklist = null;
        _open = true;
        StateHasChanged();
    }

    private Task SubmitAsync() => SaveAsync();

    private async Task SaveAsync()
    {
        (_model.AssigneeUserId, _model.AssigneeGroupId) = TaskAssigneePicker.Parse(_assignee);
        // Each line is trimmed and blank lines are dropped, so "Buy milk\n\n  Call \n" gives ["Buy
        // milk", "Call"]; null text gives an empty list.
        _model.Checklist = (_checklist ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();

        _busy = true;
        try
        {
            if (_id is { } id)
            {
                bool saved = await TryAsync(() => Api.PutAsync($"api/tasks/{id}", _model), "Common.Saved");
                if (saved)
                {
                    _open = false;
                    await OnSaved.InvokeAsync(id);
                }
                // Returning here keeps an edit from also being posted as a new task.
                return;
            }

            CreatedResponse? created = null;
            // The lambda stores the response in created, so the id is read after TryAsync
            // finishes.
            bool ok = await TryAsync(async () => created = await Api.PostAsync<CreatedResponse>("api/tasks", _model), "Tasks.Created");
            if (ok && created is not null)
            {
                _open = false;
                await OnSaved.InvokeAsync(created.Id);
            }
        }
        finally
        {
            // Runs even when a call throws, so _busy is reset on every path.
            _busy = false;
        }
    }
}
