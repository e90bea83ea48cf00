/*
 * Serves the task tracker's reads and edits over an EF Core context, filtering by what the calling
 * TaskActor may see or change. Read methods build no-tracking queries, keep at most ListLimit
 * rows, and map entities to DTOs through Summary and Detail. Writes run inside
 * unitOfWork.ExecuteAsync: CreateAsync calls it directly, and every other edit goes through
 * ChangeAsync. ChangeAsync loads the task, checks permission, applies one mutation with a single
 * clock timestamp, then registers any history entries that mutation logged. Assignees are resolved
 * against the user directory by AssigneeAsync, and assignment changes and comments raise
 * TaskNotifications.
 */
using System.Globalization;

using Microsoft.EntityFrameworkCore;

using PrileNix.Contracts.Server;
using PrileNix.Domain;
using PrileNix.Tasks.Contracts;
using PrileNix.Tasks.Server.Domain;
using PrileNix.Tasks.Server.Infrastructure;

namespace PrileNix.Tasks.Server.Application;

public sealed class TaskService(TasksDbContext db, IUnitOfWork unitOfWork, IUserDirectory directory, TaskNotifications notifications, TimeProvider clock)
{
	/// <summary>
	/// Caps every list query after ordering, so rows past the 500th under each method's sort order
	/// are dropped without notice.
	/// </summary>
	public const int ListLimit = 500;

	/// <summary>
	/// The Ordered scope returns tasks the actor authored. Any other scope returns tasks assigned
	/// to the actor directly or to one of the actor's groups. When closed is false, Done and
	/// Cancelled tasks are left out.
	/// </summary>
	public async Task<IReadOnlyList<TaskSummaryDto>> MineAsync(TaskActor actor, TaskScope scope, bool closed, CancellationToken cancellationToken)
	{
		// The groups are copied to a List so EF can translate Contains into an SQL IN over the
		// group ids.
		var groups = actor.Groups.ToList();
		var query = db.Tasks.AsNoTracking();
		query = scope == TaskScope.Ordered
			? query.Where(t => t.AuthorId == actor.UserId)
			: query.Where(t => t.AssigneeUserId == actor.UserId || (t.AssigneeGroupId != null && groups.Contains(t.AssigneeGroupId.Value)));
		if (!closed)
		{
			query = query.Where(t => t.Status != WorkTaskStatus.Done && t.Status != WorkTaskStatus.Cancelled);
		}

		// Ordering by DueDate == null puts false before true, so dated tasks come first, earliest
		// due first, and undated tasks come last. Ties are broken newest-created first.
		var page = await query.OrderBy(t => t.DueDate == null).ThenBy(t => t.DueDate).ThenByDescending(t => t.CreatedAt).Take(ListLimit).ToListAsync(cancellationToken);
		return page.Select(Summary).ToList();
	}

	/// <summary>
	/// Asking for all tasks needs ViewAll or Manage, otherwise ForbiddenException. Without all, the
	/// same Ordered/assigned scoping as MineAsync applies.
	/// </summary>
	public async Task<IReadOnlyList<TaskCardDto>> BoardAsync(TaskActor actor, TaskScope scope, bool all, CancellationToken cancellationToken)
	{
		if (all && !actor.ViewAll && !actor.Manage)
		{
			throw new ForbiddenException();
		}

		// доска: открытые плюс закрытые за две недели
		var since = clock.GetUtcNow().AddDays(-14);
		var groups = actor.Groups.ToList();
		// Cancelled tasks never appear. A Done task appears only if ClosedAt is within the last 14
		// days. A Done task with a null ClosedAt fails the comparison and is excluded.
		var query = db.Tasks.AsNoTracking().Where(t => t.Status != WorkTaskStatus.Cancelled && (t.Status != WorkTaskStatus.Done || t.ClosedAt >= since));
		if (!all)
		{
			query = scope == TaskScope.Ordered
				? query.Where(t => t.AuthorId == actor.UserId)
				: query.Where(t => t.AssigneeUserId == actor.UserId || (t.AssigneeGroupId != null && groups.Contains(t.AssigneeGroupId.Value)));
		}

		// AsSplitQuery loads Checklist and Links in separate queries instead of one joined result.
		// Higher priority comes first, then due date as in MineAsync refined by DueTime, then
		// newest created.
		var page = await query.Include(t => t.Checklist).Include(t => t.Links).AsSplitQuery()
			.OrderByDescending(t => t.Priority).ThenBy(t => t.DueDate == null).ThenBy(t => t.DueDate).ThenBy(t => t.DueTime).ThenByDescending(t => t.CreatedAt).Take(ListLimit).ToListAsync(cancellationToken);
		// Each card carries the number of done checklist items out of the total and the distinct
		// link kinds. The "new" flag is raised only for an unseen, open task whose assignee is the
		// actor. The last value tells the client whether the actor may edit.
		return page.Select(t => new TaskCardDto(
			Summary(t),
			t.Checklist.Count(c => c.Done),
			t.Checklist.Count,
			t.Links.Select(l => l.Kind).Distinct().ToList(),
			!t.SeenByAssignee && t.IsOpen && actor.IsAssignee(t),
			actor.Changes(t))).ToList();
	}

	/// <summary>
	/// Visibility is checked in memory, after the 500 newest matches are taken. Visible tasks
	/// beyond that cap are never considered, so fewer than 500 can come back.
	/// </summary>
	public async Task<IReadOnlyList<TaskSummaryDto>> ForTargetAsync(TaskActor actor, string kind, Guid targetId, CancellationToken cancellationToken)
	{
		// видимые актору задачи по цели
		var tasks = await db.Tasks.AsNoTracking().Where(t => t.Links.Any(l => l.Kind == kind && l.TargetId == targetId)).OrderByDescending(t => t.CreatedAt).Take(ListLimit).ToListAsync(cancellationToken);
		return tasks.Where(actor.Sees).Select(Summary).ToList();
	}

	/// <summary>
	/// A missing id raises NotFoundException and an invisible task raises ForbiddenException.
	/// </summary>
	public async Task<TaskDetailDto> GetAsync(TaskActor actor, Guid id, CancellationToken cancellationToken)
	{
		var task = await db.Tasks.AsNoTracking().Include(t => t.Links).Include(t => t.Checklist).Include(t => t.Entries).AsSplitQuery()
			.SingleOrDefaultAsync(t => t.Id == id, cancellationToken) ?? throw new NotFoundException(nameof(WorkTask), id);
		if (!actor.Sees(task))
		{
			throw new ForbiddenException();
		}

		// The seen flag is written straight to the database with ExecuteUpdateAsync. That happens
		// at once rather than through the unit of work, because the loaded entity is not tracked.
		// The returned DTO does not include the flag.
		if (!task.SeenByAssignee && actor.IsAssignee(task))
		{
			await db.Tasks.Where(t => t.Id == id).ExecuteUpdateAsync(s => s.SetProperty(t => t.SeenByAssignee, true), cancellationToken);
		}

		return Detail(task, actor.Changes(task));
	}

	/// <summary>
	/// Counts unseen tasks that are neither Done nor Cancelled and are assigned to the actor or one
	/// of the actor's groups. The assignee filter is the same one MineAsync uses outside the
	/// Ordered scope.
	/// </summary>
	public Task<int> NewCountAsync(TaskActor actor, CancellationToken cancellationToken)
	{
		var groups = actor.Groups.ToList();
		return db.Tasks.CountAsync(
			t => !t.SeenByAssignee && t.Status != WorkTaskStatus.Done && t.Status != WorkTaskStatus.Cancelled && (t.AssigneeUserId == actor.UserId || (t.AssigneeGroupId != null && groups.Contains(t.AssigneeGroupId.Value))),
			cancellationToken);
	}

	/// <summary>
	/// Groups come first, then only active users. Each list is sorted by name with case ignored
	/// under the current culture.
	/// </summary>
	public async Task<IReadOnlyList<TaskAssigneeDto>> AssigneesAsync(CancellationToken cancellationToken)
	{
		var users = (await directory.GetUsersAsync(cancellationToken)).Where(u => u.Active).OrderBy(u => u.DisplayName, StringComparer.CurrentCultureIgnoreCase).Select(u => new TaskAssigneeDto(u.Id, null, u.DisplayName));
		var groups = (await directory.GetGroupsAsync(cancellationToken)).OrderBy(g => g.Name, StringComparer.CurrentCultureIgnoreCase).Select(g => new TaskAssigneeDto(null, g.Id, g.Name));
		return [.. groups, .. users];
	}

	/// <summary>
	/// When the request names neither a user nor a group, the actor becomes the assignee. When both
	/// are given, AssigneeAsync prefers the user. DueTime is dropped whenever there is no DueDate.
	/// </summary>
	public Task<Guid> CreateAsync(TaskActor actor, SaveTaskRequest request, CancellationToken cancellationToken) => unitOfWork.ExecuteAsync(async ct =>
	{
		var now = clock.GetUtcNow();
		var task = new WorkTask(request.Title.Trim(), actor.UserId, actor.UserName, now)
		{
			Description = Clean(request.Description),
			Category = Clean(request.Category),
			Priority = request.Priority,
			Color = request.Color,
			DueDate = request.DueDate,
			DueTime = request.DueDate is null ? null : request.DueTime,
		};
		var assignee = await AssigneeAsync(request.AssigneeUserId ?? (request.AssigneeGroupId is null ? actor.UserId : null), request.AssigneeGroupId, ct);
		task.Assign(assignee.UserId, assignee.GroupId, assignee.Name, actor.UserId, actor.UserName);
		foreach (var link in request.Links)
		{
			task.AddLink(link.Kind, link.TargetId, link.Label);
		}

		// Blank checklist lines are skipped before numbering, so positions stay contiguous. Three
		// lines with a blank in the middle get positions 0 and 1.
		var position = 0;
		foreach (var text in request.Checklist.Where(t => !string.IsNullOrWhiteSpace(t)))
		{
			task.Checklist.Add(new TaskChecklistItem { TaskId = task.Id, Text = text.Trim(), Position = position++ });
		}

		task.Log(TaskEntryKind.Created, actor.UserId, actor.UserName, now, to: task.AssigneeName);
		db.Tasks.Add(task);
		await notifications.AssignedAsync(task, actor.DisplayName, actor.UserId, ct);
		return task.Id;
	}, cancellationToken);

	/// <summary>
	/// Each changed aspect logs its own entry before it is overwritten, so "from" holds the old
	/// value. A request that changes nothing logs nothing.
	/// </summary>
	public Task UpdateAsync(TaskActor actor, Guid id, SaveTaskRequest request, CancellationToken cancellationToken) => ChangeAsync(actor, id, (task, now) =>
	{
		if (task.Priority != request.Priority)
		{
			task.Log(TaskEntryKind.PriorityChanged, actor.UserId, actor.UserName, now, from: task.Priority.ToString(), to: request.Priority.ToString());
			task.Priority = request.Priority;
		}

		if (task.Color != request.Color)
		{
			task.Log(TaskEntryKind.ColorChanged, actor.UserId, actor.UserName, now, from: task.Color.ToString(), to: request.Color.ToString());
			task.Color = request.Color;
		}

		// DueTime is normalized as in CreateAsync. Any change to date or time also resets
		// DueNoticeOn to null.
		var dueTime = request.DueDate is null ? null : request.DueTime;
		if (task.DueDate != request.DueDate || task.DueTime != dueTime)
		{
			task.Log(TaskEntryKind.DueChanged, actor.UserId, actor.UserName, now, from: Due(task.DueDate, task.DueTime), to: Due(request.DueDate, dueTime));
			task.DueDate = request.DueDate;
			task.DueTime = dueTime;
			task.DueNoticeOn = null;
		}

		var title = request.Title.Trim();
		var description = Clean(request.Description);
		var category = Clean(request.Category);
		if (task.Title != title || task.Description != description || task.Category != category)
		{
			// Title, description and category share one Edited entry. It carries from/to only when
			// the title changed, so description or category edits log null values.
			task.Log(TaskEntryKind.Edited, actor.UserId, actor.UserName, now, from: task.Title != title ? task.Title : null, to: task.Title != title ? title : null);
			task.Title = title;
			task.Description = description;
			task.Category = category;
		}

		return Task.CompletedTask;
	}, cancellationToken);

	/// <summary>
	/// Handing over to the current assignee is a no-op with no log and no notification. The user id
	/// wins over the group id, as in CreateAsync.
	/// </summary>
	public Task HandOverAsync(TaskActor actor, Guid id, HandOverTaskRequest request, CancellationToken cancellationToken) => ChangeAsync(actor, id, async (task, now) =>
	{
		var target = await AssigneeAsync(request.UserId, request.GroupId);
		if (target.UserId == task.AssigneeUserId && target.GroupId == task.AssigneeGroupId)
		{
			return;
		}

		var previous = task.AssigneeName;
		task.Assign(target.UserId, target.GroupId, target.Name, actor.UserId, actor.UserName);
		task.Log(TaskEntryKind.HandedOver, actor.UserId, actor.UserName, now, text: Clean(request.Comment), from: previous, to: target.Name);
		await notifications.AssignedAsync(task, actor.DisplayName, actor.UserId, cancellationToken: default, comment: Clean(request.Comment));
	}, cancellationToken);

	/// <summary>
	/// A task already held by the actor is left unchanged. Otherwise the actor needs Manage, or the
	/// task must be assigned to one of the actor's groups. So a task held by another individual
	/// user can be taken only with Manage. Taking a New task also moves it to InProgress.
	/// </summary>
	public Task TakeAsync(TaskActor actor, Guid id, CancellationToken cancellationToken) => ChangeAsync(actor, id, (task, now) =>
	{
		if (task.AssigneeUserId == actor.UserId)
		{
			return Task.CompletedTask;
		}

		if (!actor.Manage && !(task.AssigneeGroupId is { } group && actor.Groups.Contains(group)))
		{
			throw new DomainException("task_not_your_group");
		}

		var previous = task.AssigneeName;
		task.Assign(actor.UserId, null, actor.DisplayName, actor.UserId, actor.UserName);
		task.Log(TaskEntryKind.Taken, actor.UserId, actor.UserName, now, from: previous, to: actor.UserName);
		if (task.Status == WorkTaskStatus.New)
		{
			task.SetStatus(WorkTaskStatus.InProgress, now);
		}

		return Task.CompletedTask;
	}, cancellationToken);

	/// <summary>
	/// Assigns the task back to its author even if the author already holds it. A task without
	/// AuthorId raises task_no_author.
	/// </summary>
	public Task ReturnAsync(TaskActor actor, Guid id, string? comment, CancellationToken cancellationToken) => ChangeAsync(actor, id, async (task, now) =>
	{
		var author = task.AuthorId ?? throw new DomainException("task_no_author");
		var previous = task.AssigneeName;
		task.Assign(author, null, task.AuthorName, actor.UserId, actor.UserName);
		task.Log(TaskEntryKind.Returned, actor.UserId, actor.UserName, now, text: Clean(comment), from: previous, to: task.AuthorName);
		await notifications.AssignedAsync(task, actor.DisplayName, actor.UserId, cancellationToken: default, comment: Clean(comment));
	}, cancellationToken);

	/// <summary>
	/// SetStatus reports whether the change reopened the task, and that choice selects Reopened or
	/// StatusChanged as the entry kind. Setting the current status again is a no-op.
	/// </summary>
	public Task SetStatusAsync(TaskActor actor, Guid id, TaskStatusRequest request, CancellationToken cancellationToken) => ChangeAsync(actor, id, (task, now) =>
	{
		if (task.Status == request.Status)
		{
			return Task.CompletedTask;
		}

		var previous = task.Status;
		var reopened = task.SetStatus(request.Status, now);
		task.Log(reopened ? TaskEntryKind.Reopened : TaskEntryKind.StatusChanged, actor.UserId, actor.UserName, now, text: Clean(request.Comment), from: previous.ToString(), to: request.Status.ToString());
		return Task.CompletedTask;
	}, cancellationToken);

	/// <summary>
	/// seeIsEnough lets anyone who can see the task comment, even without change rights. The
	/// trimmed text is passed positionally to Log.
	/// </summary>
	public Task CommentAsync(TaskActor actor, Guid id, string text, CancellationToken cancellationToken) => ChangeAsync(actor, id, async (task, now) =>
	{
		task.Log(TaskEntryKind.Commented, actor.UserId, actor.UserName, now, text.Trim());
		await notifications.CommentedAsync(task, actor.UserName, actor.UserId, text.Trim(), cancellationToken: default);
	}, cancellationToken, seeIsEnough: true);

	/// <summary>
	/// The new position is one past the current maximum, not the count. With positions 0 and 3 the
	/// item gets 4, and an empty list gives 0. The item is added to the context explicitly as well
	/// as to the collection.
	/// </summary>
	public Task AddChecklistAsync(TaskActor actor, Guid id, string text, CancellationToken cancellationToken) => ChangeAsync(actor, id, (task, now) =>
	{
		var item = new TaskChecklistItem { TaskId = task.Id, Text = text.Trim(), Position = task.Checklist.Count == 0 ? 0 : task.Checklist.Max(c => c.Position) + 1 };
		db.Add(item);
		task.Checklist.Add(item);
		task.Log(TaskEntryKind.ChecklistAdded, actor.UserId, actor.UserName, now, text: item.Text);
		return Task.CompletedTask;
	}, cancellationToken);

	public Task ToggleChecklistAsync(TaskActor actor, Guid id, Guid itemId, CancellationToken cancellationToken) => ChangeAsync(actor, id, (task, now) =>
	{
		var item = task.Checklist.SingleOrDefault(c => c.Id == itemId) ?? throw new NotFoundException(nameof(TaskChecklistItem), itemId);
		item.Done = !item.Done;
		task.Log(item.Done ? TaskEntryKind.ChecklistChecked : TaskEntryKind.ChecklistUnchecked, actor.UserId, actor.UserName, now, text: item.Text);
		return Task.CompletedTask;
	}, cancellationToken);

	/// <summary>
	/// AddLink's result decides the rest. When it returns true, the new link is the last element of
	/// Links and is registered and logged. When it returns false, nothing is added or logged.
	/// </summary>
	public Task AddLinkAsync(TaskActor actor, Guid id, TaskLinkDto link, CancellationToken cancellationToken) => ChangeAsync(actor, id, (task, now) =>
	{
		if (task.AddLink(link.Kind, link.TargetId, link.Label))
		{
			db.Add(task.Links[^1]);
			task.Log(TaskEntryKind.LinkAdded, actor.UserId, actor.UserName, now, text: link.Label);
		}

		return Task.CompletedTask;
	}, cancellationToken);

	/// <summary>
	/// Checklist and Links are loaded, but Entries is not included. Entries are counted before the
	/// change, and afterwards only the ones the change appended are added to db.Entries.
	/// CommentAsync passes seeIsEnough to check Sees instead of Changes.
	/// </summary>
	private Task ChangeAsync(TaskActor actor, Guid id, Func<WorkTask, DateTimeOffset, Task> change, CancellationToken cancellationToken, bool seeIsEnough = false) => unitOfWork.ExecuteAsync(async ct =>
	{
		var task = await db.Tasks.Include(t => t.Checklist).Include(t => t.Links).AsSplitQuery().SingleOrDefaultAsync(t => t.Id == id, ct) ?? throw new NotFoundException(nameof(WorkTask), id);
		if (!(seeIsEnough ? actor.Sees(task) : actor.Changes(task)))
		{
			throw new ForbiddenException();
		}

		var entries = task.Entries.Count;
		await change(task, clock.GetUtcNow());
		foreach (var entry in task.Entries.Skip(entries))
		{
			db.Entries.Add(entry);
		}
	}, cancellationToken);

	/// <summary>
	/// Checks the user first, and the user must be active. A group needs only to exist. With
	/// neither id given, task_one_assignee is raised.
	/// </summary>
	private async Task<TaskAssigneeDto> AssigneeAsync(Guid? userId, Guid? groupId, CancellationToken cancellationToken = default)
	{
		if (userId is { } user)
		{
			var found = (await directory.GetUsersAsync(cancellationToken)).FirstOrDefault(u => u.Id == user && u.Active) ?? throw new DomainException("task_assignee_unknown");
			return new TaskAssigneeDto(found.Id, null, found.DisplayName);
		}

		if (groupId is { } group)
		{
			var found = (await directory.GetGroupsAsync(cancellationToken)).FirstOrDefault(g => g.Id == group) ?? throw new DomainException("task_assignee_unknown");
			return new TaskAssigneeDto(null, found.Id, found.Name);
		}

		throw new DomainException("task_one_assignee");
	}

	/// <summary>
	/// Produces the date as yyyy-MM-dd, plus a space and HH:mm when a time is set. A null date
	/// gives null even if a time is present.
	/// </summary>
	internal static string? Due(DateOnly? date, TimeOnly? time) => date is null ? null : date.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + (time is { } t ? " " + t.ToString("HH:mm", CultureInfo.InvariantCulture) : "");

	/// <summary>
	/// Whitespace-only or null text becomes null, and other text is trimmed. For example "  fix  "
	/// becomes "fix".
	/// </summary>
	private static string? Clean(string? text) => string.IsNullOrWhiteSpace(text) ? null : text.Trim();

	internal static TaskSummaryDto Summary(WorkTask t) => new(t.Id, t.Title, t.Status, t.Priority, t.DueDate, t.DueTime, t.AssigneeUserId, t.AssigneeGroupId, t.AssigneeName, t.AuthorName, t.CreatedAt, t.Category, t.Color);

	/// <summary>
	/// Checklist items are ordered by Position and history entries newest first. Links keep the
	/// order of the loaded collection.
	/// </summary>
	private static TaskDetailDto Detail(WorkTask t, bool canChange) => new(
		Summary(t),
		t.Description,
		t.Links.Select(l => new TaskLinkDto(l.Kind, l.TargetId, l.Label)).ToList(),
		t.Checklist.OrderBy(c => c.Position).Select(c => new TaskChecklistItemDto(c.Id, c.Text, c.Done)).ToList(),
		t.Entries.OrderByDescending(e => e.At).Select(e => new TaskEntryDto(e.At, e.UserName, e.Kind, e.Text, e.From, e.To)).ToList(),
		canChange);
}
