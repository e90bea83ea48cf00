/*
 * An admin page that lists, creates, edits and deletes user groups through the admin API, and
 * loads users so that member ids can be shown as names. Row actions either open the edit dialog
 * with a working copy of the group or confirm and delete it. After a successful save or delete,
 * both lists are reloaded.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using Syncfusion.Blazor.Buttons;
using Syncfusion.Blazor.DropDowns;
using Syncfusion.Blazor.Grids;
using Syncfusion.Blazor.Inputs;
using Syncfusion.Blazor.Popups;
using PrileNix.Contracts.Api;
using PrileNix.Contracts.Client;
using PrileNix.Contracts.Client.Lists;

namespace PrileNix.Client.Pages.Admin;

[Authorize(Policy = "Permission:core.users.manage")]
public partial class Groups : PluginComponentBase
{
    private readonly IReadOnlyList<ListAction<UserGroupDto>> _actions;

    public Groups()
    {
        // These are built in the constructor because a field initializer cannot refer to instance
        // methods such as Open and DeleteAsync.
        _actions =
        [
            SimpleListActions.Edit<UserGroupDto>("groups.edit", g => Open(g)),
            SimpleListActions.Delete<UserGroupDto>("groups.delete", g => DeleteAsync(g))
        ];
    }

    [Inject] private IJSRuntime JS { get; set; } = default!;

    private List<UserGroupDto> _groups = [];
    private List<UserAdminDto> _users = [];
    private UserGroupDto? _editing;
    private SaveUserGroupRequest _model = new();
    private bool _dialogOpen;

    protected override async Task OnInitializedAsync() => await LoadAsync();

    private Task LoadAsync() => TryAsync(async () =>
    {
        _groups = await Api.GetAsync<List<UserGroupDto>>("api/admin/groups");
        _users = await Api.GetAsync<List<UserAdminDto>>("api/admin/users");
    });

    /// <summary>
    /// Returns "?" when no loaded user has this id.
    /// </summary>
    private string UserName(Guid id) => _users.FirstOrDefault(u => u.Id == id)?.UserName ?? "?";

    private void ToggleMember(Guid userId, bool on)
    {
        // Removing first means checking a member who is already listed does not add them a second
        // time.
        _model.MemberIds.Remove(userId);
        if (on)
        {
            _model.MemberIds.Add(userId);
        }
    }

    private void Open(UserGroupDto? group)
    {
        _editing = group;
        // The spread makes a new member collection, so toggling members in the dialog leaves the
        // listed group unchanged until it is saved.
        _model = group is null
            ? new SaveUserGroupRequest()
            : new SaveUserGroupRequest
            {
                Name = group.Name,
                Description = group.Description,
                Priority = group.Priority,
                MemberIds = [.. group.MemberIds]
            };
        _dialogOpen = true;
    }

    private async Task SaveAsync()
    {
        // A null _editing means the dialog is creating a group, so it posts; otherwise it puts to
        // that group's id.
        bool ok = _editing is null
            ? await TryAsync(() => Api.PostAsync<CreatedResponse>("api/admin/groups", _model), "Common.Saved")
            : await TryAsync(() => Api.PutAsync($"api/admin/groups/{_editing.Id}", _model), "Common.Saved");
        if (ok)
        {
            _dialogOpen = false;
            await LoadAsync();
        }
    }

    private async Task DeleteAsync(UserGroupDto group)
    {
        // Nothing is sent if the user cancels the browser confirm.
        if (!await JS.InvokeAsync<bool>("confirm", L["Groups.DeleteConfirm", group.Name].Value))
        {
            return;
        }

        if (await TryAsync(() => Api.DeleteAsync($"api/admin/groups/{group.Id}"), "Groups.Deleted"))
        {
            await LoadAsync();
        }
    }
}
