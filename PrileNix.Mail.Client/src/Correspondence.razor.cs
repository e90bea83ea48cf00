/*
 * Lists the mail messages linked to one target, identified by Kind and TargetId, and lets the user
 * open, reply to and reload them. The list is fetched from api/mail/linked/{Kind}/{TargetId}
 * whenever parameters are set. Clicking a row fetches the full message and shows it in a dialog. A
 * reply closes that dialog and hands the request to the compose dialog, whose completion reloads
 * the list. The compose dialog is captured while rendering and exposed through Compose, so parent
 * components can open it after the first render.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using PrileNix.Contracts.Client;
using PrileNix.Contracts.Client.Forms;
using PrileNix.Mail.Contracts;

namespace PrileNix.Mail.Client;

public class Correspondence : PluginComponentBase
{
    /// <summary>
    /// Kind goes straight into the request path as a segment, for example "customer" gives
    /// api/mail/linked/customer/{TargetId}.
    /// </summary>
    [Parameter, EditorRequired] public string Kind { get; set; } = "";
    [Parameter, EditorRequired] public Guid TargetId { get; set; }

    /// <summary>
    /// Starts empty, so until the first load completes the component shows the no-correspondence
    /// text rather than a table.
    /// </summary>
    private List<MailMessageSummaryDto> _messages = [];
    /// <summary>
    /// Holds the last opened message even after the dialog closes; the dialog title and the reply
    /// attachments are read from it.
    /// </summary>
    private MailMessageDto? _message;
    /// <summary>
    /// Set true only after a message loads successfully; cleared by the dialog's VisibleChanged and
    /// by ReplyAsync.
    /// </summary>
    private bool _open;
    private ComposeDialog? _compose;
    /// <summary>
    /// Null until the reference capture below has run during a render.
    /// </summary>
    public ComposeDialog? Compose => _compose;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (_messages.Count == 0)
        {
            builder.OpenElement(0, "p");
            builder.AddAttribute(1, "class", "app-message");
            builder.AddContent(2, (string)L["Mail.NoCorrespondence"]);
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(3, "table");
            builder.AddAttribute(4, "class", "app-lines");
            builder.OpenElement(5, "thead");
            builder.OpenElement(6, "tr");
            builder.OpenElement(7, "th");
            builder.AddContent(8, (string)L["Common.Date"]);
            builder.CloseElement();
            builder.AddMarkupContent(9, "<th></th>");
            builder.OpenElement(10, "th");
            builder.AddContent(11, (string)L["Mail.Correspondent"]);
            builder.CloseElement();
            builder.OpenElement(12, "th");
            builder.AddContent(13, (string)L["Mail.Subject"]);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(15, "tbody");
            foreach (var m in _messages)
            {
                builder.OpenElement(16, "tr");
                // Rows for unseen messages get the unread class; seen rows get an empty class.
                builder.AddAttribute(17, "class", m.Seen ? "" : "app-mail-unread");
                builder.AddAttribute(18, "style", "cursor:pointer");
                // Each row's handler captures its own message, so a click opens that row's Id.
                builder.AddAttribute(19, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenAsync(m.Id)));
                builder.OpenElement(20, "td");
                // "g" is the current culture's short date plus short time, after converting to
                // local time.
                builder.AddContent(21, m.Date.ToLocalTime().ToString("g"));
                builder.CloseElement();
                builder.OpenElement(23, "td");
                builder.AddContent(24, m.Outgoing ? "→" : "←");
                builder.CloseElement();
                builder.OpenElement(26, "td");
                // Outgoing rows show the recipients; incoming rows show the sender name, falling
                // back to the address when the name is null.
                builder.AddContent(27, m.Outgoing ? m.To : m.FromName ?? m.FromAddress);
                builder.CloseElement();
                builder.OpenElement(29, "td");
                builder.AddContent(30, m.HasAttachments ? "📎 " : "");
                builder.AddContent(31, m.Subject);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }

        // The dialog and compose component are rendered whether or not the list is empty, so
        // composing works with no messages.
        builder.OpenComponent<AppDialog>(32);
        builder.AddComponentParameter(33, "Key", "mail.message");
        builder.AddComponentParameter(34, "Width", "900px");
        builder.AddComponentParameter(35, "Title", _message?.Subject ?? "");
        builder.AddComponentParameter(36, "Visible", _open);
        // Writes the dialog's own close back into _open, otherwise the next render would reopen
        // it.
        builder.AddComponentParameter(37, "VisibleChanged", EventCallback.Factory.Create<bool>(this, value => _open = value));
        builder.AddAttribute(38, "ChildContent", (RenderFragment)(content =>
        {
            // Content is built only while open and after a message has loaded.
            if (_open && _message is { } msg)
            {
                content.OpenComponent<MessageView>(39);
                content.AddComponentParameter(40, "Message", msg);
                content.AddComponentParameter(41, "OnReply", EventCallback.Factory.Create<SendMailRequest>(this, ReplyAsync));
                // A change inside the view reloads the list, not the open message.
                content.AddComponentParameter(42, "OnChanged", EventCallback.Factory.Create(this, LoadAsync));
                // Showing images refetches the same message with images=true and keeps the dialog
                // open.
                content.AddComponentParameter(43, "ShowImagesChanged", EventCallback.Factory.Create(this, () => OpenAsync(msg.Id, true)));
                content.CloseComponent();
            }
        }));
        builder.CloseComponent();

        builder.OpenComponent<ComposeDialog>(45);
        builder.AddComponentParameter(46, "OnDone", EventCallback.Factory.Create(this, LoadAsync));
        builder.AddComponentReferenceCapture(47, component => _compose = (ComposeDialog)component);
        builder.CloseComponent();
    }

    /// <summary>
    /// Reloads on every parameter set, including when the parent re-renders with the same values.
    /// </summary>
    protected override Task OnParametersSetAsync() => LoadAsync();

    /// <summary>
    /// The assignment happens inside TryAsync, so a failed request leaves the previous list in
    /// place.
    /// </summary>
    public async Task LoadAsync()
        => await TryAsync(async () => _messages = await Api.GetAsync<List<MailMessageSummaryDto>>($"api/mail/linked/{Kind}/{TargetId}"));

    private async Task OpenAsync(Guid id, bool images = false)
    {
        // bool.ToString gives "True"/"False", lowered to "true"/"false" for the query. The dialog
        // opens only when TryAsync reports success.
        if (await TryAsync(async () => _message = await Api.GetAsync<MailMessageDto>(
                $"api/mail/messages/{id}?images={images.ToString().ToLowerInvariant()}")))
            _open = true;
    }

    private async Task ReplyAsync(SendMailRequest request)
    {
        // Closes the message dialog before the compose dialog opens over it.
        _open = false;
        // Passes the message's attachments as an Id-to-FileName map, or null when no message is
        // loaded; requires the compose reference to have been captured.
        await _compose!.OpenAsync(request, _message?.Attachments.ToDictionary(a => a.Id, a => a.FileName));
    }
}
