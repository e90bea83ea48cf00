/*
 * Declares the four permission keys of the tasks module and pairs each one, in All, with its
 * Permission.* text key and the shared Menu.Tasks key.
 */
using PrileNix.Contracts.Security;

namespace PrileNix.Tasks.Contracts;

public static class TasksPermissions
{
    public const string View = "tasks.view";
    public const string ViewAll = "tasks.view-all";
    public const string Manage = "tasks.manage";
    public const string Rules = "tasks.rules";

    public static readonly PermissionDefinition[] All =
    [
        new(View, "Permission.tasks.view", "Menu.Tasks"),
        new(ViewAll, "Permission.tasks.view-all", "Menu.Tasks"),
        new(Manage, "Permission.tasks.manage", "Menu.Tasks"),
        new(Rules, "Permission.tasks.rules", "Menu.Tasks"),
    ];
}
