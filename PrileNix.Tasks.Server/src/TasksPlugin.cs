/*
 * Registers the Tasks plugin's services with the host and maps its HTTP endpoints.
 * ConfigureServices wires the database context, the task and rule services, notification
 * templates, a daily job, a dashboard widget and the list-builder entity and list. MapEndpoints
 * builds two route groups: one gated by "tasks.view" for working on tasks, and one gated by
 * "tasks.rules" for managing rules. Most task endpoints first resolve a TaskActor from the
 * request's principal, current user and user directory, then pass it with the route and body
 * values to TaskService. A rule run is started as a background operation that resolves
 * TaskRuleEngine from the service provider the operation hands it.
 */
using FluentValidation;
using System.Security.Claims;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using PrileNix.Contracts.Api;
using PrileNix.Contracts.Forms;
using PrileNix.Contracts.Localization;
using PrileNix.Contracts.Operations;
using PrileNix.Contracts.Server;
using PrileNix.Contracts.Settings;
using PrileNix.Tasks.Contracts;
using PrileNix.Tasks.Server.Application;
using PrileNix.Tasks.Server.Domain;
using PrileNix.Tasks.Server.Infrastructure;

namespace PrileNix.Tasks.Server;

/// <summary>The Tasks plugin: the work queue. Tasks come out of one queue, with an
/// author, a single status and a thread; it also holds the task rules.</summary>
public sealed class TasksPlugin : IServerPlugin
{
    /// <summary>
    /// Registration only; nothing here touches the database or the request pipeline, so the order
    /// of these calls does not change what is registered, except that the engine must be registered
    /// as itself for the factory on the IAutomationHandler line to resolve it.
    /// </summary>
    public void ConfigureServices(PluginServiceContext context)
    {
        var services = context.Services;
        // The plugin's own DbContext, which the query entity and list registered further down also
        // read through.
        services.AddPluginDbContext<TasksDbContext>();
        services.AddScoped<TaskService>();

        // The one shared counter, not a Tasks menu of its own.
        services.AddMenuBadge<TasksMenuBadge>();

        services.AddScoped<TaskNotifications>();
        services.AddScoped<TaskRuleService>();
        services.AddScoped<TaskRuleEngine>();
        // The factory returns the TaskRuleEngine already registered in the same scope, so a
        // consumer asking for IAutomationHandler and one asking for TaskRuleEngine share one
        // instance per scope; registering the type a second time directly would create two.
        services.AddScoped<IAutomationHandler>(sp => sp.GetRequiredService<TaskRuleEngine>());
        // TaskAssignedNotice is bound to TaskAssignedEvent through the host's post-commit hook
        // rather than being called from TaskService.
        services.AddPostCommitEventHandler<TaskAssignedEvent, TaskAssignedNotice>();
        services.AddPermissions(TasksPermissions.All);
        // Localization texts and validators are both taken from the assembly that holds
        // TasksPermissions, while help resources come from this plugin's own assembly, so moving
        // either type changes where these are found.
        services.AddLocalizationResources(typeof(TasksPermissions).Assembly);

        services.AddHelpResources(GetType().Assembly);
        // FluentValidation registers every validator class in that assembly, which includes those
        // for the request types the endpoints below tie to WithValidation.
        services.AddValidatorsFromAssembly(typeof(TasksPermissions).Assembly);

        // The notifications the tasks scenario raises, and the daily job for due tasks.
        services.AddNotificationTemplate("tasks.assigned", "Template.tasks.assigned",
        ["title", "by", "due", "comment", "link"]);
        // The list is the set of placeholder names the template may use; the comment template
        // carries the comment text under "text" rather than a "comment" field.
        services.AddNotificationTemplate("tasks.comment", "Template.tasks.comment",
        ["title", "by", "text", "link"]);
        services.AddNotificationTemplate("tasks.due", "Template.tasks.due",
        ["title", "due", "link"]);
        // Standard five-field cron: minute 0, hour 7, every day, so the job fires once a day at
        // 07:00 in whatever time zone the scheduler uses. Its key matches the "tasks.due" template
        // above.
        services.AddScheduledJob<TaskDueJob>("tasks.due", "Job.tasks.due", "0 7 * * *");

        // The one dashboard widget the plugin owns: the person's open work.
        services.AddDashboardWidget("tasks.mine", "Tasks.Widget.Title", "tasks.view")
            .Description("Tasks.Widget.Description")
            .Size(4, 3, minCols: 3, minRows: 2)
            .Parameter("scope", "Tasks.Widget.Scope", ParameterType.Select,
                "Assigned", Enum.GetNames<TaskScope>().Select(n => new FormOptionDto(n, $"Enum.TaskScope.{n}")).ToList())
            .Parameter("top", "Widget.Param.Top", ParameterType.Number, "5");

        // The list type the list builder reads. The description and thread are not
        // fields here.
        services.AddQueryEntity<TasksDbContext, WorkTask>("tasks.task", "Tasks.Task", "tasks.view-all")
            .Field(nameof(WorkTask.Title), "Tasks.Title")
            .Field(nameof(WorkTask.Status), "Common.Status")
            .Field(nameof(WorkTask.Priority), "Tasks.Priority")
            .Field(nameof(WorkTask.DueDate), "Tasks.Due", format: "d")
            .Field(nameof(WorkTask.AssigneeName), "Tasks.Assignee")
            .Field(nameof(WorkTask.AuthorName), "Tasks.Author")
            .Field(nameof(WorkTask.Category), "Tasks.Category")
            .Field(nameof(WorkTask.Color), "Tasks.Color")
            .Field(nameof(WorkTask.CreatedAt), "Tasks.CreatedAt", format: "g")
            .Field(nameof(WorkTask.UpdatedAt), "Tasks.UpdatedAt", format: "g")
            .Field(nameof(WorkTask.ClosedAt), "Tasks.ClosedAt", format: "g")
            .Card("tasks/{id}", null, nameof(WorkTask.Title));

        // The built-in list, as the list builder knows it.
        services.AddList("tasks.all", "tasks.task", "Tasks.All", "tasks.view-all")
            // The subject comes first.
            .Column(nameof(WorkTask.Title))
            .Column(nameof(WorkTask.Status), 150)
            .Column(nameof(WorkTask.Priority), 110)
            .Column(nameof(WorkTask.DueDate), 110)
            .Column(nameof(WorkTask.AssigneeName), 180)
            .Column(nameof(WorkTask.AuthorName), 160)
            .Column(nameof(WorkTask.CreatedAt), 150)
            .SortBy(nameof(WorkTask.CreatedAt), desc: true)
            .Require(nameof(WorkTask.Title), nameof(WorkTask.Status))
            .PageSize(50);
    }

    /// <summary>
    /// Every task endpoint below follows the same pattern: build the actor, call one TaskService
    /// method, and return either its result or 204 No Content.
    /// </summary>
    public void MapEndpoints(IEndpointRouteBuilder endpoints)
    {
        // An empty group prefix adds no path segment; it exists so that every endpoint hung on api
        // inherits the "tasks.view" requirement.
        var api = endpoints.MapGroup("").RequirePermission("tasks.view");

        api.MapGet("/mine", async (TaskScope? scope, bool? closed, ClaimsPrincipal principal,
        ICurrentUser user, IUserDirectory directory, TaskService service, CancellationToken ct) =>
        {
            var actor = await TaskActor.OfAsync(principal, user, directory, ct);
            // With no query string the call becomes MineAsync(actor, TaskScope.Assigned, false),
            // so omitted parameters never reach the service as null.
            return await service.MineAsync(actor, scope ?? TaskScope.Assigned, closed ?? false, ct);
        });

        // The board is the Tasks page's default view.
        api.MapGet("/board", async (TaskScope? scope, bool? all, ClaimsPrincipal principal,
        ICurrentUser user, IUserDirectory directory, TaskService service, CancellationToken ct) =>
        {
            var actor = await TaskActor.OfAsync(principal, user, directory, ct);
            // The same defaults as the list: scope Assigned and all false when the query leaves
            // them out.
            return await service.BoardAsync(actor, scope ?? TaskScope.Assigned, all ?? false, ct);
        });

        // The record's tab: the tasks for a record, naming the record rather than a scope.
        api.MapGet("/for/{kind}/{targetId:guid}", async (string kind, Guid targetId,
        ClaimsPrincipal principal, ICurrentUser user, IUserDirectory directory,
        TaskService service, CancellationToken ct) =>
        {
            var actor = await TaskActor.OfAsync(principal, user, directory, ct);
            // The kind is passed through as the raw route string; the guid constraint means a path
            // whose second segment is not a GUID does not match this route at all.
            return await service.ForTargetAsync(actor, kind, targetId, ct);
        });

        // The count the menu badge shows.
        api.MapGet("/new-count", async (ClaimsPrincipal principal, ICurrentUser user,
        IUserDirectory directory, TaskService service, CancellationToken ct) =>
        {
            var actor = await TaskActor.OfAsync(principal, user, directory, ct);
            // Only the actor is passed, so the count depends on who is asking.
            return await service.NewCountAsync(actor, ct);
        });

        // Who a task can be assigned to, for anyone with the Tasks permission.
        api.MapGet("/assignees", async (TaskService service, CancellationToken ct) =>
            await service.AssigneesAsync(ct));

        // The guid constraint keeps this route from capturing the literal paths such as "/mine",
        // "/board" or "/assignees" mapped above.
        api.MapGet("/{id:guid}", async (Guid id, ClaimsPrincipal principal, ICurrentUser user,
        IUserDirectory directory, TaskService service, CancellationToken ct) =>
        {
            var actor = await TaskActor.OfAsync(principal, user, directory, ct);
            return await service.GetAsync(actor, id, ct);
        });

        api.MapPost("", async (SaveTaskRequest request, ClaimsPrincipal principal,
        ICurrentUser user, IUserDirectory directory, TaskService service, CancellationToken ct) =>
        {
            var actor = await TaskActor.OfAsync(principal, user, directory, ct);
            // CreatedResponse wraps whatever CreateAsync returns for the new task; the update
            // endpoint below returns nothing instead.
            return new CreatedResponse(await service.CreateAsync(actor, request, ct));
        }).WithValidation<SaveTaskRequest>();

        api.MapPut("/{id:guid}", async (Guid id, SaveTaskRequest request,
        ClaimsPrincipal principal, ICurrentUser user, IUserDirectory directory,
        TaskService service, CancellationToken ct) =>
        {
            var actor = await TaskActor.OfAsync(principal, user, directory, ct);
            // Create and update share SaveTaskRequest and its validator; the id in the route
            // selects the task to change.
            await service.UpdateAsync(actor, id, request, ct);
            return Results.NoContent();
        }).WithValidation<SaveTaskRequest>();

        // Each verb is one endpoint.
        api.MapPost("/{id:guid}/handover", async (Guid id, HandOverTaskRequest request,
        ClaimsPrincipal principal, ICurrentUser user, IUserDirectory directory,
        TaskService service, CancellationToken ct) =>
        {
            var actor = await TaskActor.OfAsync(principal, user, directory, ct);
            await service.HandOverAsync(actor, id, request, ct);
            return Results.NoContent();
        }).WithValidation<HandOverTaskRequest>();

        // Take needs no body, so there is no request to validate; the actor alone decides who
        // takes the task.
        api.MapPost("/{id:guid}/take", async (Guid id, ClaimsPrincipal principal,
        ICurrentUser user, IUserDirectory directory, TaskService service, CancellationToken ct) =>
        {
            var actor = await TaskActor.OfAsync(principal, user, directory, ct);
            await service.TakeAsync(actor, id, ct);
            return Results.NoContent();
        });

        api.MapPost("/{id:guid}/return", async (Guid id, TaskTextRequest request,
        ClaimsPrincipal principal, ICurrentUser user, IUserDirectory directory,
        TaskService service, CancellationToken ct) =>
        {
            var actor = await TaskActor.OfAsync(principal, user, directory, ct);
            // Only the text of the request reaches the service, as it does for comments and
            // checklist items, which share the same request type and validator.
            await service.ReturnAsync(actor, id, request.Text, ct);
            return Results.NoContent();
        }).WithValidation<TaskTextRequest>();

        api.MapPost("/{id:guid}/status", async (Guid id, TaskStatusRequest request,
        ClaimsPrincipal principal, ICurrentUser user, IUserDirectory directory,
        TaskService service, CancellationToken ct) =>
        {
            var actor = await TaskActor.OfAsync(principal, user, directory, ct);
            // The whole TaskStatusRequest is passed on, unlike the text endpoints, which unwrap
            // their request.
            await service.SetStatusAsync(actor, id, request, ct);
            return Results.NoContent();
        });

        api.MapPost("/{id:guid}/comments", async (Guid id, TaskTextRequest request,
        ClaimsPrincipal principal, ICurrentUser user, IUserDirectory directory,
        TaskService service, CancellationToken ct) =>
        {
            var actor = await TaskActor.OfAsync(principal, user, directory, ct);
            await service.CommentAsync(actor, id, request.Text, ct);
            return Results.NoContent();
        }).WithValidation<TaskTextRequest>();

        api.MapPost("/{id:guid}/checklist", async (Guid id, TaskTextRequest request,
        ClaimsPrincipal principal, ICurrentUser user, IUserDirectory directory,
        TaskService service, CancellationToken ct) =>
        {
            var actor = await TaskActor.OfAsync(principal, user, directory, ct);
            await service.AddChecklistAsync(actor, id, request.Text, ct);
            return Results.NoContent();
        }).WithValidation<TaskTextRequest>();

        // Both the task id and the checklist item id come from the route; the toggle has no body.
        api.MapPost("/{id:guid}/checklist/{itemId:guid}/toggle",
        async (Guid id, Guid itemId, ClaimsPrincipal principal, ICurrentUser user,
        IUserDirectory directory, TaskService service, CancellationToken ct) =>
        {
            var actor = await TaskActor.OfAsync(principal, user, directory, ct);
            await service.ToggleChecklistAsync(actor, id, itemId, ct);
            return Results.NoContent();
        });

        // The TaskLinkDto is bound from the JSON body and handed to the service as it arrives.
        api.MapPost("/{id:guid}/links", async (Guid id, TaskLinkDto link, ClaimsPrincipal principal,
        ICurrentUser user, IUserDirectory directory, TaskService service, CancellationToken ct) =>
        {
            var actor = await TaskActor.OfAsync(principal, user, directory, ct);
            await service.AddLinkAsync(actor, id, link, ct);
            return Results.NoContent();
        });

        // The rules page, behind its own permission.
        var rules = endpoints.MapGroup("/rules").RequirePermission("tasks.rules");

        // The rules group is built from endpoints rather than from api, so it requires
        // "tasks.rules" without also inheriting the "tasks.view" requirement.
        rules.MapGet("", async (TaskRuleService service, CancellationToken ct) =>
            await service.ListAsync(ct));

        // What this install can raise a rule from: synchronous and in memory.
        rules.MapGet("/sources", (TaskRuleService service) => service.Sources());

        // The log is read by rule id alone; no actor is resolved for any rules endpoint.
        rules.MapGet("/{id:guid}/log", async (Guid id, TaskRuleService service, CancellationToken ct) =>
            await service.LogAsync(id, ct));

        // The options an action type takes.
        rules.MapGet("/actions/{key}/options",
        async (string key, TaskRuleService service, CancellationToken ct) =>
            await service.ActionOptionsAsync(key, ct));

        // What the run would do, before it does it. Held in no transaction.
        rules.MapPost("/{id:guid}/run/preview", async (Guid id, TaskRuleRunRequest request,
        TaskRuleService service, CancellationToken ct) =>
            await service.PreviewAsync(id, request.Days, ct)).WithoutTransaction().WithValidation<TaskRuleRunRequest>();

        // Start the run and answer with the operation; the rule's name is looked up
        // while the request is open.
        rules.MapPost("/{id:guid}/run", async (Guid id, TaskRuleRunRequest request,
        TaskRuleService service, IBackgroundOperations operations, CancellationToken ct) =>
        {
            // The name is read with the request's scoped service before the operation starts,
            // because the background delegate must not rely on request-scoped services; it is
            // passed as the argument of the localized run title.
            var name = await service.NameAsync(id, ct);
            // The last argument is a key built from the rule id, for example "tasks.rule.run:"
            // followed by the GUID, so it is the same for every run of one rule.
            return operations.Start("tasks.rule.run", "Tasks.Rule.RunTitle", [name], async (sp, progress, token) =>
            {
                // The engine is resolved from the provider the operation supplies, not captured
                // from the request, because the request scope can be gone by the time the run
                // executes. The variable ends in an underscore because checked is a C# keyword.
                var (checked_, changed) = await sp.GetRequiredService<TaskRuleEngine>()
                .RunAsync(id, request.Days, progress, token);
                // The checked and changed counts become arguments of the localized completion
                // message, and the link sends the user back to the rules page.
                return OperationResult.Done("Tasks.Rule.RunDone", checked_, changed)
                .WithLink("tasks/rules");
            }, $"tasks.rule.run:{id}");
        }).WithoutTransaction().WithValidation<TaskRuleRunRequest>();

        // A null id tells SaveAsync to create a rule; the PUT below passes the route id to the
        // same method to update one.
        rules.MapPost("", async (SaveTaskRuleRequest request, TaskRuleService service, CancellationToken ct) =>
            new CreatedResponse(await service.SaveAsync(null, request, ct))).WithValidation<SaveTaskRuleRequest>();

        rules.MapPut("/{id:guid}", async (Guid id, SaveTaskRuleRequest request,
        TaskRuleService service, CancellationToken ct) =>
        {
            await service.SaveAsync(id, request, ct);
            return Results.NoContent();
        }).WithValidation<SaveTaskRuleRequest>();

        // Deletion returns 204 No Content regardless of what DeleteAsync does internally; any
        // failure surfaces only as an exception from the service.
        rules.MapDelete("/{id:guid}", async (Guid id, TaskRuleService service, CancellationToken ct) =>
        {
            await service.DeleteAsync(id, ct);
            return Results.NoContent();
        });
    }
}
