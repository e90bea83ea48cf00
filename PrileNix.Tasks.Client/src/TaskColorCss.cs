using PrileNix.Tasks.Contracts;

namespace PrileNix.Tasks.Client;

/// <summary>The CSS class that paints a task colour, e.g. Red gives "app-color-red".</summary>
public static class TaskColorCss
{
    public static string Of(TaskColor color) => "app-color-" + color.ToString().ToLowerInvariant();
}
