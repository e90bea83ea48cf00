/*
 * A Blazor mailbox page that loads categories, accounts and drafts, picks an account and folder,
 * and pages message summaries from the server 50 at a time. Row selection (_selected plus the
 * shift-click _anchor) feeds bulk actions such as move, delete, mark, flag and assign. These post
 * to one bulk endpoint, patch the open message locally, refresh folder counts and reload the first
 * page. Sync runs as a background operation: the handler is subscribed at initialization and
 * removed in Dispose, and a finished "mail.sync" reloads accounts, folders and the list. Most
 * requests go through TryAsync with the assignment inside the lambda, so a request that throws
 * leaves the field's previous value in place.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using PrileNix.Contracts.Client;
using PrileNix.Contracts.Operations;
using PrileNix.Mail.Contracts;

namespace PrileNix.Mail.Client.Pages;

[Authorize(Policy = "Permission:mail.use")]
public partial class Mailbox : PluginComponentBase
{
    /// <summary>
    /// When present, the compose dialog opens this draft after the first render.
    /// </summary>
    [SupplyParameterFromQuery(Name = "draft")] public Guid? DraftId { get; set; }
    /// <summary>
    /// When present, this message is opened once initialization has loaded the list.
    /// </summary>
    [SupplyParameterFromQuery(Name = "message")] public Guid? MessageId { get; set; }

    /// <summary>
    /// Holds only accounts with an IMAP host or the ability to send; the same filter is applied
    /// again after a sync.
    /// </summary>
    private List<MailAccountDto> _accounts = new();
    private List<MailFolderDto> _folders = new();
    private Guid? _account;
    /// <summary>
    /// Cached DTO for _account, kept in step by SelectAccountAsync and SyncedAsync.
    /// </summary>
    private MailAccountDto? _accountDto;
    private Guid? _folder;
    /// <summary>
    /// Items grow as more pages are loaded; Total is the server's count for the current query.
    /// </summary>
    private MailPage _page = new([], 0);
    private MailMessageDto? _message;
    private List<MailDraftDto> _drafts = new();
    private bool _showDrafts;
    private string? _search;
    private bool _unreadOnly;
    private bool _flaggedOnly;
    private bool _syncing;
    private bool _loaded;
    private ComposeDialog? _compose;
    /// <summary>
    /// Ids of selected rows, trimmed to the loaded items after every query; _anchor is the origin
    /// for shift-click ranges.
    /// </summary>
    private readonly HashSet<Guid> _selected = new();
    private Guid? _anchor;
    /// <summary>
    /// True while a bulk request is in flight; the Delete key is ignored meanwhile.
    /// </summary>
    private bool _busy;
    private List<Assignee> _assignees = new();
    private List<MailCategoryDto> _categories = new();
    private Guid? _categoryId;

    protected override async Task OnInitializedAsync()
    {
        // Subscribed before any awaits so a sync finishing during load is not missed; Dispose
        // removes the handler.
        Operations.Finished += OnOperationFinished;

        await TryAsync(async () => _categories = await Api.GetAsync<List<MailCategoryDto>>("api/mail/categories"));
        await TryAsync(async () =>
        {
            var all = await Api.GetAsync<List<MailAccountDto>>("api/mail/accounts");
            _accounts = all.Where(a => a.ImapHost is not null || a.CanSend).ToList();
        });
        // Set even if the account request failed, so the page can render its empty state.
        _loaded = true;
        await LoadDraftsAsync();
        // Prefers the first account with an IMAP host, then any account; with none, the id is null
        // and the list stays empty.
        await SelectAccountAsync(_accounts.FirstOrDefault(a => a.ImapHost is not null)?.Id ?? _accounts.FirstOrDefault()?.Id);
        if (MessageId is { } id)
        {
            await OpenAsync(id);
        }
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // The dialog is opened here rather than in OnInitializedAsync because the component
        // reference is only bound after rendering.
        if (firstRender && DraftId is { } id)
        {
            await _compose!.OpenDraftAsync(id);
        }
    }

    /// <summary>
    /// Folders of kind Other keep their server name; known kinds use a localized key, e.g. Inbox
    /// maps to "Enum.MailFolderKind.Inbox".
    /// </summary>
    private string FolderName(MailFolderDto folder) =>
        folder.Kind is MailFolderKind.Other ? folder.Name : L[$"Enum.MailFolderKind.{folder.Kind}"];

    private async Task SelectAccountAsync(Guid? id)
    {
        _account = id;
        _accountDto = _accounts.FirstOrDefault(a => a.Id == id);
        // Folders are cleared first so a failed fetch does not show the previous account's
        // folders.
        _folders = [];
        _folder = null;

        if (id is { } accountId)
        {
            await TryAsync(async () => _folders = await Api.GetAsync<List<MailFolderDto>>($"api/mail/accounts/{accountId}/folders"));
            // Picks the Inbox, else the first folder, else null.
            _folder = _folders.FirstOrDefault(f => f.Kind == MailFolderKind.Inbox)?.Id ?? _folders.FirstOrDefault()?.Id;
            // Cleared before the fetch so a failure does not leave the previous account's
            // assignees.
            _assignees = [];
            await TryAsync(async () => _assignees = await Api.GetAsync<List<Assignee>>($"api/mail/accounts/{accountId}/assignees"));
        }

        await ReloadAsync();
    }

    private async Task SelectFolderAsync(Guid id)
    {
        _folder = id;
        _showDrafts = false;
        await ReloadAsync();
    }

    /// <summary>
    /// No reload happens here; only the open message is closed.
    /// </summary>
    private void ShowDrafts()
    {
        _showDrafts = true;
        _message = null;
    }

    private async Task LoadDraftsAsync()
    {
        await TryAsync(async () => _drafts = await Api.GetAsync<List<MailDraftDto>>("api/mail/drafts"));
    }

    /// <summary>
    /// Skip 0 replaces the list; MoreAsync skips what is already loaded and appends.
    /// </summary>
    private Task ReloadAsync() => QueryAsync(0);

    private Task MoreAsync() => QueryAsync(_page.Items.Count);

    private async Task QueryAsync(int skip)
    {
        if (_account is null)
        {
            // Without an account the list is empty and the selection is left untouched.
            _page = new([], 0);
            return;
        }

        var query = new MailMessageQuery
        {
            AccountId = _account,

            // Поиск ищет по всему ящику, как в любом почтовом клиенте;
            // без строки — в выбранной папке.
            FolderId = string.IsNullOrWhiteSpace(_search) ? _folder : null,
            Search = _search,
            UnreadOnly = _unreadOnly,
            FlaggedOnly = _flaggedOnly,
            CategoryId = _categoryId,
            Skip = skip,
            Take = 50,
        };

        await TryAsync(async () =>
        {
            var page = await Api.PostAsync<MailPage>("api/mail/messages/query", query);
            // A first page replaces the list; later pages are appended and Total is taken from the
            // newest response, e.g. 50 loaded plus 30 returned gives 80 items.
            _page = skip == 0 ? page : new(_page.Items.Concat(page.Items).ToArray(), page.Total);
        });

        // Выбрать можно лишь то, что видно — иначе действие команды уйдёт в никуда.
        _selected.IntersectWith(_page.Items.Select(m => m.Id));
        // After the intersection every selected id is loaded, so this clears the anchor exactly
        // when its row is no longer in the list.
        if (_anchor is { } anchor && !_selected.Contains(anchor) && _page.Items.All(m => m.Id != anchor))
        {
            _anchor = null;
        }
    }

    /// <summary>
    /// False for an empty list so the header checkbox is not shown as checked.
    /// </summary>
    private bool AllSelected => _page.Items.Count > 0 && _page.Items.All(m => _selected.Contains(m.Id));

    private async Task RowClickAsync(MailMessageSummaryDto message, MouseEventArgs e)
    {
        // Shift-click adds the inclusive range between anchor and clicked row without moving the
        // anchor, e.g. indices 2 and 5 give Skip(2).Take(4), rows 2 to 5.
        if (e.ShiftKey && _anchor is { } anchor)
        {
            var ids = _page.Items.Select(m => m.Id).ToList();
            var from = ids.IndexOf(anchor);
            var to = ids.IndexOf(message.Id);
            // If either row is no longer in the list, the click falls through to normal handling.
            if (from >= 0 && to >= 0)
            {
                _selected.UnionWith(ids.Skip(Math.Min(from, to)).Take(Math.Abs(to - from) + 1));
                return;
            }
        }

        _anchor = message.Id;
        // Ctrl or Cmd toggles the row; a plain click opens the message and leaves the selection as
        // it is.
        if (e.CtrlKey || e.MetaKey)
        {
            Toggle(message.Id, !_selected.Contains(message.Id));
        }
        else
        {
            await OpenAsync(message.Id);
        }
    }

    private void Toggle(Guid id, bool on)
    {
        // Toggling also moves the anchor, so the next shift-click extends from this row.
        _anchor = id;
        if (on)
        {
            _selected.Add(id);
        }
        else
        {
            _selected.Remove(id);
        }
    }

    /// <summary>
    /// Selecting all leaves the anchor unchanged.
    /// </summary>
    private void SelectAll(bool on)
    {
        if (on)
        {
            _selected.UnionWith(_page.Items.Select(m => m.Id));
        }
        else
        {
            _selected.Clear();
        }
    }

    private void ClearSelection()
    {
        _selected.Clear();
        _anchor = null;
    }

    // У исходящих в строке показан адресат: там важен он, а не отправитель.
    private static (string? Name, string Email) Party(MailMessageSummaryDto message) =>
        message.Outgoing ? FirstAddress(message.To) : (message.FromName, message.FromAddress);

    private static (string? Name, string Email) FirstAddress(string to)
    {
        // Only the first comma-separated entry is used: "Ann <a@x>" gives ("Ann", "a@x") and "a@x"
        // gives (null, "a@x").
        var first = to.Split(',')[0].Trim();
        var open = first.IndexOf('<');
        if (open < 0)
        {
            return (null, first.Length > 0 ? first : null);
        }

        var name = first[..open].Trim().Trim('"').Trim();
        return (name.Length > 0 ? name : null, first[(open + 1)..].TrimEnd('>').Trim());
    }

    /// <summary>
    /// Returned in the order of _categories, not the order of the message's ids.
    /// </summary>
    private IEnumerable<MailCategoryDto> ColorsOf(MailMessageSummaryDto message) =>
        _categories.Where(c => message.CategoryIds.Contains(c.Id));

    // Цвет строки — по её первому цвету: полоска слева, чтобы ряд с точкой не сдвигался.
    private string? Stripe(MailMessageSummaryDto message)
    {
        var color = ColorsOf(message).FirstOrDefault();
        // Null when the message has no category, so no style is emitted.
        return color is null ? null : $"box-shadow: inset 4px 0 0 {color.Color}";
    }

    /// <summary>
    /// True only when something is selected and every selected loaded message already has the
    /// category.
    /// </summary>
    private bool AllSelectedHave(Guid categoryId) =>
        _selected.Count > 0 && _page.Items.Where(m => _selected.Contains(m.Id)).All(m => m.CategoryIds.Contains(categoryId));

    private async Task FilterColorAsync(Guid? categoryId)
    {
        _categoryId = categoryId;
        await ReloadAsync();
    }

    private async Task ColoredAsync(MailBulkResult result)
    {
        Notifier.Success(L["Mail.Bulk.Done", result.Changed]);
        await ReloadAsync();
        // The reloaded summary carries the new categories; the open message is patched only if it
        // is still in the list.
        if (_message is { } open &&
            _page.Items.FirstOrDefault(m => m.Id == open.Id) is { } fresh)
        {
            _message = open with { CategoryIds = fresh.CategoryIds };
        }
    }

    /// <summary>
    /// Snapshot of the ids being dragged; _dropFolder is the folder currently hovered.
    /// </summary>
    private List<Guid>? _dragging;
    private Guid? _dropFolder;

    // Перетаскиваемое — выбранное или только строка, за которую схватились.
    private void StartDrag(MailMessageSummaryDto message)
        => _dragging = _selected.Contains(message.Id) ? [.. _selected] : [message.Id];

    private void EndDrag()
    {
        _dragging = null;
        _dropFolder = null;
    }

    // В «Отправленные» и в текущую папку письма не переносим.
    private async Task DropAsync(MailFolderDto folder)
    {
        // Read before EndDrag clears the field.
        var ids = _dragging;
        EndDrag();

        // A drop without a drag in progress, or onto the current or Sent folder, does nothing.
        if (ids is { Count: > 0 } && folder.Kind is not MailFolderKind.Sent && folder.Id != _folder)
        {
            await MoveAsync(ids, folder.Id);
        }
    }

    private Guid? _moveTarget;

    /// <summary>
    /// Uses the same exclusions as DropAsync, with names replaced by their display form.
    /// </summary>
    private List<MailFolderDto> MoveTargets =>
        _folders.Where(f => f.Kind is not MailFolderKind.Sent && f.Id != _folder)
                .Select(f => f with { Name = FolderName(f) })
                .ToList();

    private async Task MoveToAsync(Guid? folderId)
    {
        // Set during the move and cleared afterwards so the picker returns to empty.
        _moveTarget = folderId;
        if (folderId is { } id)
        {
            await MoveAsync([.. _selected], id);
        }
        _moveTarget = null;
    }

    private Task MoveAsync(List<Guid> ids, Guid folderId) =>
        BulkAsync(MailBulkAction.Move, folderId: folderId, ids: ids);

    // В корзине удаление окончательное — сначала спрашиваем подтверждение.
    private async Task DeleteAsync()
    {
        if (_selected.Count == 0)
        {
            return;
        }
        // In the Trash this only raises the confirmation; DeleteForGoodAsync then sends the same
        // Delete action.
        if (InTrash)
        {
            _confirmDelete = true;
            return;
        }
        await BulkAsync(MailBulkAction.Delete);
    }

    private bool _confirmDelete;

    private async Task DeleteForGoodAsync()
    {
        _confirmDelete = false;
        await BulkAsync(MailBulkAction.Delete);
    }

    private async Task RowsKeyAsync(KeyboardEventArgs args)
    {
        if (args.Key == "Delete" && !_busy)
        {
            await DeleteAsync();
        }
    }

    private Guid? _bulkAssignee;

    /// <summary>
    /// False when no folder is selected.
    /// </summary>
    private bool InTrash => _folders.FirstOrDefault(f => f.Id == _folder)?.Kind is MailFolderKind.Trash;

    // Выбор сбрасывается — иначе ответственный «приклеивается» к списку и каждое выделение
    // неожиданно получает его.
    private async Task AssignAsync(Guid? id)
    {
        _bulkAssignee = id;
        // A null choice only resets the picker.
        if (id is { } assignee)
        {
            await BulkAsync(MailBulkAction.Assign, assignee: assignee);
        }
        _bulkAssignee = null;
    }

    private sealed record Assignee(Guid Id, string Name);

    private async Task BulkAsync(MailBulkAction action, Guid? assignee = null, List<Guid>? ids = null, Guid? folderId = null)
    {
        // Defaults to a snapshot of the selection so later changes to _selected do not affect this
        // request.
        ids ??= [.. _selected];
        if (ids.Count == 0)
        {
            return;
        }

        MailBulkResult? result = null;
        _busy = true;
        var ok = await TryAsync(async () => result = await Api.PostAsync<MailBulkResult>(
            "api/mail/messages/bulk",
            new MailBulkRequest { Ids = ids, Action = action, AssignedUserId = assignee, TargetFolderId = folderId }));
        _busy = false;
        // On failure the selection, open message and list stay as they were.
        if (!ok || result is not { } done)
        {
            return;
        }

        // Move and Delete report as moved; other actions use the generic message with the changed
        // count.
        Notifier.Success(L[action is MailBulkAction.Move or MailBulkAction.Delete ? "Mail.Bulk.Moved" : "Mail.Bulk.Done", done.Changed]);
        if (action is MailBulkAction.Move or MailBulkAction.Delete)
        {
            // A moved or deleted message can no longer be shown, so it is closed and dropped from
            // the selection.
            if (_message is { } open && ids.Contains(open.Id))
            {
                _message = null;
            }
            _selected.ExceptWith(ids);
            // Перенесённое попадает в кэш папки-назначения: без этого переключение
            // вернуло бы его из кэша устаревшим.
            if (_accountDto?.ImapHost is not null && !_syncing)
            {
                await SyncAsync();
            }
        }
        // The open message is patched locally to match the action, e.g. MarkSeen sets Seen; other
        // actions leave it unchanged.
        if (_message is { } opened && ids.Contains(opened.Id))
        {
            _message = action switch
            {
                MailBulkAction.MarkSeen => opened with { Seen = true },
                MailBulkAction.MarkUnseen => opened with { Seen = false },
                MailBulkAction.Flag => opened with { Flagged = true },
                MailBulkAction.Unflag => opened with { Flagged = false },
                MailBulkAction.Assign => opened with { AssignedUserId = assignee },
                MailBulkAction.Unassign => opened with { AssignedUserId = null },
                _ => opened,
            };
        }

        // Folders are refetched so unread counts reflect the change before the first page is
        // reloaded.
        if (_account is { } account)
        {
            await TryAsync(async () => _folders = await Api.GetAsync<List<MailFolderDto>>($"api/mail/accounts/{account}/folders"));
        }
        await ReloadAsync();
    }

    private async Task SearchKeyAsync(KeyboardEventArgs args)
    {
        if (args.Key == "Enter")
        {
            await ReloadAsync();
        }
    }

    private async Task OpenAsync(Guid id, bool images = false)
    {
        // The images flag is sent lowercase, "true" or "false".
        await TryAsync(async () => _message = await Api.GetAsync<MailMessageDto>($"api/mail/messages/{id}?images={images.ToString().ToLowerInvariant()}"));

        var item = _page.Items.FirstOrDefault(m => m.Id == id);
        // Marks the row read locally and lowers its folder's unread count, floored at zero: 3
        // becomes 2 and 0 stays 0; messages not in the loaded list are skipped.
        if (item is not null && !item.Seen)
        {
            _page = _page with { Items = _page.Items.Select(m => m.Id == id ? m with { Seen = true } : m).ToList() };

            var folder = _folders.FirstOrDefault(f => f.Id == item.FolderId);
            if (folder is not null)
            {
                _folders = _folders.Select(f => f.Id == folder.Id ? f with { Unread = Math.Max(0, f.Unread - 1) } : f).ToList();
            }
        }
    }

    /// <summary>
    /// Reopens the current message with images allowed; does nothing if none is open.
    /// </summary>
    private Task ShowImagesAsync() =>
        _message is { } open ? OpenAsync(open.Id, true) : Task.CompletedTask;

    /// <summary>
    /// Refreshes categories, drafts, folders and list, then reopens the open message so its details
    /// match.
    /// </summary>
    private async Task ChangedAsync()
    {
        await TryAsync(async () => _categories = await Api.GetAsync<List<MailCategoryDto>>("api/mail/categories"));
        await LoadDraftsAsync();
        if (_account is { } id)
        {
            await TryAsync(async () => _folders = await Api.GetAsync<List<MailFolderDto>>($"api/mail/accounts/{id}/folders"));
        }
        await ReloadAsync();
        if (_message is { } open)
        {
            await OpenAsync(open.Id);
        }
    }

    private async Task SyncAsync()
    {
        if (_account is not { } id)
        {
            return;
        }

        // Stays true until any operation of kind "mail.sync" finishes, whichever account it
        // belonged to.
        _syncing = true;
        await StartInBackgroundAsync(() => Api.PostAsync<OperationDto>($"api/mail/accounts/{id}/sync", null));
    }

    private void OnOperationFinished(OperationDto operation)
    {
        if (operation.Kind == "mail.sync")
        {
            // InvokeAsync runs the refresh on the component's dispatcher, since the event is not
            // raised by a UI event; the task is not awaited.
            _ = InvokeAsync(SyncedAsync);
        }
    }

    private async Task SyncedAsync()
    {
        _syncing = false;
        if (_account is { } id)
        {
            await TryAsync(async () =>
            {
                var all = await Api.GetAsync<List<MailAccountDto>>("api/mail/accounts");
                _accounts = all.Where(a => a.ImapHost is not null || a.CanSend).ToList();
            });
            _accountDto = _accounts.FirstOrDefault(a => a.Id == id);
            await TryAsync(async () => _folders = await Api.GetAsync<List<MailFolderDto>>($"api/mail/accounts/{id}/folders"));
            // The current folder is kept; the Inbox is chosen only when none was selected.
            _folder ??= _folders.FirstOrDefault(f => f.Kind == MailFolderKind.Inbox)?.Id;
            await ReloadAsync();
        }

        // Needed because this runs from an event, not a UI handler, so no automatic re-render
        // follows.
        StateHasChanged();
    }

    protected override void Dispose(bool disposing)
    {
        // Without this, a disposed page would still receive finished operations.
        Operations.Finished -= OnOperationFinished;
        base.Dispose(disposing);
    }

    /// <summary>
    /// Guid.Empty is sent when no account is selected.
    /// </summary>
    private Task NewAsync() =>
        _compose!.OpenAsync(new SendMailRequest { AccountId = _account ?? Guid.Empty }, null);

    /// <summary>
    /// Gives the dialog the open message's attachments as id to file name, or null when nothing is
    /// open.
    /// </summary>
    private Task ReplyAsync(SendMailRequest request) =>
        _compose!.OpenAsync(request, _message?.Attachments.ToDictionary(a => a.Id, a => a.FileName));

    [Inject] private NavigationManager Navigation { get; set; } = null!;
}
