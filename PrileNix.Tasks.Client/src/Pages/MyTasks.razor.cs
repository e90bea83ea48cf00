/*
 * Renders the user's task page, switching between a table that shows a fetched task list and a
 * board host that receives only a query string. The scope buttons and the closed checkbox store
 * their new value and then reload through LoadAsync, which fetches the list and then refreshes the
 * "tasks" menu badge. The create dialog is reached through a captured component reference, and
 * saving it navigates to the saved task's page.
 */
#pragma warning disable CA1510
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Syncfusion.Blazor.Buttons;
using PrileNix.Contracts.Client;
using PrileNix.Tasks.Contracts;

namespace PrileNix.Tasks.Client.Pages;

/// <summary>My tasks with assigned / ordered scope, table or board view and a dialog for creating a task.</summary>
[Authorize(Policy = "Permission:tasks.view")]
[Route("/tasks")]
public class MyTasks : PluginComponentBase
{
    [Inject] private IMenuBadges Badges { get; set; } = null!;
    [Inject] private NavigationManager Navigation { get; set; } = null!;

    private IReadOnlyList<TaskSummaryDto> _tasks = [];
    /// <summary>
    /// Starts at the enum's default value until a scope button is pressed, and is interpolated into
    /// both the API URL and the board query.
    /// </summary>
    private TaskScope _scope;
    /// <summary>
    /// Affects only the table fetch, because the checkbox is hidden in board view and the board
    /// query carries scope alone.
    /// </summary>
    private bool _closed;
    private bool _board;
    private TaskDialog? _dialog;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed literals so Blazor can match frames between renders, and each
        // branch below uses its own numbers.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, (string)L["Tasks.Mine"])));
        builder.CloseComponent();

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "app-page-header");
        builder.OpenElement(5, "h1");
        builder.AddContent(6, (string)L["Tasks.Mine"]);
        builder.CloseElement();
        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "app-actions");
        builder.OpenComponent<TaskViewSwitch>(9);
        builder.AddComponentParameter(10, "Board", _board);
        // Switching view only re-renders without reloading, so returning to the table shows the
        // last fetched list.
        builder.AddComponentParameter(11, "BoardChanged", EventCallback.Factory.Create<bool>(this, value => _board = value));
        builder.CloseComponent();
        builder.OpenComponent<SfButton>(12);
        builder.AddComponentParameter(13, "CssClass", "e-primary");
        builder.AddComponentParameter(14, "IconCss", "e-icons e-plus");
        // The dialog reference is set by the capture at the end of this tree once the first render
        // completes, which happens before any click can arrive.
        builder.AddComponentParameter(15, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _dialog!.OpenNew(null, null, null)));
        builder.AddAttribute(16, "ChildContent", (RenderFragment)(content => content.AddContent(17, (string)L["Tasks.New"])));
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(18, "div");
        builder.AddAttribute(19, "class", "app-toolbar");
        builder.OpenComponent<SfButton>(20);
        builder.AddComponentParameter(21, "CssClass", _scope == TaskScope.Assigned ? "e-primary" : "e-outline");
        builder.AddComponentParameter(22, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ScopeAsync(TaskScope.Assigned)));
        builder.AddAttribute(23, "ChildContent", (RenderFragment)(content => content.AddContent(24, (string)L["Tasks.Scope.Assigned"])));
        builder.CloseComponent();
        builder.OpenComponent<SfButton>(25);
        builder.AddComponentParameter(26, "CssClass", _scope == TaskScope.Ordered ? "e-primary" : "e-outline");
        builder.AddComponentParameter(27, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ScopeAsync(TaskScope.Ordered)));
        builder.AddAttribute(28, "ChildContent", (RenderFragment)(content => content.AddContent(29, (string)L["Tasks.Scope.Ordered"])));
        builder.CloseComponent();
        if (!_board)
        {
            builder.OpenComponent<SfCheckBox<bool>>(30);
            builder.AddComponentParameter(31, "Checked", _closed);
            builder.AddComponentParameter(32, "CheckedChanged", EventCallback.Factory.Create<bool>(this, ClosedAsync));
            builder.AddComponentParameter(33, "Label", (string)L["Tasks.ShowClosed"]);
            builder.CloseComponent();
        }
        builder.CloseElement();

        if (_board)
        {
            builder.OpenComponent<TaskBoardHost>(34);
            // The board gets the scope only, for example "scope=Ordered" when the Ordered scope is
            // active.
            builder.AddComponentParameter(35, "Query", $"scope={_scope}");
            builder.CloseComponent();
        }
        else
        {
            builder.OpenComponent<TaskTable>(36);
            builder.AddComponentParameter(37, "Tasks", _tasks);
            // Any change the table reports triggers a full refetch with the current scope and
            // closed filter.
            builder.AddComponentParameter(38, "OnChanged", EventCallback.Factory.Create(this, LoadAsync));
            builder.CloseComponent();
        }

        builder.OpenComponent<TaskDialog>(39);
        builder.AddComponentParameter(40, "OnSaved", EventCallback.Factory.Create<Guid>(this, id => Navigation.NavigateTo($"tasks/{id}")));
        builder.AddComponentReferenceCapture(41, value => _dialog = (TaskDialog)value);
        builder.CloseComponent();
    }

    protected override async Task OnInitializedAsync()
    {
        base.OnInitialized();
        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        // bool.ToString yields "True" or "False", so it is lowercased; with the Assigned scope and
        // closed set, the URL becomes "api/tasks/mine?scope=Assigned&closed=true".
        await TryAsync(async () => _tasks = await Api.GetAsync<List<TaskSummaryDto>>(
            $"api/tasks/mine?scope={_scope}&closed={_closed.ToString().ToLowerInvariant()}", default)!);
        // Runs after the fetch attempt, so the badge is refreshed on every reload.
        await Badges.RefreshAsync("tasks");
    }

    private Task ScopeAsync(TaskScope scope)
    {
        // The field is set before reloading so that LoadAsync builds its URL from the new scope.
        _scope = scope;
        return LoadAsync();
    }

    private Task ClosedAsync(bool closed)
    {
        // The checkbox value is stored first so that the reload includes or excludes closed tasks
        // accordingly.
        _closed = closed;
        return LoadAsync();
    }
}
#pragma warning restore CA1510
