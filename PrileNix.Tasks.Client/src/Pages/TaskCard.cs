/*
 * Renders the page for one work task as a hand-built Blazor render tree instead of Razor markup.
 * The page loads the task detail from `api/tasks/{Id}` each time parameters are set, then
 * refreshes the "tasks" menu badge. Every change (status, checklist toggle or add, comment, take,
 * hand-over, return) goes through `PostAsync`, which posts to `api/tasks/{Id}/{action}` and
 * reloads the whole card when the post reports success. Text-box input and dialog state live in
 * private fields between renders. One flag, `_returning`, switches the shared dialog between
 * hand-over and return. The edit dialog is reached through a component reference captured while
 * rendering.
 */
namespace PrileNix.Tasks.Client.Pages;

using System.Linq.Expressions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Syncfusion.Blazor.Buttons;
using Syncfusion.Blazor.DropDowns;
using Syncfusion.Blazor.Inputs;
using Syncfusion.Blazor.Popups;
using PrileNix.Contracts.Client;
using PrileNix.Contracts.Client.Navigation;
using PrileNix.Contracts.Localization;
using PrileNix.Tasks.Contracts;
using static PrileNix.Tasks.Contracts.TaskLinkKinds;

/// <summary>The full card of a work task — description, links, status, checklist, discussion and the log, with the hand-over and take actions.</summary>
[Authorize(Policy = "Permission:tasks.view")]
[Route("/tasks/{Id:guid}")]
public class TaskCard : PluginComponentBase
{
    /// <summary>
    /// Bound from the guid route segment. A change of Id, such as moving from one card to another,
    /// runs `OnParametersSetAsync` and so reloads the card.
    /// </summary>
    [Parameter] public Guid Id { get; set; }

    /// <summary>
    /// Null until the first load returns. While it is null, only the header and the dialogs render.
    /// </summary>
    private TaskDetailDto? _task;
    /// <summary>
    /// Filled by the reference capture in `RenderDialogs` once the dialog has rendered. The Edit
    /// button reads it at click time, not at render time.
    /// </summary>
    private TaskDialog? _edit;
    /// <summary>
    /// Bound to the comment box. It is cleared once the post finishes, which also disables the Add
    /// comment button again.
    /// </summary>
    private string? _comment;
    /// <summary>
    /// Bound to the new-checklist-step box and cleared after each add, just like `_comment`.
    /// </summary>
    private string? _step;
    /// <summary>The hand-over (or return) dialog.</summary>
    private bool _handOverOpen, _returning;
    /// <summary>
    /// `_handOverTo` holds the picker's raw value, which `TaskAssigneePicker.Parse` splits on save.
    /// While it is null in hand-over mode, Save stays disabled. `_handOverComment` is sent as the
    /// reason in both modes.
    /// </summary>
    private string? _handOverTo, _handOverComment;

    [Inject] private IMenuBadges Badges { get; set; } = default!;
    [Inject] private NavigationManager Navigation { get; set; } = default!;

    /// <summary>
    /// Runs on the first render and again whenever a parameter such as Id changes.
    /// </summary>
    protected override Task OnParametersSetAsync()
    => LoadAsync();

    private async Task LoadAsync()
    {
        // The assignment sits inside the delegate, so `_task` is replaced only when `GetAsync`
        // returns. A null message key is passed for plain loads.
        await TryAsync(async () => _task = await Api.GetAsync<TaskDetailDto>($"api/tasks/{Id}"), null);
        // Runs after every load, including the reload after each successful action, so menu counts
        // follow take and hand-over.
        await Badges.RefreshAsync("tasks");
    }

    /// <summary>A log line's value, made readable where it is a status, a priority, or a colour.</summary>
    private string Value(TaskEntryDto entry, string? value)
    => value is null ? "–" : entry.Kind switch
    {
        TaskEntryKind.StatusChanged or TaskEntryKind.Returned when Enum.TryParse<WorkTaskStatus>(value, out var status) => L.Enum(status),
        TaskEntryKind.PriorityChanged when Enum.TryParse<WorkTaskPriority>(value, out var priority) => L.Enum(priority),
        TaskEntryKind.ColorChanged when Enum.TryParse<TaskColor>(value, out var color) => L.Enum(color),
        _ => value
    };

    /// <summary>
    /// Builds the URL from the action path. For example, action "checklist/{itemId}/toggle" becomes
    /// `api/tasks/{Id}/checklist/{itemId}/toggle`. A null body is replaced by an empty anonymous
    /// object, so the post always carries a JSON object. The card reloads only when `TryAsync`
    /// reports success.
    /// </summary>
    private async Task PostAsync(string action, object? body, string? message)
    {
        if (await TryAsync(() => Api.PostAsync($"api/tasks/{Id}/{action}", body ?? new { }), message))
            await LoadAsync();
    }

    /// <summary>
    /// Called straight from the status dropdown's ValueChanged, so a picked status is saved at
    /// once, with no separate Save button.
    /// </summary>
    private Task StatusAsync(WorkTaskStatus status) =>
        PostAsync("status", new TaskStatusRequest { Status = status }, "Common.Saved");

    private async Task CommentAsync()
    {
        // Reaching this requires a non-blank comment, because the button is disabled for
        // whitespace-only input.
        await PostAsync("comments", new TaskTextRequest { Text = _comment }, null);
        _comment = null;
    }

    private async Task AddStepAsync()
    {
        await PostAsync("checklist", new TaskTextRequest { Text = _step }, null);
        _step = null;
    }

    /// <summary>
    /// Resets the recipient and the reason so the dialog opens blank, and sets hand-over mode for
    /// the header, the fields and the Save check.
    /// </summary>
    private void OpenHandOver()
    {
        _returning = false;
        _handOverTo = _handOverComment = null;
        _handOverOpen = true;
    }

    /// <summary>
    /// Same reset as `OpenHandOver`, but in return mode: the dialog then hides the recipient picker
    /// and lets Save run with no recipient.
    /// </summary>
    private void OpenReturn()
    {
        _returning = true;
        _handOverTo = _handOverComment = null;
        _handOverOpen = true;
    }

    private async Task HandOverAsync()
    {
        // A return sends only the reason text. A hand-over also needs the chosen recipient.
        if (_returning)
            await PostAsync("return", new TaskTextRequest { Text = _handOverComment }, "Tasks.ReturnedMessage");
        else
        {
            // The picker's value is deconstructed into a user and a group, which go into the
            // request as UserId and GroupId.
            var (user, group) = TaskAssigneePicker.Parse(_handOverTo);
            await PostAsync("handover", new HandOverTaskRequest { UserId = user, GroupId = group, Comment = _handOverComment },
                "Tasks.HandedOverMessage");
        }

        // The dialog closes once the post finishes. On success, `PostAsync` has already reloaded
        // the card by then.
        _handOverOpen = false;
    }

    /// <summary>
    /// Sequence numbers are fixed constants per call site and stay distinct across all the helper
    /// methods (0 to 206), so the diff matches frames even when helpers render conditionally. Gaps
    /// come from `Label`, which uses three numbers from its start: `Label(builder, 26, …)` takes 26
    /// to 28, so the status dropdown starts at 29.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<CardHeader>(0);
        // Shows the generic localized task caption while the card is still loading.
        builder.AddComponentParameter(1, "Title", _task?.Task.Title ?? (string)L["Tasks.Task"]);
        builder.AddComponentParameter(2, "FallbackHref", "tasks");
        builder.AddComponentParameter(3, "FallbackText", (string)L["Tasks.Mine"]);
        // Passes `RenderActions` as the header's child content, so the action buttons sit inside
        // `CardHeader`.
        builder.AddAttribute(4, "ChildContent", (RenderFragment)RenderActions);
        builder.CloseComponent();

        // The body renders only after a load has filled `_task`.
        if (_task is { } card)
        {
            RenderSummary(builder, card);

            if (card.Description is { } description)
            {
                builder.OpenElement(80, "p");
                builder.AddAttribute(81, "style", "white-space: pre-wrap");
                builder.AddContent(82, description);
                builder.CloseElement();
            }

            RenderLinks(builder, card);
            RenderChecklist(builder, card);
            RenderComment(builder);
            RenderLog(builder, card);
        }

        // Rendered on every pass, even before the load, so the edit dialog's reference can be
        // captured early.
        RenderDialogs(builder);
    }

    /// <summary>Edit, hand over, take and return, for those who may change the task.</summary>
    private void RenderActions(RenderTreeBuilder builder)
    {
        // Copied into a local variable so the Edit click lambda uses the task from this render.
        var task = _task;
        // The pattern also matches a null task, so nothing renders before the load or for users
        // who may not change the task.
        if (task is not { CanChange: true })
            return;

        builder.OpenComponent<SfButton>(5);
        builder.AddComponentParameter(6, "IconCss", "e-icons e-edit");
        builder.AddComponentParameter(7, "OnClick",
            EventCallback.Factory.Create<MouseEventArgs>(this, () => _edit!.OpenEdit(task.Task, task.Description)));
        builder.AddAttribute(8, "ChildContent", Text(9, "Common.Edit"));
        builder.CloseComponent();
        // Markup whitespace only keeps the spacing between the inline buttons.
        builder.AddMarkupContent(10, "\n        ");

        builder.OpenComponent<SfButton>(11);
        builder.AddComponentParameter(12, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenHandOver));
        builder.AddAttribute(13, "ChildContent", Text(14, "Tasks.HandOver"));
        builder.CloseComponent();

        // Take appears only when the task is assigned to a group rather than to a person.
        if (task.Task.AssigneeGroupId.HasValue)
        {
            builder.OpenComponent<SfButton>(15);
            builder.AddComponentParameter(16, "OnClick",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => PostAsync("take", null, "Tasks.TakenMessage")));
            builder.AddAttribute(17, "ChildContent", Text(18, "Tasks.Take"));
            builder.CloseComponent();
        }

        builder.OpenComponent<SfButton>(19);
        builder.AddComponentParameter(20, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenReturn));
        builder.AddAttribute(21, "ChildContent", Text(22, "Tasks.Return"));
        builder.CloseComponent();
    }

    private void RenderSummary(RenderTreeBuilder builder, TaskDetailDto card)
    {
        var task = card.Task;

        builder.OpenElement(23, "div");
        builder.AddAttribute(24, "class", "app-summary");

        builder.OpenElement(25, "div");
        Label(builder, 26, "Common.Status");
        // Editors get a live status dropdown, and everyone else sees the localized status as text.
        if (card.CanChange)
        {
            builder.OpenComponent<SfDropDownList<WorkTaskStatus, SelectOption<WorkTaskStatus>>>(29);
            // The list holds one option per status. The field settings below map the option's
            // Value and Text properties onto the dropdown.
            builder.AddComponentParameter(30, "DataSource", (IEnumerable<SelectOption<WorkTaskStatus>>)EnumOptions<WorkTaskStatus>());
            builder.AddComponentParameter(31, "Value", task.Status);
            builder.AddComponentParameter(32, "ValueChanged", EventCallback.Factory.Create<WorkTaskStatus>(this, StatusAsync));
            builder.AddComponentParameter(33, "Width", "220px");
            builder.AddAttribute(34, "ChildContent", (RenderFragment)(fields =>
            {
                fields.OpenComponent<DropDownListFieldSettings>(35);
                fields.AddComponentParameter(36, "Value", "Value");
                fields.AddComponentParameter(37, "Text", "Text");
                fields.CloseComponent();
            }));
            builder.CloseComponent();
        }
        else
            builder.AddContent(38, L.Enum(task.Status));
        builder.CloseElement();
        builder.AddMarkupContent(39, "\n        ");

        builder.OpenElement(40, "div");
        Label(builder, 41, "Tasks.Assignee");
        builder.AddContent(44, task.AssigneeName);
        // Adds a localized group marker when the assignee is a group.
        builder.AddContent(45, task.AssigneeGroupId.HasValue ? $" ({L["Tasks.Group"]})" : "");
        builder.CloseElement();
        builder.AddMarkupContent(46, "\n        ");

        builder.OpenElement(47, "div");
        Label(builder, 48, "Tasks.Priority");
        builder.AddContent(51, L.Enum(task.Priority));
        builder.CloseElement();

        // The enum's default value means no colour, so the row is omitted then.
        if (task.Color != default)
        {
            builder.OpenElement(52, "div");
            Label(builder, 53, "Tasks.Color");
            builder.OpenElement(56, "span");
            builder.AddAttribute(57, "class", "app-color-dot " + TaskColorCss.Of(task.Color));
            builder.CloseElement();
            builder.AddContent(58, " ");
            builder.AddContent(59, L.Enum(task.Color));
            builder.CloseElement();
        }

        builder.OpenElement(60, "div");
        Label(builder, 61, "Tasks.Due");
        // Short date ("d") and short time ("t"). A null date or time yields a null string, which
        // renders as nothing, leaving just the separating space.
        builder.AddContent(64, task.DueDate?.ToString("d"));
        builder.AddContent(65, " ");
        builder.AddContent(66, task.DueTime?.ToString("t"));
        builder.CloseElement();
        builder.AddMarkupContent(67, "\n        ");

        builder.OpenElement(68, "div");
        Label(builder, 69, "Tasks.Author");
        builder.AddContent(72, task.AuthorName);
        builder.AddMarkupContent(73, " · ");
        // Stored times are converted to local time before formatting with the general short
        // pattern ("g"), as in the log.
        builder.AddContent(74, task.CreatedAt.ToLocalTime().ToString("g"));
        builder.CloseElement();

        if (task.Category is { } category)
        {
            builder.OpenElement(75, "div");
            Label(builder, 76, "Tasks.Category");
            builder.AddContent(79, category);
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    private void RenderLinks(RenderTreeBuilder builder, TaskDetailDto card)
    {
        // The whole section, heading included, is skipped when there are no links.
        if (card.Links.Count == 0)
            return;

        builder.OpenElement(83, "h3");
        builder.AddContent(84, (string)L["Tasks.About"]);
        builder.CloseElement();
        builder.AddMarkupContent(85, "\n        ");

        builder.OpenElement(86, "ul");
        foreach (var link in card.Links)
        {
            builder.OpenElement(87, "li");
            // The localization key is built from the link kind, e.g. `"Tasks.LinkKind." +
            // link.Kind`.
            builder.AddContent(88, (string)L["Tasks.LinkKind." + link.Kind]);
            builder.AddMarkupContent(89, ":\n");

            // `Route` comes from the static import of `TaskLinkKinds`. When it gives no href, the
            // label renders as plain text instead of a link.
            var href = Route(link.Kind, link.TargetId);
            if (href is not null)
            {
                builder.OpenComponent<InternalLink>(90);
                builder.AddComponentParameter(91, "Href", href);
                builder.AddAttribute(92, "ChildContent", (RenderFragment)(content =>
                    content.AddContent(93, string.IsNullOrEmpty(link.Label) ? "→" : link.Label)));
                builder.CloseComponent();
            }
            else
                builder.AddContent(94, link.Label);

            builder.CloseElement();
        }
        builder.CloseElement();
    }

    private void RenderChecklist(RenderTreeBuilder builder, TaskDetailDto card)
    {
        builder.OpenElement(95, "h3");
        builder.AddContent(96, (string)L["Tasks.Checklist"]);
        builder.CloseElement();

        // Each checkbox posts a toggle for its own item; the handler ignores the new value. The
        // reload then shows the stored state. Boxes are read-only for users who may not change the
        // task.
        foreach (var item in card.Checklist)
        {
            builder.OpenElement(97, "div");
            builder.OpenComponent<SfCheckBox<bool>>(98);
            builder.AddComponentParameter(99, "Checked", item.Done);
            builder.AddComponentParameter(100, "Disabled", !card.CanChange);
            builder.AddComponentParameter(101, "Label", item.Text);
            builder.AddComponentParameter(102, "CheckedChanged",
                EventCallback.Factory.Create<bool>(this, _ => PostAsync($"checklist/{item.Id}/toggle", null, null)));
            builder.CloseComponent();
            builder.CloseElement();
        }

        // The add-step row is shown only to users who may change the task.
        if (!card.CanChange)
            return;

        builder.OpenElement(103, "div");
        builder.AddAttribute(104, "class", "app-toolbar");

        builder.OpenComponent<SfTextBox>(105);
        builder.AddComponentParameter(106, "Placeholder", (string)L["Tasks.ChecklistAdd"]);
        builder.AddComponentParameter(107, "Width", "320px");
        builder.AddComponentParameter(108, "Value", _step);
        builder.AddComponentParameter(109, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _step = value));
        // `ValueExpression` names the bound field, as `@bind` would supply in Razor markup.
        builder.AddComponentParameter(110, "ValueExpression", (Expression<Func<string>>)(() => _step!));
        builder.CloseComponent();
        builder.AddMarkupContent(111, "\n            ");

        builder.OpenComponent<SfButton>(112);
        builder.AddComponentParameter(113, "CssClass", "e-small");
        // Re-evaluated on every render. Typing updates `_step` through ValueChanged, which
        // re-renders, so the button enables once the text is non-blank.
        builder.AddComponentParameter(114, "Disabled", string.IsNullOrWhiteSpace(_step));
        builder.AddComponentParameter(115, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, AddStepAsync));
        builder.AddAttribute(116, "ChildContent", Text(117, "Common.Add"));
        builder.CloseComponent();

        builder.CloseElement();
    }

    /// <summary>
    /// Unlike the checklist, the comment box is not gated by `CanChange`.
    /// </summary>
    private void RenderComment(RenderTreeBuilder builder)
    {
        builder.OpenElement(118, "h3");
        builder.AddContent(119, (string)L["Tasks.Comment"]);
        builder.CloseElement();
        builder.AddMarkupContent(120, "\n    ");

        builder.OpenComponent<SfTextBox>(121);
        builder.AddComponentParameter(122, "Multiline", true);
        builder.AddComponentParameter(123, "Placeholder", (string)L["Tasks.CommentHint"]);
        builder.AddComponentParameter(124, "Value", _comment);
        builder.AddComponentParameter(125, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _comment = value));
        builder.AddComponentParameter(126, "ValueExpression", (Expression<Func<string>>)(() => _comment!));
        builder.CloseComponent();
        builder.AddMarkupContent(127, "\n    ");

        builder.OpenComponent<SfButton>(128);
        builder.AddComponentParameter(129, "CssClass", "e-small");
        builder.AddComponentParameter(130, "Disabled", string.IsNullOrWhiteSpace(_comment));
        builder.AddComponentParameter(131, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CommentAsync));
        builder.AddAttribute(132, "ChildContent", Text(133, "Tasks.AddComment"));
        builder.CloseComponent();
    }

    private void RenderLog(RenderTreeBuilder builder, TaskDetailDto card)
    {
        builder.OpenElement(134, "h3");
        builder.AddContent(135, (string)L["Tasks.Log"]);
        builder.CloseElement();
        builder.AddMarkupContent(136, "\n    ");

        builder.OpenElement(137, "table");
        builder.AddAttribute(138, "class", "app-lines");
        builder.OpenElement(139, "tbody");
        foreach (var entry in card.Entries)
        {
            builder.OpenElement(140, "tr");

            builder.OpenElement(141, "td");
            builder.AddAttribute(142, "style", "white-space: nowrap");
            builder.AddContent(143, entry.At.ToLocalTime().ToString("g"));
            builder.CloseElement();
            builder.AddMarkupContent(144, "\n                    ");

            builder.OpenElement(145, "td");
            builder.AddContent(146, entry.UserName);
            builder.CloseElement();
            builder.AddMarkupContent(147, "\n                    ");

            builder.OpenElement(148, "td");
            builder.AddContent(149, L.Enum(entry.Kind));
            builder.CloseElement();
            builder.AddMarkupContent(150, "\n                    ");

            builder.OpenElement(151, "td");
            // The "from → to" pair appears when either side is present. A missing side shows as a
            // dash through `Value`.
            if (entry.From is not null || entry.To is not null)
            {
                builder.OpenElement(152, "span");
                builder.AddContent(153, Value(entry, entry.From));
                builder.AddMarkupContent(154, " → ");
                builder.AddContent(155, Value(entry, entry.To));
                builder.CloseElement();
            }
            // Free text, such as a comment or a hand-over reason, goes under the value change and
            // keeps its line breaks.
            if (entry.Text is { } text)
            {
                builder.OpenElement(156, "div");
                builder.AddAttribute(157, "style", "white-space: pre-wrap");
                builder.AddContent(158, text);
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>The edit dialog and the hand-over (or return) dialog.</summary>
    private void RenderDialogs(RenderTreeBuilder builder)
    {
        builder.OpenComponent<TaskDialog>(159);
        // A save in the edit dialog reloads the card, which also refreshes the badge.
        builder.AddComponentParameter(160, "OnSaved", EventCallback.Factory.Create<Guid>(this, _ => LoadAsync()));
        // This is the only place `_edit` is set.
        builder.AddComponentReferenceCapture(161, value => _edit = (TaskDialog)value);
        builder.CloseComponent();
        builder.AddMarkupContent(162, "\n\n");

        builder.OpenComponent<SfDialog>(163);
        builder.AddComponentParameter(164, "IsModal", true);
        builder.AddComponentParameter(165, "Width", "480px");
        builder.AddComponentParameter(166, "ShowCloseIcon", true);
        builder.AddComponentParameter(167, "Visible", _handOverOpen);
        // Two-way binding, so closing through the close icon also clears `_handOverOpen`.
        builder.AddComponentParameter(168, "VisibleChanged", EventCallback.Factory.Create<bool>(this, value => _handOverOpen = value));
        builder.AddAttribute(169, "ChildContent", (RenderFragment)(dialog =>
        {
            dialog.OpenComponent<DialogTemplates>(170);
            dialog.AddAttribute(171, "Header", (RenderFragment)(header =>
                header.AddContent(172, (string)L[_returning ? "Tasks.Return" : "Tasks.HandOver"])));
            dialog.AddAttribute(173, "Content", (RenderFragment)RenderHandOverFields);
            dialog.CloseComponent();
            // Numbering resumes at 195 because `RenderHandOverFields` uses 174 to 194.
            dialog.AddMarkupContent(195, "\n    ");

            dialog.OpenComponent<DialogButtons>(196);
            dialog.AddAttribute(197, "ChildContent", (RenderFragment)(buttons =>
            {
                buttons.OpenComponent<DialogButton>(198);
                buttons.AddComponentParameter(199, "Content", (string)L["Common.Save"]);
                buttons.AddComponentParameter(200, "IsPrimary", true);
                // In hand-over mode, Save stays disabled until a recipient is picked. In return
                // mode it is always enabled.
                buttons.AddComponentParameter(201, "Disabled", !_returning && _handOverTo == null);
                buttons.AddComponentParameter(202, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, HandOverAsync));
                buttons.CloseComponent();
                buttons.AddMarkupContent(203, "\n        ");

                buttons.OpenComponent<DialogButton>(204);
                buttons.AddComponentParameter(205, "Content", (string)L["Common.Cancel"]);
                // Cancel only hides the dialog. The fields keep their values until the next open
                // resets them.
                buttons.AddComponentParameter(206, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _handOverOpen = false));
                buttons.CloseComponent();
            }));
            dialog.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private void RenderHandOverFields(RenderTreeBuilder builder)
    {
        // Only a hand-over needs a recipient. A return goes without one.
        if (!_returning)
        {
            builder.OpenElement(174, "div");
            builder.AddAttribute(175, "class", "app-field");
            builder.OpenElement(176, "label");
            builder.AddAttribute(177, "class", "app-label");
            builder.AddContent(178, (string)L["Tasks.To"]);
            builder.AddContent(179, " *");
            builder.CloseElement();
            builder.AddMarkupContent(180, "\n                    ");
            builder.OpenComponent<TaskAssigneePicker>(181);
            builder.AddComponentParameter(182, "Value", _handOverTo);
            // The picker's raw value is stored as-is. Parsing waits until Save runs
            // `HandOverAsync`.
            builder.AddComponentParameter(183, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _handOverTo = value));
            builder.CloseComponent();
            builder.CloseElement();
        }

        builder.OpenElement(184, "div");
        builder.AddAttribute(185, "class", "app-field");
        builder.OpenElement(186, "label");
        builder.AddAttribute(187, "class", "app-label");
        builder.AddContent(188, (string)L["Tasks.Why"]);
        builder.CloseElement();
        builder.AddMarkupContent(189, "\n                ");
        builder.OpenComponent<SfTextBox>(190);
        builder.AddComponentParameter(191, "Multiline", true);
        builder.AddComponentParameter(192, "Value", _handOverComment);
        builder.AddComponentParameter(193, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _handOverComment = value));
        builder.AddComponentParameter(194, "ValueExpression", (Expression<Func<string>>)(() => _handOverComment!));
        builder.CloseComponent();
        builder.CloseElement();
    }

    /// <summary>A summary field's caption.</summary>
    private void Label(RenderTreeBuilder builder, int sequence, string key)
    {
        // Takes `sequence` to `sequence + 2`, so callers leave a gap of three numbers before their
        // next frame.
        builder.OpenElement(sequence, "span");
        builder.AddAttribute(sequence + 1, "class", "app-label");
        builder.AddContent(sequence + 2, (string)L[key]);
        builder.CloseElement();
    }

    /// <summary>A localized text as a fragment, for button captions.</summary>
    private RenderFragment Text(int sequence, string key) =>
        content => content.AddContent(sequence, (string)L[key]);
}
