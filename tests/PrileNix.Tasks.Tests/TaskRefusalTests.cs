/*
 * Checks which Tasks API calls are refused, both for users who lack a permission and for requests
 * that fail validation. It reads the status code and, where there is one, the error code through
 * CodeAsync. Each user is created with exactly the listed permissions, so each assertion ties one
 * refusal to a missing permission or to a rejected field.
 */
using System.Net;
using System.Net.Http.Json;
using PrileNix.Contracts.Api;
using PrileNix.Tasks.Contracts;
using static PrileNix.Tasks.Tests.TasksHost;

namespace PrileNix.Tasks.Tests;

/// <summary>The permissions and refusals the Tasks jobs rest on.</summary>
[Collection(TasksCollection.Name)]
public sealed class TaskRefusalTests(TasksHost host)
{
    [Fact]
    public async Task Who_sees_and_who_changes_a_task_follows_the_tasks_permissions()
    {
        var admin = await host.AdminAsync();
        // Three users: view only, view plus view-all, and none at all.
        var (_, outsider) = await host.UserAsync("gus", TasksPermissions.View);
        var (hana, viewer) = await host.UserAsync("hana", TasksPermissions.View, TasksPermissions.ViewAll);
        var (_, stranger) = await host.UserAsync("ivo");
        // The administrator's task is assigned to none of these users.
        var id = await PostAsync(admin, "/api/tasks", new SaveTaskRequest { Title = "Audit the books" });

        // tasks.view alone: another user's task is neither shown nor changed, the whole board is refused.
        Assert.Equal(HttpStatusCode.Forbidden, (await outsider.GetAsync($"/api/tasks/{id}")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await outsider.PostAsync($"/api/tasks/{id}/take", null)).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await outsider.GetAsync("/api/tasks/board?all=true")).StatusCode);

        // tasks.view-all shows the task but does not let its holder change it.
        Assert.False((await GetAsync<TaskDetailDto>(viewer, $"/api/tasks/{id}")).CanChange);
        Assert.Equal(HttpStatusCode.Forbidden, (await viewer.PostAsJsonAsync($"/api/tasks/{id}/status",
            new TaskStatusRequest { Status = WorkTaskStatus.Done }, ApiJson.Options)).StatusCode);

        // Without tasks.manage a task is taken only from one's own group, even by its author.
        var own = await PostAsync(outsider, "/api/tasks", new SaveTaskRequest { Title = "Check the stock", AssigneeUserId = hana });
        var take = await outsider.PostAsync($"/api/tasks/{own}/take", null);
        Assert.Equal((HttpStatusCode.UnprocessableEntity, "task_not_your_group"), (take.StatusCode, await CodeAsync(take)));

        // The rules need tasks.rules, the task list tasks.view.
        Assert.Equal(HttpStatusCode.Forbidden, (await outsider.GetAsync("/api/tasks/rules")).StatusCode);
        // Without tasks.view a user may not list even their own tasks.
        Assert.Equal(HttpStatusCode.Forbidden, (await stranger.GetAsync("/api/tasks/mine")).StatusCode);
    }

    [Fact]
    public async Task Requests_the_contracts_validators_refuse_are_refused()
    {
        var admin = await host.AdminAsync();
        var (kai, _) = await host.UserAsync("kai", TasksPermissions.View);
        // A group with one member, so the same person can be named both as user and through the
        // group below.
        var group = await PostAsync(admin, "/api/admin/groups", new SaveUserGroupRequest { Name = "Office", MemberIds = [kai] });

        // A title of a single space is refused by validation, as a blank title.
        var blank = await admin.PostAsJsonAsync("/api/tasks", new SaveTaskRequest { Title = " " }, ApiJson.Options);
        Assert.Equal((HttpStatusCode.BadRequest, "validation"), (blank.StatusCode, await CodeAsync(blank)));

        var id = await PostAsync(admin, "/api/tasks", new SaveTaskRequest { Title = "Order paper" });
        // Naming both a user and a group is a 400, and the following read shows the assignee
        // unchanged.
        var both = await admin.PostAsJsonAsync($"/api/tasks/{id}/handover", new HandOverTaskRequest { UserId = kai, GroupId = group }, ApiJson.Options);
        Assert.Equal(HttpStatusCode.BadRequest, both.StatusCode);
        Assert.NotEqual(kai, (await GetAsync<TaskDetailDto>(admin, $"/api/tasks/{id}")).Task.AssigneeUserId);

        // The rule has no Name.
        var nameless = await admin.PostAsJsonAsync("/api/tasks/rules", new SaveTaskRuleRequest { Source = Source, TitleTemplate = "{subject}", AssigneeUserId = kai }, ApiJson.Options);
        Assert.Equal((HttpStatusCode.BadRequest, "validation"), (nameless.StatusCode, await CodeAsync(nameless)));

        // An unknown source passes validation but is refused by the server with 422 and its own
        // code.
        var unknown = await admin.PostAsJsonAsync("/api/tasks/rules", new SaveTaskRuleRequest { Name = "Lost", Source = "no.such.source", TitleTemplate = "{subject}", AssigneeUserId = kai }, ApiJson.Options);
        Assert.Equal((HttpStatusCode.UnprocessableEntity, "task_rule_source_unknown"), (unknown.StatusCode, await CodeAsync(unknown)));
    }
}
