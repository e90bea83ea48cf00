/*
 * Shows one mail message as a Blazor component whose markup is built by hand in BuildRenderTree:
 * header fields, record links, color categories, assignee, action buttons, an extension slot,
 * attachments and the body. Actions that change the message go out as REST calls through Api and
 * raise OnChanged only when TryAsync reports success, so the parent can reload Message. Reply and
 * forward do not send anything: they build a SendMailRequest and hand it to OnReply. Assignees are
 * fetched on every parameter set, while customers are loaded once, lazily, after the link panel
 * first renders.
 */
using System.Linq.Expressions;
using System.Net;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Syncfusion.Blazor.Buttons;
using Syncfusion.Blazor.DropDowns;
using PrileNix.Contracts;
using PrileNix.Contracts.Client;
using PrileNix.Mail.Contracts;
using PrileNix.Sales.Contracts;

namespace PrileNix.Mail.Client;

public class MessageView : PluginComponentBase
{
    /// <summary>
    /// Used only by DownloadAsync to turn fetched attachment bytes into a browser download.
    /// </summary>
    [Inject] private Microsoft.JSInterop.IJSRuntime Js { get; set; } = default!;

    [Parameter, EditorRequired] public MailMessageDto Message { get; set; } = default!;
    /// <summary>
    /// Receives prefilled drafts from both ReplyAsync and ForwardAsync; the parent decides how to
    /// edit and send them.
    /// </summary>
    [Parameter] public EventCallback<SendMailRequest> OnReply { get; set; }
    /// <summary>
    /// Raised after each successful server change (flags, assignment, link, unlink, color), so the
    /// parent can supply a fresh Message.
    /// </summary>
    [Parameter] public EventCallback OnChanged { get; set; }
    [Parameter] public IReadOnlyList<MailCategoryDto> Categories { get; set; } = Array.Empty<MailCategoryDto>();

    /// <summary>
    /// Forwarded unchanged to the parent when the user clicks the show-images link above a body
    /// with blocked images.
    /// </summary>
    [Parameter] public EventCallback ShowImagesChanged { get; set; }

    /// <summary>
    /// True while the customer link panel is open. It is toggled by the Link button, reset by
    /// OnParametersSetAsync and LinkCustomerAsync, and also gates the lazy customer load.
    /// </summary>
    private bool _linking;
    /// <summary>
    /// Set before the first customer fetch so OnAfterRenderAsync never fetches again, even when the
    /// list comes back empty.
    /// </summary>
    private bool _customersLoaded;
    /// <summary>
    /// Customer picked in the link panel. It stays null until a choice is made, which keeps the
    /// second Link button disabled.
    /// </summary>
    private Guid? _customerId;
    private List<CustomerDto> _customers = new();
    private List<Assignee> _assignees = new();

    /// <summary>
    /// Row shape for the assignee dropdown, filled from the assignees endpoint; the field settings
    /// map Id to the value and Name to the text.
    /// </summary>
    private sealed record Assignee(Guid Id, string Name);

    /// <summary>
    /// The sequence numbers are fixed per source position, as Blazor's diffing expects. Loop bodies
    /// reuse the same numbers for every item.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "app-mail-message");

        builder.OpenElement(2, "h2");
        builder.AddContent(3, string.IsNullOrWhiteSpace(Message.Subject) ? (string)L["Mail.NoSubject"] : Message.Subject);
        builder.CloseElement();
        builder.AddMarkupContent(4, "\n    ");

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "app-summary");

        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "app-mail-from");
        builder.OpenElement(9, "span");
        builder.AddAttribute(10, "class", "app-label");
        builder.AddContent(11, (string)L["Mail.From"]);
        builder.CloseElement();
        builder.AddMarkupContent(12, "\n            ");
        builder.OpenComponent<InitialsAvatar>(13);
        builder.AddComponentParameter(14, "Name", Message.FromName);
        builder.AddComponentParameter(15, "Email", Message.FromAddress);
        builder.AddComponentParameter(16, "Size", 28);
        builder.CloseComponent();
        builder.AddMarkupContent(17, "\n            ");
        // Without a display name only the address is shown; otherwise the form is "Name
        // <address>". SlotParameters builds "From" the same way.
        builder.AddContent(18, Message.FromName is null ? Message.FromAddress : $"{Message.FromName} <{Message.FromAddress}>");
        builder.CloseElement();
        builder.AddMarkupContent(19, "\n        ");

        builder.OpenElement(20, "div");
        builder.OpenElement(21, "span");
        builder.AddAttribute(22, "class", "app-label");
        builder.AddContent(23, (string)L["Mail.To"]);
        builder.CloseElement();
        builder.AddContent(24, Message.To);
        builder.CloseElement();

        if (Message.Cc is { } cc)
        {
            builder.OpenElement(25, "div");
            builder.OpenElement(26, "span");
            builder.AddAttribute(27, "class", "app-label");
            builder.AddContent(28, (string)L["Mail.Cc"]);
            builder.CloseElement();
            builder.AddContent(29, cc);
            builder.CloseElement();
        }

        builder.OpenElement(30, "div");
        builder.OpenElement(31, "span");
        builder.AddAttribute(32, "class", "app-label");
        builder.AddContent(33, (string)L["Common.Date"]);
        builder.CloseElement();
        // Converted to the viewer's local time and formatted with the short "g" pattern of the
        // current culture.
        builder.AddContent(34, Message.Date.ToLocalTime().ToString("g"));
        builder.CloseElement();
        builder.AddMarkupContent(35, "\n        ");

        builder.OpenElement(36, "div");
        builder.OpenElement(37, "span");
        builder.AddAttribute(38, "class", "app-label");
        builder.AddContent(39, (string)L["Mail.Links"]);
        builder.CloseElement();
        // Each link gets a badge with a navigation anchor and an unlink anchor. An unknown Kind
        // yields an empty href from LinkUrl.
        foreach (var link in Message.Links)
        {
            builder.OpenElement(40, "span");
            builder.AddAttribute(41, "class", "app-badge");
            builder.OpenElement(42, "a");
            builder.AddAttribute(43, "href", LinkUrl(link));
            builder.AddContent(44, link.Title);
            builder.CloseElement();
            builder.AddMarkupContent(45, "\n                    ");
            builder.OpenElement(46, "a");
            builder.AddAttribute(47, "href", "");
            builder.AddAttribute(48, "title", (string)L["Mail.Unlink"]);
            builder.AddAttribute(49, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => UnlinkAsync(link)));
            // The unlink anchor has href "", so preventDefault is what stops a navigation while
            // UnlinkAsync runs.
            builder.AddEventPreventDefaultAttribute(50, "onclick", true);
            builder.AddMarkupContent(51, "✕");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.OpenComponent<SfButton>(52);
        builder.AddComponentParameter(53, "CssClass", "e-small e-flat");
        // Only flips the flag. The rerender then shows the panel, and OnAfterRenderAsync starts
        // the customer fetch if none was done yet.
        builder.AddComponentParameter(54, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _linking = !_linking; }));
        builder.AddAttribute(55, "ChildContent", (RenderFragment)(b => b.AddContent(56, (string)L["Mail.Link"])));
        builder.CloseComponent();
        builder.CloseElement();

        if (_linking)
        {
            builder.OpenElement(57, "div");
            builder.AddAttribute(58, "class", "app-toolbar");
            builder.OpenComponent<SfDropDownList<Guid?, CustomerDto>>(59);
            builder.AddComponentParameter(60, "DataSource", (IEnumerable<CustomerDto>)_customers);
            builder.AddComponentParameter(61, "AllowFiltering", true);
            builder.AddComponentParameter(62, "Placeholder", (string)L["Mail.LinkCustomer"]);
            builder.AddComponentParameter(63, "FilterType", FilterType.Contains);
            builder.AddComponentParameter(64, "Value", _customerId);
            // Only stores the pick locally; nothing is saved until the panel's Link button runs
            // LinkCustomerAsync.
            builder.AddComponentParameter(65, "ValueChanged", EventCallback.Factory.Create<Guid?>(this, value => { _customerId = value; }));
            builder.AddComponentParameter(66, "ValueExpression", (Expression<Func<Guid?>>)(() => _customerId));
            builder.AddAttribute(67, "ChildContent", (RenderFragment)(b =>
            {
                b.OpenComponent<DropDownListFieldSettings>(68);
                b.AddComponentParameter(69, "Value", "Id");
                b.AddComponentParameter(70, "Text", "Label");
                b.CloseComponent();
            }));
            builder.CloseComponent();
            builder.AddMarkupContent(71, "\n                ");
            builder.OpenComponent<SfButton>(72);
            builder.AddComponentParameter(73, "CssClass", "e-small");
            builder.AddComponentParameter(74, "Disabled", !_customerId.HasValue);
            builder.AddComponentParameter(75, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, LinkCustomerAsync));
            builder.AddAttribute(76, "ChildContent", (RenderFragment)(b => b.AddContent(77, (string)L["Mail.Link"])));
            builder.CloseComponent();
            builder.CloseElement();
        }

        // The whole category row, including the ColorMenu, is left out when no categories are
        // supplied.
        if (Categories.Count > 0)
        {
            builder.OpenElement(78, "div");
            builder.AddAttribute(79, "class", "app-toolbar");
            builder.OpenElement(80, "span");
            builder.AddAttribute(81, "class", "app-label");
            builder.AddContent(82, (string)L["Mail.Color.Title"]);
            builder.CloseElement();
            // Badges are shown only for categories whose Id appears in Message.CategoryIds. The
            // color goes in through a CSS custom property.
            foreach (var category in Categories.Where(c => Message.CategoryIds.Contains(c.Id)))
            {
                builder.OpenElement(83, "span");
                builder.AddAttribute(84, "class", "app-badge app-mail-label");
                builder.AddAttribute(85, "style", "--app-mail-color: " + category.Color);
                builder.AddContent(86, category.Name);
                builder.CloseElement();
            }
            // ColorMenu works on a collection of message ids, so this single message is wrapped in
            // a one-element collection.
            IReadOnlyCollection<Guid> messageIds = [Message.Id];
            builder.OpenComponent<ColorMenu>(87);
            builder.AddComponentParameter(88, "Categories", Categories);
            builder.AddComponentParameter(89, "MessageIds", messageIds);
            // Tells ColorMenu which categories this message already carries.
            builder.AddComponentParameter(90, "AllHave", new Func<Guid, bool>(id => Message.CategoryIds.Contains(id)));
            builder.AddComponentParameter(91, "OnDone", EventCallback.Factory.Create<MailBulkResult>(this, () => OnChanged.InvokeAsync()));
            builder.CloseComponent();
            builder.CloseElement();
        }

        builder.OpenElement(92, "div");
        builder.AddAttribute(93, "class", "app-toolbar");
        builder.OpenElement(94, "span");
        builder.AddAttribute(95, "class", "app-label");
        builder.AddContent(96, (string)L["Mail.AssignedTo"]);
        builder.CloseElement();
        builder.AddMarkupContent(97, "\n            ");
        builder.OpenComponent<SfDropDownList<Guid?, Assignee>>(98);
        builder.AddComponentParameter(99, "DataSource", (IEnumerable<Assignee>)_assignees);
        // The shown value comes straight from Message.AssignedUserId and is not stored locally. A
        // change calls AssignAsync, and the display follows whatever Message the parent passes
        // next.
        builder.AddComponentParameter(100, "Value", Message.AssignedUserId);
        builder.AddComponentParameter(101, "ShowClearButton", true);
        // Pressing the clear button delivers null here, which AssignAsync turns into an unassign
        // request.
        builder.AddComponentParameter(102, "ValueChanged", EventCallback.Factory.Create<Guid?>(this, id => AssignAsync(id)));
        builder.AddComponentParameter(103, "Placeholder", (string)L["Mail.Nobody"]);
        builder.AddAttribute(104, "ChildContent", (RenderFragment)(b =>
        {
            b.OpenComponent<DropDownListFieldSettings>(105);
            b.AddComponentParameter(106, "Value", "Id");
            b.AddComponentParameter(107, "Text", "Name");
            b.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(108, "\n\n    ");

        builder.OpenElement(109, "div");
        builder.AddAttribute(110, "class", "app-toolbar");
        builder.OpenComponent<SfButton>(111);
        builder.AddComponentParameter(112, "IconCss", "e-icons e-reply");
        builder.AddComponentParameter(113, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ReplyAsync(false)));
        builder.AddAttribute(114, "ChildContent", (RenderFragment)(b => b.AddContent(115, (string)L["Mail.Reply"])));
        builder.CloseComponent();
        builder.AddMarkupContent(116, "\n        ");
        builder.OpenComponent<SfButton>(117);
        builder.AddComponentParameter(118, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ReplyAsync(true)));
        builder.AddAttribute(119, "ChildContent", (RenderFragment)(b => b.AddContent(120, (string)L["Mail.ReplyAll"])));
        builder.CloseComponent();
        builder.AddMarkupContent(121, "\n        ");
        builder.OpenComponent<SfButton>(122);
        builder.AddComponentParameter(123, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ForwardAsync));
        builder.AddAttribute(124, "ChildContent", (RenderFragment)(b => b.AddContent(125, (string)L["Mail.Forward"])));
        builder.CloseComponent();
        builder.AddMarkupContent(126, "\n        ");
        builder.OpenComponent<SfButton>(127);
        builder.AddComponentParameter(128, "CssClass", "e-flat");
        builder.AddComponentParameter(129, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this,
            () => FlagsAsync(new UpdateMailFlagsRequest { Seen = false })));
        builder.AddAttribute(130, "ChildContent", (RenderFragment)(b => b.AddContent(131, (string)L["Mail.MarkUnread"])));
        builder.CloseComponent();
        builder.AddMarkupContent(132, "\n        ");
        builder.OpenComponent<SfButton>(133);
        builder.AddComponentParameter(134, "CssClass", "e-flat");
        builder.AddComponentParameter(135, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this,
            () => FlagsAsync(new UpdateMailFlagsRequest { Flagged = !Message.Flagged })));
        builder.AddAttribute(136, "ChildContent", (RenderFragment)(b => b.AddContent(137,
            Message.Flagged ? "★ " + (string)L["Mail.Unflag"] : "☆ " + (string)L["Mail.Flag"])));
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(138, "\n\n    ");

        builder.OpenComponent<ExtensionSlot>(139);
        builder.AddComponentParameter(140, "Name", "mail.message");
        builder.AddComponentParameter(141, "Parameters", (IDictionary<string, object>)SlotParameters);
        // Keyed on the message id, so switching to another message makes Blazor build a new
        // ExtensionSlot instead of reusing the old one with new parameters.
        builder.SetKey(Message.Id);
        builder.CloseComponent();

        if (Message.Attachments.Count > 0)
        {
            builder.OpenElement(142, "div");
            builder.AddAttribute(143, "class", "app-toolbar");
            foreach (var attachment in Message.Attachments)
            {
                builder.OpenComponent<SfButton>(144);
                builder.AddComponentParameter(145, "CssClass", "e-small e-flat");
                builder.AddComponentParameter(146, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DownloadAsync(attachment)));
                builder.AddAttribute(147, "ChildContent", (RenderFragment)(b =>
                {
                    b.AddMarkupContent(148, "📎 ");
                    b.AddContent(149, attachment.FileName);
                    b.AddContent(150, " (");
                    b.AddContent(151, ComposeDialog.Size(attachment.Size));
                    b.AddContent(152, ")");
                }));
                builder.CloseComponent();
            }
            builder.CloseElement();
        }

        if (Message.Html is { } html)
        {
            // The notice sits above the frame; its link only raises ShowImagesChanged, and the
            // parent decides how to reload.
            if (Message.HasBlockedImages)
            {
                builder.OpenElement(153, "p");
                builder.AddAttribute(154, "class", "app-message");
                builder.AddContent(155, (string)L["Mail.ImagesBlocked"]);
                builder.AddContent(156, " ");
                builder.OpenElement(157, "a");
                builder.AddAttribute(158, "href", "");
                builder.AddAttribute(159, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowImagesChanged));
                builder.AddEventPreventDefaultAttribute(160, "onclick", true);
                builder.AddContent(161, (string)L["Mail.ShowImages"]);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.OpenElement(162, "iframe");
            builder.AddAttribute(163, "class", "app-mail-frame");
            // The sandbox leaves out allow-scripts and allow-same-origin, so the message markup
            // runs no scripts and gets an opaque origin. Links may still open new windows that are
            // not sandboxed.
            builder.AddAttribute(164, "sandbox", "allow-popups allow-popups-to-escape-sandbox");
            builder.AddAttribute(165, "srcdoc", html);
            builder.AddAttribute(166, "title", Message.Subject);
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(167, "pre");
            builder.AddAttribute(168, "class", "app-mail-text");
            // Used when there is no HTML body. A pre element keeps the text's line breaks and
            // spacing.
            builder.AddContent(169, Message.TextBody);
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Rebuilt on every render, so the slot always sees the current message. When there is no text
    /// body, "Text" falls back to text stripped from the HTML, and the links are copied into
    /// RecordLink values.
    /// </summary>
    private Dictionary<string, object> SlotParameters => new()
    {
        ["MessageId"] = Message.Id, ["Subject"] = Message.Subject,
        ["From"] = Message.FromName is null ? Message.FromAddress : $"{Message.FromName} <{Message.FromAddress}>",
        ["Date"] = Message.Date,
        ["Text"] = Message.TextBody ?? PlainText(Message.Html),
        ["Links"] = Message.Links.Select(l => new RecordLink(l.Kind, l.TargetId, l.Title)).ToList(),
    };

    private static string PlainText(string? html)
    {
        if (string.IsNullOrEmpty(html)) return "";
        // Closing block tags and br become newlines first, so paragraphs and rows stay on separate
        // lines once all other tags are stripped.
        var blocksOnly = Regex.Replace(html, "<(br|/p|/div|/li|/tr|/h\\d)[^>]*>", "\n", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        // Script and style elements are removed with their content. The backreference makes the
        // closing tag match the opening name, and Singleline lets the body span lines.
        blocksOnly = Regex.Replace(blocksOnly, "<(script|style)[^>]*>.*?</\\1>", "", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Singleline);
        // Decoding happens last, so an encoded "&lt;b&gt;" becomes a visible "<b>" and is not
        // taken for a tag. Example: "<p>a &lt;b&gt;</p><script>x</script>" gives "a <b>\n".
        return WebUtility.HtmlDecode(Regex.Replace(blocksOnly, "<[^>]+>", ""));
    }

    protected override async Task OnParametersSetAsync()
    {
        // Closes the link panel whenever parameters arrive, for example on a switch to another
        // message. _customerId is not reset here.
        _linking = false;
        // The assignee list belongs to the message's account, so it is fetched again on every
        // parameter set.
        await TryAsync(async () => _assignees = await Api.GetAsync<List<Assignee>>(
            $"api/mail/accounts/{Message.AccountId}/assignees"));
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // The fetch waits until the panel has been opened and rendered. The loaded flag stops the
        // StateHasChanged below from causing another fetch on the next render.
        if (_linking && _customers.Count == 0 && !_customersLoaded)
        {
            _customersLoaded = true;
            await TryAsync(async () => _customers = await Api.GetAsync<List<CustomerDto>>("api/sales/customers"));
            StateHasChanged(); // a Syncfusion-listát csak a kapott adat UTÁN érdemes renderelni
        }
    }

    /// <summary>
    /// Maps a link kind to a relative route. Any other kind gives an empty string.
    /// </summary>
    private static string LinkUrl(MailLinkDto link) => link.Kind switch
    {
        "customer" => $"sales/customers/{link.TargetId}",
        "sales.document" => $"sales/documents/{link.TargetId}",
        "sales.order" => $"sales/orders/{link.TargetId}",
        _ => "",
    };

    private async Task ReplyAsync(bool all)
    {
        // For a message this account sent, the reply goes back to its original recipients;
        // otherwise it goes to the sender.
        var from = Message.Outgoing ? Message.To : Message.FromAddress;
        // For reply-all, To (only for received messages) and Cc are split on commas, trimmed and
        // joined. Entries that contain the account's own address are dropped. Example: incoming,
        // To "me@x, b@y", Cc "c@z", account "me@x" gives "b@y, c@z".
        var cc = all ? string.Join(", ",
            new[] { Message.Outgoing ? null : Message.To, Message.Cc }
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .SelectMany(x => x!.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            .Where(a => !a.Contains(Message.AccountEmail, StringComparison.OrdinalIgnoreCase))) : null;
        await OnReply.InvokeAsync(new SendMailRequest
        {
            AccountId = Message.AccountId,
            To = from,
            Cc = string.IsNullOrWhiteSpace(cc) ? null : cc,
            Subject = Message.Subject.StartsWith("Re:", StringComparison.OrdinalIgnoreCase) ? Message.Subject : "Re: " + Message.Subject,
            Body = "\n\n" + Quote(),
            ReplyToMessageId = Message.Id,
            Links = Message.Links.Select(l => new MailLinkRequest { Kind = l.Kind, TargetId = l.TargetId }).ToList(),
        });
    }

    /// <summary>
    /// Unlike a reply, a forward has no recipient set. It passes every attachment id so the parent
    /// can include the original files.
    /// </summary>
    private Task ForwardAsync()
        => OnReply.InvokeAsync(new SendMailRequest
        {
            AccountId = Message.AccountId,
            Subject = Message.Subject.StartsWith("Fwd:", StringComparison.OrdinalIgnoreCase) ? Message.Subject : "Fwd: " + Message.Subject,
            Body = "\n\n" + Quote(),
            ReplyToMessageId = Message.Id,
            ForwardAttachmentIds = Message.Attachments.Select(a => a.Id).ToList(),
            Links = Message.Links.Select(l => new MailLinkRequest { Kind = l.Kind, TargetId = l.TargetId }).ToList(),
        });

    /// <summary>
    /// Only the plain-text body is quoted. For an HTML-only message the text is empty, and the
    /// quote is the header line plus a single "&gt; ".
    /// </summary>
    private string Quote()
    {
        var text = Message.TextBody ?? "";
        // Header "date, sender:" uses the display name when there is one. Each line gets "> " and
        // loses a trailing \r, so "a\r\nb" becomes "> a\n> b".
        return $"{Message.Date.ToLocalTime():g}, {Message.FromName ?? Message.FromAddress}:" + "\n"
            + string.Join("\n", text.Split('\n').Select(l => "> " + l.TrimEnd('\r')));
    }

    private async Task FlagsAsync(UpdateMailFlagsRequest request)
    {
        // OnChanged is raised only when TryAsync returns true, so a failed request leaves the
        // parent's data untouched.
        if (await TryAsync(() => Api.PutAsync($"api/mail/messages/{Message.Id}/flags", request)))
            await OnChanged.InvokeAsync();
    }

    private async Task AssignAsync(Guid? id)
    {
        // Null from the dropdown's clear button is sent as an explicit Unassign flag. A null
        // AssignedUserId would look the same as the other flag requests, which leave it unset.
        await FlagsAsync(id is null
            ? new UpdateMailFlagsRequest { Unassign = true }
            : new UpdateMailFlagsRequest { AssignedUserId = id });
    }

    private async Task LinkCustomerAsync()
    {
        // Does nothing unless a customer is picked. The panel closes only after TryAsync reports
        // success, so after a failure it stays open for another try.
        if (_customerId is Guid id && await TryAsync(() => Api.PostAsync($"api/mail/messages/{Message.Id}/links",
                new MailLinkRequest { Kind = "customer", TargetId = id })))
        {
            _linking = false;
            await OnChanged.InvokeAsync();
        }
    }

    private async Task UnlinkAsync(MailLinkDto link)
    {
        // The link is identified by its kind and target id in the path.
        if (await TryAsync(() => Api.DeleteAsync($"api/mail/messages/{Message.Id}/links/{link.Kind}/{link.TargetId}")))
            await OnChanged.InvokeAsync();
    }

    /// <summary>
    /// The whole download runs inside TryAsync. The bytes are fetched from the API, a JS helper
    /// makes an object URL with the attachment's content type, and a second helper starts the
    /// download under the original file name.
    /// </summary>
    private async Task DownloadAsync(MailAttachmentDto attachment) => await TryAsync(async () =>
    {
        var bytes = await Api.GetBytesAsync($"api/mail/attachments/{attachment.Id}");
        var url = await Js.InvokeAsync<string>("prilenix.createObjectUrl", bytes, attachment.ContentType);
        await Js.InvokeVoidAsync("prilenix.downloadUrl", url, attachment.FileName);
    });
}
