/*
 * Shows a compose window for one e-mail. OpenAsync or OpenDraftAsync loads the accounts that may
 * send, prepares the SendMailRequest model and shows the dialog. BuildRenderTree and its helpers
 * then build the account picker, text fields, attachment badges and action buttons directly in the
 * render tree, and edits flow back into _model through ValueChanged callbacks. AttachAsync uploads
 * chosen files into _model.Files. SendAsync and SaveDraftAsync post the model and, on success,
 * refresh the JSON snapshot, hide the dialog and raise OnDone. Unsaved changes are found by
 * comparing the serialized model with that snapshot.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Syncfusion.Blazor.Buttons;
using Syncfusion.Blazor.DropDowns;
using Syncfusion.Blazor.Inputs;
using System.Linq.Expressions;
using System.Text.Json;
using PrileNix.Contracts.Api;
using PrileNix.Contracts.Client;
using PrileNix.Contracts.Client.Forms;
using PrileNix.Mail.Contracts;

namespace PrileNix.Mail.Client;

/// <summary>Nové e-mailové okno — samostatný dialog; Odeslat ho zavře.</summary>
public class ComposeDialog : PluginComponentBase
{
    /// <summary>
    /// 26,214,400 bytes. It is both the per-file size check in AttachAsync and the read limit for
    /// OpenReadStream, and it appears as 25 in the error message.
    /// </summary>
    private const long MaxAttachmentBytes = 25L * 1024 * 1024;

    /// <summary>
    /// Set by the reference capture in BuildRenderTree, so it is available once the dialog has
    /// rendered, which is before its Cancel button can be clicked.
    /// </summary>
    private AppDialog? _dialog;
    private PrileNix.Mail.Contracts.SendMailRequest _model = new();
    /// <summary>
    /// JSON of _model taken when the dialog opens and again after a successful send or save;
    /// HasChanges compares against it.
    /// </summary>
    private string _snapshot = "";
    /// <summary>
    /// _open drives the dialog's Visible parameter and whether BuildContent renders anything; _busy
    /// disables the file input and the Send and Save buttons while an upload, send or save is
    /// running.
    /// </summary>
    private bool _open, _busy;
    /// <summary>
    /// Only accounts that can send and have an SMTP host, filtered in OpenAsync.
    /// </summary>
    private List<PrileNix.Mail.Contracts.MailAccountDto> _accounts = [];
    /// <summary>
    /// Display names for ForwardAttachmentIds, keyed by attachment id; a missing id renders as an
    /// empty name.
    /// </summary>
    private Dictionary<Guid, string> _forwardNames = [];

    [Parameter] public EventCallback OnDone { get; set; }

    [Inject] private IJSRuntime Js { get; set; } = default!;

    /// <summary>Otevře s předvyplněnými údaji (odpověď/přeposlání), volitelně s původníma přílohama.</summary>
    public async Task OpenAsync(SendMailRequest model, IReadOnlyDictionary<Guid, string>? forwardNames = null)
    {
        // When TryAsync returns false the dialog stays closed and the previous model is kept.
        if (!await TryAsync(async () => _accounts = (await Api.GetAsync<List<MailAccountDto>>("api/mail/accounts"))
            .Where(a => a.CanSend && a.SmtpHost is not null).ToList()))
        {
            return;
        }

        if (_accounts.Count == 0)
        {
            Notifier.Error(L["Mail.NoSendingAccount"]);
            return;
        }

        // A model whose account is not a sending account, such as a draft with Guid.Empty, falls
        // back to the first sending account.
        if (!_accounts.Any(a => a.Id == model.AccountId))
        {
            model.AccountId = _accounts[0].Id;
        }

        _model = model;
        // Copied into a new dictionary; null becomes empty, so lookups in BuildContent need no
        // null check.
        _forwardNames = forwardNames?.ToDictionary() ?? [];
        // Taken after the account fallback, so an automatically chosen account does not count as
        // an unsaved change.
        _snapshot = JsonSerializer.Serialize(_model);
        _open = true;
        StateHasChanged();
    }

    /// <summary>Otevře pracovní verzi ke dopsání.</summary>
    public async Task OpenDraftAsync(Guid draftId)
    {
        MailDraftDto? draft = null;
        // Opens only if the fetch succeeded and returned a draft. The DraftId carried into the
        // model lets SaveDraftAsync update this draft instead of creating a new one.
        if (await TryAsync(async () => draft = await Api.GetAsync<MailDraftDto>($"api/mail/drafts/{draftId}")) && draft is not null)
        {
            await OpenAsync(new SendMailRequest
            {
                AccountId = draft.AccountId ?? Guid.Empty,
                To = draft.To, Cc = draft.Cc, Subject = draft.Subject ?? "", Body = draft.Body,
                ReplyToMessageId = draft.ReplyToMessageId,
                Prints = draft.Prints.ToList(),
                Links = draft.Links.ToList(), DraftId = draft.Id,
            });
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<AppDialog>(0);
        builder.AddComponentParameter(1, "Key", "mail.compose");
        builder.AddComponentParameter(2, "Width", "820px");
        // Passed as a delegate, so each call compares the current model with the snapshot.
        builder.AddComponentParameter(3, "HasChanges", new Func<bool>(HasChanges));
        // A blank or whitespace subject shows the localized new-message title instead.
        builder.AddComponentParameter(4, "Title", string.IsNullOrWhiteSpace(_model.Subject) ? (string)L["Mail.NewMessage"] : _model.Subject);
        builder.AddComponentParameter(5, "Visible", _open);
        // Keeps _open in step when the dialog itself changes its visibility.
        builder.AddComponentParameter(6, "VisibleChanged", EventCallback.Factory.Create<bool>(this, value => _open = value));
        builder.AddComponentParameter(7, "ChildContent", (RenderFragment)BuildContent);
        builder.AddComponentReferenceCapture(8, reference => _dialog = (AppDialog)reference);
        builder.CloseComponent();
    }

    private void BuildContent(RenderTreeBuilder builder)
    {
        // Nothing is rendered inside the dialog while it is closed.
        if (!_open)
        {
            return;
        }

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "app-form-columns");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "app-field app-span-2");
        AddLabel(builder, 4, L["Mail.From"], false);
        builder.OpenComponent<SfDropDownList<Guid, MailAccountDto>>(5);
        builder.AddComponentParameter(6, "DataSource", _accounts);
        builder.AddComponentParameter(7, "Value", _model.AccountId);
        builder.AddComponentParameter(8, "ValueChanged", EventCallback.Factory.Create<Guid>(this, value => _model.AccountId = value));
        builder.AddComponentParameter(9, "ValueExpression", (Expression<Func<Guid>>)(() => _model.AccountId));
        // The dropdown stores account Id as its value and shows account Email as its text.
        builder.AddComponentParameter(10, "ChildContent", (RenderFragment)(settings =>
        {
            settings.OpenComponent<DropDownListFieldSettings>(0);
            settings.AddComponentParameter(1, "Value", "Id");
            settings.AddComponentParameter(2, "Text", "Email");
            settings.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseElement();

        AddTextField(builder, 11, "app-field app-span-2", L["Mail.To"], _model.To, value => _model.To = value, () => _model.To,
            required: true, placeholder: "jan@example.com; anna@example.com");
        AddTextField(builder, 12, "app-field", L["Mail.Cc"], _model.Cc, value => _model.Cc = value, () => _model.Cc);
        AddTextField(builder, 13, "app-field", L["Mail.Bcc"], _model.Bcc, value => _model.Bcc = value, () => _model.Bcc);
        AddTextField(builder, 14, "app-field app-span-2", L["Mail.Subject"], _model.Subject, value => _model.Subject = value, () => _model.Subject);
        AddTextField(builder, 15, "app-field app-span-2", L["Mail.Body"], _model.Body, value => _model.Body = value, () => _model.Body,
            multiline: true, hint: L["Mail.SignatureHint"]);

        builder.CloseElement();

        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "app-toolbar");

        // Each badge's lambda captures its own item, so its ✕ removes exactly that print, file or
        // forwarded id from the model, and the re-render drops the badge.
        foreach (var print in _model.Prints)
        {
            AddBadge(builder, 22, "📄 " + print.FileName + " ", () => _model.Prints.Remove(print));
        }

        foreach (var file in _model.Files)
        {
            AddBadge(builder, 23, "📎 " + file.FileName + " (" + Size(file.Size) + ") ", () => _model.Files.Remove(file));
        }

        foreach (var id in _model.ForwardAttachmentIds)
        {
            AddBadge(builder, 24, "📎 " + (_forwardNames.GetValueOrDefault(id) ?? "") + " ", () => _model.ForwardAttachmentIds.Remove(id));
        }

        builder.OpenElement(25, "label");
        builder.AddAttribute(26, "class", "app-file-button e-btn e-flat");
        builder.AddContent(27, (string)L["Mail.Attach"]);
        builder.OpenComponent<InputFile>(28);
        builder.AddComponentParameter(29, "multiple", true);
        builder.AddComponentParameter(30, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, AttachAsync));
        // The input is disabled while an upload, send or save runs, so a second selection cannot
        // start during one.
        builder.AddComponentParameter(31, "disabled", _busy);
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();

        builder.OpenElement(40, "div");
        builder.AddAttribute(41, "class", "app-actions");
        AddButton(builder, 42, L["Mail.Send"], SendAsync, cssClass: "e-primary", iconCss: "e-icons e-send", disabled: _busy);
        AddButton(builder, 43, L["Mail.SaveDraft"], SaveDraftAsync, disabled: _busy);
        // Closing goes through the dialog's RequestCloseAsync rather than setting _open directly.
        AddButton(builder, 44, L["Common.Cancel"], () => _dialog!.RequestCloseAsync(), type: "button");
        builder.CloseElement();
    }

    private static void AddLabel(RenderTreeBuilder builder, int sequence, string text, bool required)
    {
        // Regions give each helper call its own sequence-number scope, so the fixed numbers inside
        // the helpers do not clash with the caller's or with each other.
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "label");
        builder.AddAttribute(1, "class", "app-label");
        builder.AddContent(2, text);
        if (required)
        {
            builder.AddContent(3, " *");
        }

        builder.CloseElement();
        builder.CloseRegion();
    }

    private void AddTextField(RenderTreeBuilder builder, int sequence, string cssClass, string label, string? value,
        Action<string?> setValue, Expression<Func<string?>> valueExpression,
        bool required = false, string? placeholder = null, bool multiline = false, string? hint = null)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", cssClass);
        AddLabel(builder, 2, label, required);
        builder.OpenComponent<SfTextBox>(3);
        // Optional parameters are added only when given, while each keeps a fixed sequence number
        // whether or not the others are present.
        if (placeholder is not null)
        {
            builder.AddComponentParameter(4, "Placeholder", placeholder);
        }

        if (multiline)
        {
            builder.AddComponentParameter(5, "Multiline", true);
            builder.AddComponentParameter(6, "HtmlAttributes", new Dictionary<string, object> { ["rows"] = 14 });
        }

        builder.AddComponentParameter(7, "Value", value);
        builder.AddComponentParameter(8, "ValueChanged", EventCallback.Factory.Create<string?>(this, setValue));
        // ValueExpression is passed alongside Value and ValueChanged, matching the form-binding
        // contract of the text box.
        builder.AddComponentParameter(9, "ValueExpression", valueExpression);
        builder.CloseComponent();
        if (hint is not null)
        {
            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "app-message");
            builder.AddContent(12, hint);
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseRegion();
    }

    private void AddBadge(RenderTreeBuilder builder, int sequence, string text, Action remove)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", "app-badge");
        builder.AddContent(2, text);
        builder.OpenElement(3, "a");
        // The empty href makes the link clickable; the preventDefault attribute stops the click
        // from navigating, so only the remove callback runs.
        builder.AddAttribute(4, "href", "");
        builder.AddAttribute(5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, remove));
        builder.AddEventPreventDefaultAttribute(6, "onclick", true);
        builder.AddContent(7, "✕");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    private void AddButton(RenderTreeBuilder builder, int sequence, string text, Func<Task> onClick,
        string? cssClass = null, string? iconCss = null, bool? disabled = null, string? type = null)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<SfButton>(0);
        if (type is not null)
        {
            builder.AddComponentParameter(1, "type", type);
        }

        if (cssClass is not null)
        {
            builder.AddComponentParameter(2, "CssClass", cssClass);
        }

        if (iconCss is not null)
        {
            builder.AddComponentParameter(3, "IconCss", iconCss);
        }

        // A null disabled omits the parameter, leaving the button's own default in effect.
        if (disabled is { } isDisabled)
        {
            builder.AddComponentParameter(4, "Disabled", isDisabled);
        }

        builder.AddComponentParameter(5, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
        builder.AddComponentParameter(6, "ChildContent", (RenderFragment)(content => content.AddContent(0, text)));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// True when any field, list or draft id differs from the snapshot.
    /// </summary>
    private bool HasChanges() => JsonSerializer.Serialize(_model) != _snapshot;

    private async Task AttachAsync(InputFileChangeEventArgs args)
    {
        _busy = true;
        try
        {
            // Selecting more than 20 files makes GetMultipleFiles throw; the error is shown and
            // nothing is attached. The finally block still clears _busy.
            IReadOnlyList<IBrowserFile> files;
            try
            {
                files = args.GetMultipleFiles(20);
            }
            catch (InvalidOperationException ex)
            {
                Notifier.Error(ex.Message);
                return;
            }

            foreach (var file in files)
            {
                // An oversized file is reported and skipped; the other selected files are still
                // processed.
                if (file.Size > MaxAttachmentBytes)
                {
                    Notifier.Error(L["Error.mail_attachment_too_big", MaxAttachmentBytes / (1024 * 1024)]);
                    continue;
                }

                // The whole file is buffered in memory and then sent as Base64, so a 25 MB file
                // becomes a string of about 33 MB.
                using var memory = new MemoryStream();
                await using (var stream = file.OpenReadStream(MaxAttachmentBytes))
                {
                    await stream.CopyToAsync(memory);
                }

                await TryAsync(async () =>
                {
                    var uploaded = await Api.PostAsync<MailUploadedFile>("api/mail/files", new UploadMailFileRequest
                    {
                        FileName = file.Name,
                        ContentType = file.ContentType,
                        ContentBase64 = Convert.ToBase64String(memory.ToArray()),
                    });
                    // The file appears as a badge only after the server returns its uploaded
                    // record.
                    _model.Files.Add(uploaded);
                });
            }
        }
        finally { _busy = false; }
    }

    private async Task SendAsync()
    {
        _busy = true;
        try
        {
            // The two keys are passed to RunAsync for its busy and success messages. The dialog
            // closes only when RunAsync returns true, so on failure the form stays open with its
            // contents.
            if (await RunAsync(() => Api.PostAsync<CreatedResponse>("api/mail/send", _model), "Mail.Busy.Sending", "Mail.Sent"))
            {
                // Refreshing the snapshot before closing makes HasChanges report no changes
                // afterward.
                _snapshot = JsonSerializer.Serialize(_model);
                _open = false;
                await OnDone.InvokeAsync();
            }
        }
        finally { _busy = false; }
    }

    private async Task SaveDraftAsync()
    {
        _busy = true;
        try
        {
            // With an existing DraftId the draft is updated with PUT. Otherwise it is created with
            // POST and the returned id is stored in the model, so a later save updates the same
            // draft.
            var saved = _model.DraftId is { } id
                ? await TryAsync(() => Api.PutAsync($"api/mail/drafts/{id}", _model), "Common.Saved")
                : await TryAsync(async () => _model.DraftId = (await Api.PostAsync<CreatedResponse>("api/mail/drafts", _model)).Id, "Common.Saved");
            if (saved)
            {
                // Serialized after DraftId is set, so the new id is part of the snapshot.
                _snapshot = JsonSerializer.Serialize(_model);
                _open = false;
                await OnDone.InvokeAsync();
            }
        }
        finally { _busy = false; }
    }

    /// <summary>
    /// Whole kilobytes below one megabyte, one decimal place above that: 500 gives "500 B", 2048
    /// gives "2 kB", 5,242,880 gives "5.0 MB" (the decimal separator follows the current culture).
    /// </summary>
    internal static string Size(long bytes) => bytes < 1024 ? $"{bytes} B" : bytes < 1024 * 1024 ? $"{bytes / 1024.0:0} kB" : $"{bytes / 1024.0 / 1024.0:0.0} MB";
}
