using Microsoft.Extensions.DependencyInjection;
using PrileNix.Contracts.Client;
using PrileNix.Contracts.Localization;
using PrileNix.Tasks.Client.Widgets;
using PrileNix.Tasks.Contracts;

namespace PrileNix.Tasks.Client;

/// <summary>Client plugin: the tasks menu, the tasks panel of a mail message and the dashboard widget.</summary>
public sealed class TasksClientPlugin : IClientPlugin
{
    public const string MenuGroup = "tasks";

    public void Configure(IServiceCollection services)
    {
        // Texts are taken from the contracts assembly, where TasksPermissions lives.
        services.AddLocalizationResources(typeof(TasksPermissions).Assembly);
        services.AddMenuGroup(new MenuGroupDefinition(MenuGroup, "Menu.Tasks", 30));
        // The "tasks" item carries the server's TasksMenuBadge (href "tasks").
        services.AddMenuItem(new MenuItemDefinition(MenuGroup, "Tasks.Mine", "tasks", 10, TasksPermissions.View));
        services.AddMenuItem(new MenuItemDefinition(MenuGroup, "Tasks.All", "tasks/all", 20, TasksPermissions.ViewAll));
        services.AddMenuItem(new MenuItemDefinition(MenuGroup, "Tasks.Rules", "tasks/rules", 30, "tasks.rules"));
        services.AddSlotComponent<MailMessageTasks>(Extensibility.MailMessageSlot, 10, TasksPermissions.View);
        services.AddDashboardWidgetComponent<MyTasksWidget>(TasksKeys.Widget);
    }
}
