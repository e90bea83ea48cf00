/*
 * Exercises the Tasks plugin through the host's HTTP API and its automation path. Tasks are
 * created by the administrator and worked by users holding tasks.view. The tests cover group
 * handover and return, comments and checklists, rules fed by past events in host.History or by
 * events raised through IAutomationEvents, and the due-date job. Notifications are checked by
 * searching the admin list for task:{id} through NoticesAsync. Each test makes its own user, so
 * per-user lists stay separate although the host is shared.
 */
using System.Net;
using System.Net.Http.Json;
using Microsoft.Extensions.DependencyInjection;
using PrileNix.Contracts.Api;
using PrileNix.Contracts.Jobs;
using PrileNix.Contracts.Notifications;
using PrileNix.Contracts.Server;
using PrileNix.Tasks.Contracts;
using static PrileNix.Tasks.Tests.TasksHost;

namespace PrileNix.Tasks.Tests;

/// <summary>The Tasks plugin's jobs through the host's HTTP API, on a real PostgreSQL.</summary>
[Collection(TasksCollection.Name)]
public sealed class TaskTests(TasksHost host)
{
    [Fact]
    public async Task A_task_given_to_a_user_shows_in_their_list_board_and_badge_and_queues_the_assigned_notice()
    {
        var admin = await host.AdminAsync();
        var (anna, annaClient) = await host.UserAsync("anna", TasksPermissions.View);

        var id = await PostAsync(admin, "/api/tasks", new SaveTaskRequest { Title = "Call the supplier", AssigneeUserId = anna, Checklist = ["Find the number"] });

        // The task is on the assignee's own list, off the author's default list, and on the
        // author's list in the Ordered scope.
        Assert.Contains(await GetAsync<List<TaskSummaryDto>>(annaClient, "/api/tasks/mine"), t => t.Id == id && t.AssigneeUserId == anna);
        Assert.DoesNotContain(await GetAsync<List<TaskSummaryDto>>(admin, "/api/tasks/mine"), t => t.Id == id);
        Assert.Contains(await GetAsync<List<TaskSummaryDto>>(admin, "/api/tasks/mine?scope=Ordered"), t => t.Id == id);
        var card = Assert.Single(await GetAsync<List<TaskCardDto>>(annaClient, "/api/tasks/board"), c => c.Task.Id == id);
        // A new card with one checklist item, none done, which its assignee may change.
        Assert.Equal((true, 1, 0, true), (card.IsNew, card.ChecklistTotal, card.ChecklistDone, card.CanChange));

        // The menu badge counts the unseen task until its assignee opens it.
        Assert.Equal(1, await GetAsync<int>(annaClient, "/api/tasks/new-count"));
        // Opening the task's detail as the assignee marks it seen.
        await GetAsync<TaskDetailDto>(annaClient, $"/api/tasks/{id}");
        Assert.Equal(0, await GetAsync<int>(annaClient, "/api/tasks/new-count"));

        Assert.Contains(await NoticesAsync(admin, id), n => n.Template == "tasks.assigned" && n.Email == "anna@example.com");
    }

    [Fact]
    public async Task A_task_handed_to_a_group_is_taken_by_a_member_returned_to_its_author_and_closed()
    {
        var admin = await host.AdminAsync();
        var (bob, bobClient) = await host.UserAsync("bob", TasksPermissions.View);
        var group = await PostAsync(admin, "/api/admin/groups", new SaveUserGroupRequest { Name = "Warehouse", MemberIds = [bob] });
        var id = await PostAsync(admin, "/api/tasks", new SaveTaskRequest { Title = "Count the pallets" });

        // Handing over to a group leaves no user assigned; every member then sees the task in
        // their list.
        await NoContentAsync(admin.PostAsJsonAsync($"/api/tasks/{id}/handover", new HandOverTaskRequest { GroupId = group, Comment = "Yours" }, ApiJson.Options));
        Assert.Contains(await GetAsync<List<TaskSummaryDto>>(bobClient, "/api/tasks/mine"), t => t.Id == id && t.AssigneeGroupId == group);

        await NoContentAsync(bobClient.PostAsync($"/api/tasks/{id}/take", null));
        var taken = await GetAsync<TaskDetailDto>(bobClient, $"/api/tasks/{id}");
        // Taking it assigns the member, clears the group and moves the status to InProgress.
        Assert.Equal((bob, (Guid?)null, WorkTaskStatus.InProgress), (taken.Task.AssigneeUserId!.Value, taken.Task.AssigneeGroupId, taken.Task.Status));

        // Returning puts the task back on its author's list.
        await NoContentAsync(bobClient.PostAsJsonAsync($"/api/tasks/{id}/return", new TaskTextRequest { Text = "Not ours" }, ApiJson.Options));
        Assert.Contains(await GetAsync<List<TaskSummaryDto>>(admin, "/api/tasks/mine"), t => t.Id == id);

        await NoContentAsync(admin.PostAsJsonAsync($"/api/tasks/{id}/status", new TaskStatusRequest { Status = WorkTaskStatus.Done }, ApiJson.Options));
        Assert.DoesNotContain(await GetAsync<List<TaskSummaryDto>>(admin, "/api/tasks/mine"), t => t.Id == id);
        // Done tasks leave the default list and show only with closed=true.
        Assert.Contains(await GetAsync<List<TaskSummaryDto>>(admin, "/api/tasks/mine?closed=true"), t => t.Id == id && t.Status == WorkTaskStatus.Done);

        var history = (await GetAsync<TaskDetailDto>(admin, $"/api/tasks/{id}")).Entries.Select(e => e.Kind);
        // The history is listed newest first, ending with the creation.
        Assert.Equal([TaskEntryKind.StatusChanged, TaskEntryKind.Returned, TaskEntryKind.Taken, TaskEntryKind.HandedOver, TaskEntryKind.Created], history);
    }

    [Fact]
    public async Task The_assignee_comments_adds_and_ticks_checklist_items_and_the_author_is_told_of_the_comment()
    {
        var admin = await host.AdminAsync();
        var (cleo, cleoClient) = await host.UserAsync("cleo", TasksPermissions.View);
        var id = await PostAsync(admin, "/api/tasks", new SaveTaskRequest { Title = "Send the samples", AssigneeUserId = cleo, Checklist = ["Pack", "Ship"] });

        await NoContentAsync(cleoClient.PostAsJsonAsync($"/api/tasks/{id}/comments", new TaskTextRequest { Text = "Packed already" }, ApiJson.Options));
        await NoContentAsync(cleoClient.PostAsJsonAsync($"/api/tasks/{id}/checklist", new TaskTextRequest { Text = "Invoice" }, ApiJson.Options));
        // Checklist items keep their creation order, so index 0 is "Pack", and the added "Invoice"
        // comes last.
        var pack = (await GetAsync<TaskDetailDto>(cleoClient, $"/api/tasks/{id}")).Checklist[0];
        await NoContentAsync(cleoClient.PostAsync($"/api/tasks/{id}/checklist/{pack.Id}/toggle", null));

        var task = await GetAsync<TaskDetailDto>(cleoClient, $"/api/tasks/{id}");
        Assert.Equal([("Pack", true), ("Ship", false), ("Invoice", false)], task.Checklist.Select(c => (c.Text, c.Done)));
        Assert.Contains(task.Entries, e => e.Kind == TaskEntryKind.Commented && e.Text == "Packed already");
        Assert.Contains(task.Entries, e => e.Kind == TaskEntryKind.ChecklistChecked && e.Text == "Pack");

        // The comment goes to the author, not back to the one who wrote it.
        var comments = (await NoticesAsync(admin, id)).Where(n => n.Template == "tasks.comment").ToList();
        Assert.Single(comments);
        Assert.NotEqual("cleo@example.com", comments[0].Email);
    }

    [Fact]
    public async Task A_rule_previews_and_runs_over_past_events_creating_one_task_per_matching_event()
    {
        var admin = await host.AdminAsync();
        var (dora, doraClient) = await host.UserAsync("dora", TasksPermissions.View);
        var customer = Guid.NewGuid();
        // Two past events two days old; only the first contains "overdue". It still matches
        // although it starts with a capital O.
        host.History.Events.AddRange(
        [
            Event("Overdue order 17", DateTimeOffset.UtcNow.AddDays(-2), new AutomationLink("customer", customer, "Acme")),
            Event("Paid order 18", DateTimeOffset.UtcNow.AddDays(-2), new AutomationLink("customer", Guid.NewGuid(), "Beta")),
        ]);

        Assert.Contains(await GetAsync<List<TaskRuleSourceDto>>(admin, "/api/tasks/rules/sources"), s => s.Key == Source && s.CanRunOnPast);
        var rule = await PostAsync(admin, "/api/tasks/rules", new SaveTaskRuleRequest
        {
            Name = "Overdue orders", Source = Source, TitleTemplate = "Chase {subject}", AssigneeUserId = dora,
            Conditions = [new TaskRuleCondition("subject", TaskConditionOperator.Contains, "overdue")],
        });

        // The preview creates nothing: one matching event, none with a task yet.
        var preview = await PreviewAsync(admin, rule);
        Assert.Equal((1, 0), (preview.Matching, preview.WithTask));
        Assert.Equal(["Overdue order 17"], preview.Subjects);

        // Running the rule over the last 30 days starts an operation, which must end in Done.
        var started = await (await admin.PostAsJsonAsync($"/api/tasks/rules/{rule}/run", new TaskRuleRunRequest { Days = 30 }, ApiJson.Options))
            .Content.ReadFromJsonAsync<PrileNix.Contracts.Operations.OperationDto>(ApiJson.Options);
        Assert.Equal(PrileNix.Contracts.Operations.OperationState.Done, (await OperationAsync(admin, started!.Id)).State);

        var log = Assert.Single(await GetAsync<List<TaskRuleLogDto>>(admin, $"/api/tasks/rules/{rule}/log"));
        // Manual is true because the run was started by hand; the title fills {subject} from the
        // event.
        Assert.Equal((TaskRuleOutcome.Created, true, "Chase Overdue order 17"), (log.Outcome, log.Manual, log.TaskTitle));
        Assert.Contains(await GetAsync<List<TaskSummaryDto>>(doraClient, "/api/tasks/mine"), t => t.Id == log.TaskId);
        // The task is also linked to the customer named in the event's link.
        Assert.Contains(await GetAsync<List<TaskSummaryDto>>(doraClient, $"/api/tasks/for/customer/{customer}"), t => t.Id == log.TaskId);

        // The event that has its task now counts apart and would not make a second one.
        preview = await PreviewAsync(admin, rule);
        Assert.Equal((0, 1), (preview.Matching, preview.WithTask));
    }

    [Fact]
    public async Task A_rule_makes_a_task_of_a_raised_event_and_appends_a_later_event_of_the_same_thread()
    {
        var admin = await host.AdminAsync();
        var (erin, erinClient) = await host.UserAsync("erin", TasksPermissions.View);
        var rule = await PostAsync(admin, "/api/tasks/rules", new SaveTaskRuleRequest
        {
            Name = "Complaints", Source = Source, TitleTemplate = "Answer: {subject}", AssigneeUserId = erin,
            Conditions = [new TaskRuleCondition("subject", TaskConditionOperator.Contains, "complaint")],
        });

        // IAutomationEvents is taken from a scope of its own, which is disposed once the events
        // are raised.
        await using (var scope = host.Host.Services.CreateAsyncScope())
        {
            var events = scope.ServiceProvider.GetRequiredService<IAutomationEvents>();
            // The first event creates the task. The second shares its ThreadKey, so it is appended
            // to that task as a comment. The third does not contain "complaint" and leaves no log
            // entry.
            await events.RaiseAsync(Event("Complaint about order 20", DateTimeOffset.UtcNow) with { ThreadKey = "order-20" }, default);
            await events.RaiseAsync(Event("Second complaint", DateTimeOffset.UtcNow) with { ThreadKey = "order-20" }, default);
            await events.RaiseAsync(Event("Thanks for order 21", DateTimeOffset.UtcNow) with { ThreadKey = "order-21" }, default);
        }

        var log = await GetAsync<List<TaskRuleLogDto>>(admin, $"/api/tasks/rules/{rule}/log");
        // The log lists the newest entry first: the append, then the creation.
        Assert.Equal([TaskRuleOutcome.Appended, TaskRuleOutcome.Created], log.Select(l => l.Outcome));
        Assert.All(log, l => Assert.False(l.Manual));
        // Two matching events yield a single task, since the second went into the first one's
        // thread.
        var task = Assert.Single(await GetAsync<List<TaskSummaryDto>>(erinClient, "/api/tasks/mine"));
        Assert.Equal("Answer: Complaint about order 20", task.Title);
        Assert.Contains((await GetAsync<TaskDetailDto>(erinClient, $"/api/tasks/{task.Id}")).Entries,
            e => e.Kind == TaskEntryKind.Commented && e.Text == "Second complaint");
    }

    [Fact]
    public async Task The_due_job_reminds_the_assignee_of_a_task_due_today_once_a_day()
    {
        var admin = await host.AdminAsync();
        var (finn, _) = await host.UserAsync("finn", TasksPermissions.View);
        // Uses the local date, so "today" follows the test machine's clock.
        var today = DateOnly.FromDateTime(DateTime.Today);
        var due = await PostAsync(admin, "/api/tasks", new SaveTaskRequest { Title = "Pay the rent", AssigneeUserId = finn, DueDate = today });
        var later = await PostAsync(admin, "/api/tasks", new SaveTaskRequest { Title = "Plan the party", AssigneeUserId = finn, DueDate = today.AddDays(10) });

        Assert.Equal(JobRunStatus.Succeeded, (await RunJobAsync(admin, TasksKeys.DueJob)).Status);
        Assert.Single(await NoticesAsync(admin, due), n => n.Template == "tasks.due" && n.Email == "finn@example.com");
        // A task due in ten days gets no reminder.
        Assert.DoesNotContain(await NoticesAsync(admin, later), n => n.Template == "tasks.due");

        // A second run on the same day sends nothing again.
        Assert.Equal(JobRunStatus.Succeeded, (await RunJobAsync(admin, TasksKeys.DueJob)).Status);
        Assert.Single(await NoticesAsync(admin, due), n => n.Template == "tasks.due");
    }

    /// <summary>
    /// Builds an event of the tests' Source with one "subject" field and the given links.
    /// </summary>
    private static AutomationEvent Event(string subject, DateTimeOffset at, params AutomationLink[] links) =>
        new(Source, at, new Dictionary<string, string> { ["subject"] = subject }, links);

    private static async Task<TaskRuleRunPreviewDto> PreviewAsync(HttpClient admin, Guid rule) =>
        (await (await admin.PostAsJsonAsync($"/api/tasks/rules/{rule}/run/preview", new TaskRuleRunRequest { Days = 30 }, ApiJson.Options))
            .Content.ReadFromJsonAsync<TaskRuleRunPreviewDto>(ApiJson.Options))!;

    /// <summary>
    /// Finds up to 200 notifications tied to the task by searching task:{id}.
    /// </summary>
    internal static async Task<IReadOnlyList<NotificationDto>> NoticesAsync(HttpClient admin, Guid task) =>
        (await GetAsync<NotificationPageDto>(admin, $"/api/admin/notifications?search=task:{task}&take=200")).Items;

    /// <summary>
    /// Requires exactly 204, not merely a success status.
    /// </summary>
    internal static async Task NoContentAsync(Task<HttpResponseMessage> request)
    {
        var response = await request;
        Assert.True(response.StatusCode == HttpStatusCode.NoContent, $"{(int)response.StatusCode} {await response.Content.ReadAsStringAsync()}");
    }
}
