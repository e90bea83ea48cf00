/*
 * Renders an admin page with two tabs. The first is a filterable history of the notification
 * outbox, paged from the server 50 rows at a time, with inline retry and cancel actions. The
 * second is an editor for notification template wording in a chosen language. All data comes
 * through the shared Api client, and every call is wrapped in TryAsync. A filter change, a retry
 * or a cancel reloads the history from offset zero into _page, and any save, reset or language
 * switch re-fetches the templates into _templates. Which template is open for editing is held in
 * _editing, and its unsaved wording in _draft.
 */
using System.Globalization;
using System.Linq.Expressions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Syncfusion.Blazor.Buttons;
using Syncfusion.Blazor.DropDowns;
using Syncfusion.Blazor.Grids;
using Syncfusion.Blazor.Inputs;
using PrileNix.Contracts.Api;
using PrileNix.Contracts.Client;
using PrileNix.Contracts.Client.Lists;
using PrileNix.Contracts.Lists;
using PrileNix.Contracts.Localization;
using PrileNix.Contracts.Notifications;
using MouseEventArgs = Microsoft.AspNetCore.Components.Web.MouseEventArgs;

namespace PrileNix.Client.Pages.Admin;

/// <summary>
/// The administrator's view of the notification outbox (N2.20) — what the system has
/// tried to send, with the grid, filter, and retry/cancel the other resources get — and
/// the editing of the messages the system composes: its own wording per its language, or
/// the built-in one when it has written none (N1.19, N2.14).
/// </summary>
[Route("/admin/notifications")]
[Authorize(Policy = "Permission:core.notifications.manage")]
public class Notifications : PluginComponentBase
{
    /// <summary>
    /// Holds the two inline row actions, built once in the constructor. Both use Pending as their
    /// visibility test, so neither appears on Sent or Cancelled rows.
    /// </summary>
    private readonly IReadOnlyList<ListAction<NotificationDto>> _actions;
    /// <summary>
    /// True for every status except Sent and Cancelled, so Failed and Abandoned rows still offer
    /// retry and cancel.
    /// </summary>
    private static bool Pending(NotificationDto n) => n.Status is not (NotificationStatus.Sent or NotificationStatus.Cancelled);

    /// <summary>
    /// Holds 0 for the history tab and 1 for the templates tab. Only these two values are assigned,
    /// and BuildRenderTree treats any non-zero value as templates.
    /// </summary>
    private int _tab;

    // ---- history ----
    private IReadOnlyList<string> _channels = [];
    /// <summary>
    /// Starts as an empty page with a total of 0. Before the first load, the list is empty and the
    /// More button is hidden, because 0 &gt; 0 + 0 is false.
    /// </summary>
    private NotificationPageDto _page = new(0, []);
    /// <summary>
    /// Null means no status filter. It matches the leading "All" option built in OnInitializedAsync
    /// and leaves the status parameter out of Url.
    /// </summary>
    private NotificationStatus? _status;
    private string? _search;
    /// <summary>
    /// LoadAsync resets this to zero and nothing else writes it. MoreAsync and the More-button test
    /// therefore measure the next offset by how many items are already loaded.
    /// </summary>
    private int _skip;
    private List<SelectOption<NotificationStatus?>> _statuses = [];

    // ---- templates ----
    private List<SelectOption<string>> _languages = [];
    /// <summary>
    /// This default stands only until OnInitializedAsync replaces it with the UI culture's language
    /// when that language is supported.
    /// </summary>
    private string _language = "pl";
    private List<NotificationTemplateDto> _templates = [];
    /// <summary>
    /// Holds the Key of the one template shown in edit mode, or null for none. Opening another
    /// template replaces it, so at most one editor is open.
    /// </summary>
    private string? _editing;
    /// <summary>
    /// Holds the working copy bound to the editor's text boxes. Typing changes only this object,
    /// not the displayed DTO, until SaveTemplateAsync PUTs it.
    /// </summary>
    private SaveNotificationTemplateRequest _draft = new();
    /// <summary>
    /// One value is shared by the test-address box in every template preview, so text typed under
    /// one template shows under all of them.
    /// </summary>
    private string? _testAddress;

    public Notifications()
    {
        // Each action runs its request and then asks for a re-render, so the reloaded _page
        // reaches the list. The order values 10 and 20 put retry before cancel.
        _actions =
        [
            SimpleListActions.Action<NotificationDto>(
                "notifications.retry", "Notifications.Retry", "e-icons e-refresh",
                async n =>
                {
                    await RetryAsync(n.Id);
                    StateHasChanged();
                },
                ListActionPlacement.Inline, Pending, order: 10),
            SimpleListActions.Action<NotificationDto>(
                "notifications.cancel", "Common.Cancel", "e-icons e-close",
                async n =>
                {
                    await CancelAsync(n.Id);
                    StateHasChanged();
                },
                ListActionPlacement.Inline, Pending, order: 20),
        ];
    }

    /// <summary>
    /// Sequence numbers are fixed literals so Blazor's diff can match frames between renders. New
    /// frames need their own constant numbers, not computed ones.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, L["Notifications.Title"].Value)));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "app-page-header");
        builder.OpenElement(6, "h1");
        builder.AddContent(7, L["Notifications.Title"].Value);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(8, "\n");

        builder.OpenElement(9, "p");
        builder.AddAttribute(10, "class", "app-message");
        builder.AddContent(11, L["Notifications.Hint"].Value);
        // _channels starts empty, so the missing-channels warning also shows until the channels
        // request has filled it.
        if (_channels.Count == 0)
        {
            builder.OpenElement(12, "strong");
            builder.AddAttribute(13, "class", "app-error");
            builder.AddContent(14, L["Notifications.NoChannels"].Value);
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(15, "span");
            // Joins the channel names with commas and passes them to the localised "Channels" text
            // as its argument.
            builder.AddContent(16, L["Notifications.Channels", string.Join(", ", _channels)].Value);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(17, "\n\n");

        builder.OpenElement(18, "div");
        builder.AddAttribute(19, "class", "app-dashboard-tabs");
        builder.AddAttribute(20, "role", "tablist");
        builder.OpenElement(21, "button");
        builder.AddAttribute(22, "type", "button");
        builder.AddAttribute(23, "class", _tab == 0 ? "app-dashboard-tab app-dashboard-tab-active" : "app-dashboard-tab");
        // Switching back to history only flips the tab. It does not re-fetch, so the list keeps
        // whatever rows and filter it had.
        builder.AddAttribute(24, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _tab = 0));
        builder.AddContent(25, L["Notifications.History"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(26, "\n    ");
        builder.OpenElement(27, "button");
        builder.AddAttribute(28, "type", "button");
        builder.AddAttribute(29, "class", _tab == 1 ? "app-dashboard-tab app-dashboard-tab-active" : "app-dashboard-tab");
        // Unlike the history button, this one re-fetches templates on every click. That also
        // closes any open editor and drops its unsaved draft.
        builder.AddAttribute(30, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowTemplatesAsync));
        builder.AddContent(31, L["Notifications.Templates"].Value);
        builder.CloseElement();
        builder.CloseElement();

        if (_tab == 0)
        {
            RenderHistory(builder);
        }
        else
        {
            RenderTemplates(builder);
        }
    }

    /// <summary>
    /// Rows reach the list only through _page.Items. OnRefresh goes through LoadAsync, which
    /// reloads from offset zero and discards rows appended by MoreAsync.
    /// </summary>
    private void RenderHistory(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SimpleList<NotificationDto>>(32);
        builder.AddComponentParameter(33, "Items", _page.Items);
        builder.AddComponentParameter(34, "OnRefresh", (Func<Task>)LoadAsync);
        builder.AddComponentParameter(35, "Actions", _actions);
        builder.AddComponentParameter(36, "PageSize", 500);
        builder.AddAttribute(37, "Tools", (RenderFragment)RenderTools);
        builder.AddAttribute(59, "Columns", (RenderFragment)RenderColumns);
        builder.AddAttribute(101, "DetailTemplate",
            (RenderFragment<NotificationDto>)(notification => detail => RenderDetail(detail, notification)));
        builder.CloseComponent();

        // The More button shows while the server reports more matches than are loaded. For
        // example, with a total of 120 and 50 items the button shows. After two clicks, 100 and
        // then 120 items are loaded, and the button disappears.
        if (_page.Total > _page.Items.Count + _skip)
        {
            builder.OpenComponent<SfButton>(129);
            builder.AddComponentParameter(130, "CssClass", "e-flat");
            builder.AddComponentParameter(131, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, MoreAsync));
            builder.AddAttribute(132, "ChildContent", (RenderFragment)(button => button.AddContent(133, L["Notifications.More"].Value)));
            builder.CloseComponent();
        }
    }

    /// <summary>
    /// The status dropdown and search box each pass their new value together with the other
    /// filter's current value. A change to either one therefore reloads with both filters applied.
    /// </summary>
    private void RenderTools(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SfDropDownList<NotificationStatus?, SelectOption<NotificationStatus?>>>(38);
        builder.AddComponentParameter(39, "DataSource", _statuses);
        // The value is one-way. _status is updated only in FilterAsync, when the dropdown's
        // ValueChange handler fires.
        builder.AddComponentParameter(40, "Value", _status);
        builder.AddComponentParameter(41, "Width", "200px");
        builder.AddAttribute(42, "ChildContent", (RenderFragment)(options =>
        {
            options.OpenComponent<DropDownListFieldSettings>(43);
            options.AddComponentParameter(44, "Value", "Value");
            options.AddComponentParameter(45, "Text", "Text");
            options.CloseComponent();
            options.AddMarkupContent(46, "\n                ");
            options.OpenComponent<DropDownListEvents<NotificationStatus?, SelectOption<NotificationStatus?>>>(47);
            options.AddComponentParameter(48, "ValueChange",
                EventCallback.Factory.Create<Syncfusion.Blazor.DropDowns.ChangeEventArgs<NotificationStatus?, SelectOption<NotificationStatus?>>>(
                    this, args => FilterAsync(args.Value, _search)));
            options.CloseComponent();
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(49, "\n            ");

        builder.OpenComponent<SfTextBox>(50);
        builder.AddComponentParameter(51, "Value", _search);
        builder.AddComponentParameter(52, "Placeholder", L["Notifications.Search"].Value);
        builder.AddComponentParameter(53, "Width", "260px");
        // Any committed change to the text reloads the list from offset zero with the current
        // status. A blank value drops the search parameter in Url.
        builder.AddComponentParameter(54, "ValueChanged", EventCallback.Factory.Create<string>(this, v => FilterAsync(_status, v)));
        builder.CloseComponent();
        builder.AddMarkupContent(55, "\n            ");

        builder.OpenElement(56, "span");
        builder.AddAttribute(57, "class", "app-message");
        // Shows the server's count of all matching notifications, not the number of rows loaded so
        // far.
        builder.AddContent(58, L["Notifications.Count", _page.Total].Value);
        builder.CloseElement();
    }

    private void RenderColumns(RenderTreeBuilder builder)
    {
        builder.OpenComponent<GridColumn>(60);
        builder.AddComponentParameter(61, "Field", "CreatedAt");
        builder.AddComponentParameter(62, "HeaderText", L["Notifications.CreatedAt"].Value);
        builder.AddComponentParameter(63, "Width", "160");
        builder.AddAttribute(64, "Template", (RenderFragment<object>)(context => cell =>
            cell.AddContent(65, ((NotificationDto)context).CreatedAt.ToLocalTime().ToString("g"))));
        builder.CloseComponent();
        builder.AddMarkupContent(66, "\n            ");

        builder.OpenComponent<GridColumn>(67);
        builder.AddComponentParameter(68, "Field", "RecipientName");
        builder.AddComponentParameter(69, "HeaderText", L["Notifications.Recipient"].Value);
        builder.AddComponentParameter(70, "Width", "260");
        builder.AddAttribute(71, "Template", (RenderFragment<object>)(context => cell =>
        {
            var notification = (NotificationDto)context;
            // Shows the name, or nothing when it is null. The grey part after it shows the first
            // non-null of Address, Email and Phone.
            cell.AddContent(72, notification.RecipientName ?? "");
            cell.AddContent(73, " ");
            cell.OpenElement(74, "span");
            cell.AddAttribute(75, "class", "app-message");
            cell.AddContent(76, notification.Address ?? notification.Email ?? notification.Phone);
            cell.CloseElement();
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(77, "\n            ");

        builder.OpenComponent<GridColumn>(78);
        builder.AddComponentParameter(79, "Field", "Subject");
        builder.AddComponentParameter(80, "HeaderText", L["Notifications.Subject"].Value);
        builder.AddComponentParameter(81, "MinWidth", "200");
        builder.CloseComponent();
        builder.AddMarkupContent(82, "\n            ");

        builder.OpenComponent<GridColumn>(83);
        builder.AddComponentParameter(84, "Field", "Status");
        builder.AddComponentParameter(85, "HeaderText", L["Common.Status"].Value);
        builder.AddComponentParameter(86, "Width", "160");
        builder.AddAttribute(87, "Template", (RenderFragment<object>)(context => cell =>
        {
            var notification = (NotificationDto)context;
            cell.OpenElement(88, "span");
            cell.AddAttribute(89, "class",
                notification.Status is NotificationStatus.Failed or NotificationStatus.Abandoned ? "app-error" : "");
            cell.AddContent(90, L.Enum(notification.Status));
            // The attempt count is appended for any status except Sent, once there has been at
            // least one attempt. For example, a failed notification tried 3 times reads as its
            // localised status followed by "(3)".
            if (notification.Attempts > 0 && notification.Status != NotificationStatus.Sent)
            {
                cell.OpenElement(91, "span");
                cell.AddAttribute(92, "class", "app-message");
                cell.AddContent(93, " (");
                cell.AddContent(94, notification.Attempts);
                cell.AddContent(95, ")");
                cell.CloseElement();
            }
            cell.CloseElement();
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(96, "\n            ");

        builder.OpenComponent<GridColumn>(97);
        builder.AddComponentParameter(98, "Field", "Channel");
        builder.AddComponentParameter(99, "HeaderText", L["Notifications.Channel"].Value);
        builder.AddComponentParameter(100, "Width", "120");
        builder.CloseComponent();
    }

    /// <summary>
    /// Every detail row shows the template key and its language. Reference, sent time and last
    /// error appear only when they have values.
    /// </summary>
    private void RenderDetail(RenderTreeBuilder builder, NotificationDto notification)
    {
        builder.OpenElement(102, "div");
        builder.AddAttribute(103, "class", "app-summary");

        builder.OpenElement(104, "div");
        builder.OpenElement(105, "span");
        builder.AddAttribute(106, "class", "app-label");
        builder.AddContent(107, L["Notifications.Template"].Value);
        builder.CloseElement();
        builder.AddContent(108, notification.Template);
        builder.AddContent(109, " (");
        builder.AddContent(110, notification.Language);
        builder.AddContent(111, ")");
        builder.CloseElement();

        if (notification.Reference != null)
        {
            builder.OpenElement(112, "div");
            builder.OpenElement(113, "span");
            builder.AddAttribute(114, "class", "app-label");
            builder.AddContent(115, L["Notifications.Reference"].Value);
            builder.CloseElement();
            builder.AddContent(116, notification.Reference);
            builder.CloseElement();
        }

        if (notification.SentAt is { } sentAt)
        {
            builder.OpenElement(117, "div");
            builder.OpenElement(118, "span");
            builder.AddAttribute(119, "class", "app-label");
            builder.AddContent(120, L["Notifications.SentAt"].Value);
            builder.CloseElement();
            builder.AddContent(121, sentAt.ToLocalTime().ToString("g"));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(122, "\n            ");

        builder.OpenElement(123, "pre");
        builder.AddAttribute(124, "class", "app-notification-body");
        // For the "sms" channel this shows the short body, or the subject when the short body is
        // null. Every other channel shows the full body. The pre element keeps the text's line
        // breaks.
        builder.AddContent(125, notification.Channel == "sms"
            ? notification.ShortBody ?? notification.Subject
            : notification.Body);
        builder.CloseElement();

        if (notification.LastError != null)
        {
            builder.OpenElement(126, "p");
            builder.AddAttribute(127, "class", "app-error");
            builder.AddContent(128, notification.LastError);
            builder.CloseElement();
        }
    }

    /// <summary>
    /// The language dropdown's ValueChange reloads templates for the picked language. Each template
    /// then renders as either the editor or the preview, depending on whether its Key equals
    /// _editing.
    /// </summary>
    private void RenderTemplates(RenderTreeBuilder builder)
    {
        builder.OpenElement(134, "div");
        builder.AddAttribute(135, "class", "app-toolbar");
        builder.OpenElement(136, "label");
        builder.AddAttribute(137, "class", "app-label");
        builder.AddContent(138, L["App.Language"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(139, "\n        ");
        builder.OpenComponent<SfDropDownList<string, SelectOption<string>>>(140);
        builder.AddComponentParameter(141, "DataSource", _languages);
        builder.AddComponentParameter(142, "Value", _language);
        builder.AddComponentParameter(143, "Width", "180px");
        builder.AddAttribute(144, "ChildContent", (RenderFragment)(options =>
        {
            options.OpenComponent<DropDownListFieldSettings>(145);
            options.AddComponentParameter(146, "Value", "Value");
            options.AddComponentParameter(147, "Text", "Text");
            options.CloseComponent();
            options.AddMarkupContent(148, "\n            ");
            options.OpenComponent<DropDownListEvents<string, SelectOption<string>>>(149);
            options.AddComponentParameter(150, "ValueChange",
                EventCallback.Factory.Create<Syncfusion.Blazor.DropDowns.ChangeEventArgs<string, SelectOption<string>>>(
                    this, args => LoadTemplatesAsync(args.Value)));
            options.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseElement();

        // The empty-list message shows before the first load completes and whenever the server
        // returns no templates for this language.
        if (_templates.Count == 0)
        {
            builder.OpenElement(151, "p");
            builder.AddAttribute(152, "class", "app-message");
            builder.AddContent(153, L["Notifications.NoTemplates"].Value);
            builder.CloseElement();
        }

        foreach (var template in _templates)
        {
            builder.OpenElement(154, "fieldset");
            builder.AddAttribute(155, "class", "app-fieldset");

            builder.OpenElement(156, "legend");
            // TitleKey is itself a localisation key, so the legend follows the UI language, not
            // the language whose templates are being edited.
            builder.AddContent(157, L[template.TitleKey].Value);
            builder.AddMarkupContent(158, "\n                ");
            builder.OpenElement(159, "code");
            builder.AddContent(160, template.Key);
            builder.CloseElement();
            // This badge marks templates whose wording has been changed from the built-in default.
            // The same flag gates the restore-default button in the preview.
            if (template.IsOverridden)
            {
                builder.OpenElement(161, "span");
                builder.AddAttribute(162, "class", "app-badge");
                builder.AddContent(163, L["Notifications.Overridden"].Value);
                builder.CloseElement();
            }
            builder.CloseElement();

            if (_editing == template.Key)
            {
                RenderEditor(builder, template);
            }
            else
            {
                RenderPreview(builder, template);
            }

            builder.CloseElement();
        }
    }

    /// <summary>
    /// Each text box is two-way bound to _draft through Value, ValueChanged and ValueExpression.
    /// Cancelling only clears _editing, so the draft is discarded without any request.
    /// </summary>
    private void RenderEditor(RenderTreeBuilder builder, NotificationTemplateDto template)
    {
        builder.OpenElement(164, "div");
        builder.AddAttribute(165, "class", "app-field");
        builder.OpenElement(166, "label");
        builder.AddAttribute(167, "class", "app-label");
        builder.AddContent(168, L["Notifications.Subject"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(169, "\n                    ");
        builder.OpenComponent<SfTextBox>(170);
        builder.AddComponentParameter(171, "Value", _draft.Subject);
        builder.AddComponentParameter(172, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _draft.Subject = value));
        builder.AddComponentParameter(173, "ValueExpression", (Expression<Func<string>>)(() => _draft.Subject));
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(174, "\n                ");

        builder.OpenElement(175, "div");
        builder.AddAttribute(176, "class", "app-field");
        builder.OpenElement(177, "label");
        builder.AddAttribute(178, "class", "app-label");
        builder.AddContent(179, L["Notifications.Body"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(180, "\n                    ");
        builder.OpenComponent<SfTextBox>(181);
        builder.AddComponentParameter(182, "Multiline", true);
        builder.AddComponentParameter(183, "HtmlAttributes", new Dictionary<string, object> { ["rows"] = "8" });
        builder.AddComponentParameter(184, "Value", _draft.Body);
        builder.AddComponentParameter(185, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _draft.Body = value));
        builder.AddComponentParameter(186, "ValueExpression", (Expression<Func<string>>)(() => _draft.Body));
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(187, "\n                ");

        builder.OpenElement(188, "div");
        builder.AddAttribute(189, "class", "app-field");
        builder.OpenElement(190, "label");
        builder.AddAttribute(191, "class", "app-label");
        builder.AddContent(192, L["Notifications.ShortBody"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(193, "\n                    ");
        builder.OpenComponent<SfTextBox>(194);
        builder.AddComponentParameter(195, "Multiline", true);
        builder.AddComponentParameter(196, "HtmlAttributes", new Dictionary<string, object> { ["rows"] = "2" });
        builder.AddComponentParameter(197, "Value", _draft.ShortBody);
        builder.AddComponentParameter(198, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _draft.ShortBody = value));
        builder.AddComponentParameter(199, "ValueExpression", (Expression<Func<string>>)(() => _draft.ShortBody));
        builder.CloseComponent();
        builder.AddMarkupContent(200, "\n                    ");
        builder.OpenElement(201, "div");
        builder.AddAttribute(202, "class", "app-message");
        builder.AddContent(203, L["Notifications.ShortBodyHint"].Value);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(204, "\n                ");

        builder.OpenElement(205, "p");
        builder.AddAttribute(206, "class", "app-message");
        // Wraps each template parameter in braces and joins them with commas. For example,
        // parameters "name" and "date" become "{name}, {date}" in the hint.
        builder.AddContent(207, L["Notifications.Parameters", string.Join(", ", template.Parameters.Select(p => "{" + p + "}"))].Value);
        builder.CloseElement();
        builder.AddMarkupContent(208, "\n                ");

        builder.OpenElement(209, "div");
        builder.AddAttribute(210, "class", "app-toolbar");
        builder.OpenComponent<SfButton>(211);
        builder.AddComponentParameter(212, "CssClass", "e-primary");
        // Saving sends _draft for this template's key under the language currently selected in the
        // dropdown.
        builder.AddComponentParameter(213, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SaveTemplateAsync(template)));
        builder.AddAttribute(214, "ChildContent", (RenderFragment)(button => button.AddContent(215, L["Common.Save"].Value)));
        builder.CloseComponent();
        builder.AddMarkupContent(216, "\n                    ");
        builder.OpenComponent<SfButton>(217);
        builder.AddComponentParameter(218, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _editing = null));
        builder.AddAttribute(219, "ChildContent", (RenderFragment)(button => button.AddContent(220, L["Common.Cancel"].Value)));
        builder.CloseComponent();
        builder.CloseElement();
    }

    /// <summary>
    /// Shows the stored wording read-only, with buttons to edit, restore the default and send a
    /// test.
    /// </summary>
    private void RenderPreview(RenderTreeBuilder builder, NotificationTemplateDto template)
    {
        builder.OpenElement(221, "p");
        builder.OpenElement(222, "strong");
        builder.AddContent(223, template.Subject);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(224, "\n                ");

        builder.OpenElement(225, "pre");
        builder.AddAttribute(226, "class", "app-notification-body");
        builder.AddContent(227, template.Body);
        builder.CloseElement();

        // A short body that is null, empty or only whitespace is left out of the preview.
        if (!string.IsNullOrWhiteSpace(template.ShortBody))
        {
            builder.OpenElement(228, "p");
            builder.OpenElement(229, "span");
            builder.AddAttribute(230, "class", "app-label");
            builder.AddContent(231, L["Notifications.ShortBody"].Value);
            builder.AddContent(232, ":");
            builder.CloseElement();
            builder.AddContent(233, " ");
            builder.AddContent(234, template.ShortBody);
            builder.CloseElement();
        }

        builder.OpenElement(235, "div");
        builder.AddAttribute(236, "class", "app-toolbar");
        builder.OpenComponent<SfButton>(237);
        builder.AddComponentParameter(238, "CssClass", "e-small");
        builder.AddComponentParameter(239, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Edit(template)));
        builder.AddAttribute(240, "ChildContent", (RenderFragment)(button => button.AddContent(241, L["Common.Edit"].Value)));
        builder.CloseComponent();

        // The restore button is offered only for overridden templates, because built-in wording
        // has nothing to reset.
        if (template.IsOverridden)
        {
            builder.OpenComponent<SfButton>(242);
            builder.AddComponentParameter(243, "CssClass", "e-small e-flat");
            builder.AddComponentParameter(244, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ResetTemplateAsync(template)));
            builder.AddAttribute(245, "ChildContent", (RenderFragment)(button => button.AddContent(246, L["Notifications.RestoreDefault"].Value)));
            builder.CloseComponent();
        }

        builder.OpenComponent<SfTextBox>(247);
        builder.AddComponentParameter(248, "Placeholder", L["Notifications.TestAddress"].Value);
        builder.AddComponentParameter(249, "Width", "240px");
        // The box is bound to the shared _testAddress, not to this template, so SendTestAsync for
        // any template reads the same address.
        builder.AddComponentParameter(250, "Value", _testAddress);
        builder.AddComponentParameter(251, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _testAddress = value));
        builder.AddComponentParameter(252, "ValueExpression", (Expression<Func<string>>)(() => _testAddress));
        builder.CloseComponent();
        builder.AddMarkupContent(253, "\n                    ");

        builder.OpenComponent<SfButton>(254);
        builder.AddComponentParameter(255, "CssClass", "e-small e-flat");
        builder.AddComponentParameter(256, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SendTestAsync(template)));
        builder.AddAttribute(257, "ChildContent", (RenderFragment)(button => button.AddContent(258, L["Notifications.SendTest"].Value)));
        builder.CloseComponent();
        builder.CloseElement();
    }

    /// <summary>
    /// Both option lists and the language are set before the first await. The first render, which
    /// Blazor runs when this method first yields, therefore already has them. The channels are
    /// fetched before the first history page.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        // Starts with an "All" entry whose value is null, followed by one localised entry per
        // NotificationStatus value, in enum order.
        _statuses =
        [
            new(null, L["Common.All"]),
            .. Enum.GetValues<NotificationStatus>().Select(s => new SelectOption<NotificationStatus?>(s, L.Enum(s))),
        ];
        // Each supported culture code becomes an option labelled with its native name. A code with
        // no native name is labelled with the code itself.
        _languages = [.. SupportedCultures.All.Select(l =>
            new SelectOption<string>(l, SupportedCultures.NativeNames.GetValueOrDefault(l, l)))];
        // Uses the UI culture's two-letter language when it is among the supported cultures, and
        // otherwise falls back to "pl".
        _language = SupportedCultures.All.Contains(System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName)
            ? System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName : "pl";

        await TryAsync(async () => _channels = await Api.GetAsync<List<string>>("api/admin/notifications/channels"));
        await LoadAsync();
    }

    // ---- history ----
    private Task LoadAsync()
    {
        _skip = 0;
        // Replaces _page entirely with the first 50 matches for the current filters.
        return TryAsync(async () => _page = await Api.GetAsync<NotificationPageDto>(Url(0)));
    }

    private async Task MoreAsync()
    {
        // The offset is computed before the await from the rows already loaded, so the next
        // request continues where the list ends.
        var skip = _skip + _page.Items.Count;
        await TryAsync(async () =>
        {
            var page = await Api.GetAsync<NotificationPageDto>(Url(skip));
            // Appends the new rows after the existing ones and takes the total from the newest
            // response.
            _page = new NotificationPageDto(page.Total, [.. _page.Items, .. page.Items]);
        });
    }

    /// <summary>
    /// Always asks for 50 rows. For example, skip 50 with status Failed and search "a b" gives
    /// "api/admin/notifications?skip=50&amp;take=50&amp;status=Failed&amp;search=a%20b". The status
    /// enum appears by name, and the search text is escaped with Uri.EscapeDataString.
    /// </summary>
    private string Url(int skip) =>
        $"api/admin/notifications?skip={skip}&take=50"
        + (_status is { } s ? $"&status={s}" : "")
        + (string.IsNullOrWhiteSpace(_search) ? "" : "&search=" + Uri.EscapeDataString(_search));

    /// <summary>
    /// Stores both filters first, because Url reads the fields rather than parameters. Every filter
    /// change then restarts from offset zero.
    /// </summary>
    private Task FilterAsync(NotificationStatus? status, string? search)
    {
        _status = status;
        _search = search;
        return LoadAsync();
    }

    private async Task RetryAsync(Guid id)
    {
        // Posts an empty object as the body. The history reloads only when TryAsync reports true,
        // which also resets paging to the first 50 rows.
        if (await TryAsync(() => Api.PostAsync($"api/admin/notifications/{id}/retry", new object()), "Notifications.Retried"))
        {
            await LoadAsync();
        }
    }

    private async Task CancelAsync(Guid id)
    {
        // Follows the same pattern as RetryAsync: an empty body, then a reload from offset zero
        // only when TryAsync returns true.
        if (await TryAsync(() => Api.PostAsync($"api/admin/notifications/{id}/cancel", new object()), "Notifications.Cancelled"))
        {
            await LoadAsync();
        }
    }

    // ---- templates ----
    private Task ShowTemplatesAsync()
    {
        // The tab is switched before the fetch starts, so the templates tab renders at once with
        // the previous _templates until the new list arrives.
        _tab = 1;
        return LoadTemplatesAsync(_language);
    }

    private Task LoadTemplatesAsync(string language)
    {
        // The language and editor state are updated before the request. Any open draft is dropped
        // whether or not the fetch succeeds.
        _language = language;
        _editing = null;
        return TryAsync(async () => _templates = await Api.GetAsync<List<NotificationTemplateDto>>(
            $"api/admin/notifications/templates/{language}"));
    }

    private void Edit(NotificationTemplateDto template)
    {
        _editing = template.Key;
        // Copies the three text fields into a fresh request, so the preview's DTO is untouched
        // while editing. Opening another template replaces this draft and drops unsaved text.
        _draft = new SaveNotificationTemplateRequest
        {
            Subject = template.Subject,
            Body = template.Body,
            ShortBody = template.ShortBody,
        };
    }

    private async Task SaveTemplateAsync(NotificationTemplateDto template)
    {
        // On success, reloading through LoadTemplatesAsync also closes the editor. On failure, the
        // editor stays open with the draft intact.
        if (await TryAsync(() => Api.PutAsync($"api/admin/notifications/templates/{template.Key}/{_language}", _draft), "Common.Saved"))
        {
            await LoadTemplatesAsync(_language);
        }
    }

    private async Task ResetTemplateAsync(NotificationTemplateDto template)
    {
        // Deletes this key's wording for the current language, then reloads so the list shows what
        // the server now returns for that key.
        if (await TryAsync(() => Api.DeleteAsync($"api/admin/notifications/templates/{template.Key}/{_language}"),
            "Notifications.Restored"))
        {
            await LoadTemplatesAsync(_language);
        }
    }

    /// <summary>
    /// Sends the template's current wording right now through the configured channels (N2.14):
    /// the administrator reads what people receive instead of guessing, before customers do.
    /// An address with an @ goes to the e-mail channel, anything else to the SMS one.
    /// </summary>
    private Task SendTestAsync(NotificationTemplateDto template)
    {
        // A null box becomes the empty string. Since that has no '@', a blank box sends Email as
        // null and Phone as the empty string.
        var address = _testAddress?.Trim() ?? "";
        var request = new TestNotificationRequest
        {
            Template = template.Key,
            Language = _language,
            Email = address.Contains('@') ? address : null,
            Phone = address.Contains('@') ? null : address,
        };

        // The CreatedResponse result is not used. The returned task is TryAsync's, and the
        // template list is not reloaded afterwards.
        return TryAsync(() => Api.PostAsync<CreatedResponse>("api/admin/notifications/test", request),
            "Notifications.TestQueued");
    }
}
