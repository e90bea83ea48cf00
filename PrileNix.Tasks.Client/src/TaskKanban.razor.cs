/*
 * Code-behind for a Blazor kanban board that splits task cards into lanes by assignee, by
 * priority, or into one unnamed lane, with each lane showing one column per status. A status
 * change arrives either by dropping the dragged card on a column or by a parsed status value. Both
 * paths go through ChangeAsync, which updates the local card list, posts the new status to the
 * API, then raises OnChanged. The lane mode is bound two ways through Lanes and LanesChanged.
 */
using Microsoft.AspNetCore.Components;
using Syncfusion.Blazor.Buttons;
using Syncfusion.Blazor.Grids;
using PrileNix.Contracts.Client;
using PrileNix.Contracts.Client.Navigation;
using PrileNix.Contracts.Localization;
using PrileNix.Tasks.Contracts;

namespace PrileNix.Tasks.Client;

public partial class TaskKanban
    {
        [Parameter, EditorRequired]
        public IReadOnlyList<TaskCardDto> Cards { get; set; } = [];

        [Parameter]
        public bool ShowNew { get; set; } = true;

        [Parameter]
        public EventCallback OnChanged { get; set; }

        [Parameter]
        public EventCallback OnNew { get; set; }

        [Parameter]
        public TaskBoardLanes Lanes { get; set; }

        [Parameter]
        public EventCallback<TaskBoardLanes> LanesChanged { get; set; }

        // A horizontal band of the board: the cards that share the same lane value.
        private sealed record Lane(string Key, string Title, List<TaskCardDto> Cards);

        // The lanes to render, as bands made of one column per status.
        private IEnumerable<Lane> LaneList() => Lanes switch
        {
            TaskBoardLanes.Assignee => Cards
                .GroupBy(c => c.Task.AssigneeName)
                .OrderBy(g => g.Key, StringComparer.CurrentCultureIgnoreCase)
                .Select(g => new Lane(g.Key, g.Key, g.ToList())),
            TaskBoardLanes.Priority => Cards
                .GroupBy(c => c.Task.Priority)
                .OrderByDescending(g => g.Key)
                .Select(g => new Lane(g.Key.ToString(), L.Enum(g.Key), g.ToList())),
            _ => new[] { new Lane("", "", Cards.ToList()) }
        };

        private async Task LanesChangedAsync(ChangeEventArgs args)
        {
            // A null or unparseable value is ignored, so LanesChanged fires only for a valid lane
            // mode.
            if (Enum.TryParse<TaskBoardLanes>(args.Value?.ToString(), out var lanes))
                await LanesChanged.InvokeAsync(lanes);
        }

        private TaskCardDto? _dragged;
        private (string Lane, WorkTaskStatus Status)? _over;

        private Task DropAsync(WorkTaskStatus status)
        {
            // Drag state is cleared before the change runs, so an ignored or rejected drop leaves
            // no stale card or target behind; a drop with nothing dragged does nothing.
            var card = _dragged;

            _dragged = null;
            _over = null;

            return card is null ? Task.CompletedTask : ChangeAsync(card, status);
        }

        private Task MoveAsync(TaskCardDto card, string? value)
            => Enum.TryParse<WorkTaskStatus>(value, out var status) ? ChangeAsync(card, status) : Task.CompletedTask;

        private async Task ChangeAsync(TaskCardDto card, WorkTaskStatus status)
        {
            // An unchanged status returns before any request, so OnChanged is not raised.
            if (card.Task.Status == status)
                return;

            if (!card.CanChange)
            {
                Notifier.Error(L["Tasks.Board.CannotMove"]);

                return;
            }

            // The card is swapped by id for a copy with the new status before the request, so the
            // board shows the move at once; this local list stands until the parent passes new
            // Cards.
            Cards = [.. Cards.Select(c => c.Task.Id == card.Task.Id ? c with { Task = c.Task with { Status = status } } : c)];

            await TryAsync(() => Api.PostAsync($"api/tasks/{card.Task.Id}/status", new TaskStatusRequest { Status = status }));

            await OnChanged.InvokeAsync();
        }

        private static string? Due(TaskSummaryDto task)
        {
            if (task.DueDate is not { } date)
                return null;

            // Uses culture formats: short date, plus the short time after a space when DueTime is
            // set.
            return date.ToString("d") + (task.DueTime is { } time ? " " + time.ToString("t") : "");
        }

        // A due date that passed — or falls today — while the task is still open is shown
        // in one of the app's own palette colours.
        private static string? DueCss(TaskSummaryDto task)
        {
            if (task.DueDate is not { } date || !WorkTaskStates.IsOpen(task.Status))
                return null;

            // With today's date, a date before it gives app-danger, today gives app-warning-text,
            // and a later date gives null.
            var today = DateOnly.FromDateTime(DateTime.Today);

            return date < today ? "app-danger" : date == today ? "app-warning-text" : null;
        }
    }
