/*
 * Admin page for viewing roles and changing which permissions each one has. On start it fetches
 * the permission catalog and then the role list. Open builds one checkbox choice per permission,
 * ticking the ones the role already has, and shows the dialog. SaveAsync posts a new role or puts
 * an existing one by Id, and it reloads the list only when the save succeeds.
 */
using System.Net.Http.Json;
using Syncfusion.Blazor.Grids;
using Syncfusion.Blazor.Inputs;
using Syncfusion.Blazor.Popups;
using PrileNix.Contracts.Api;
using PrileNix.Contracts.Client;
using PrileNix.Contracts.Client.Lists;

namespace PrileNix.Client.Pages.Admin;


using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Syncfusion.Blazor.Buttons;

/// <summary>Roles and their permissions; the built-in Administrator role is locked.</summary>
[Authorize(Policy = "Permission:core.roles.manage")]
[Route("/admin/roles")]
public partial class Roles : PluginComponentBase
{
    private readonly IReadOnlyList<ListAction<RoleInfo>> _actions;
    private RoleInfo? _editing;
    private bool _dialogOpen;
    private List<RoleInfo> _roles = [];
    private List<PermissionInfo> _permissions = [];
    private List<Choice> _choices = [];
    private string _name = "";

    public Roles()
    {
        _actions =
        [
            SimpleListActions.Edit<RoleInfo>("roles.edit", role => Open(role),
                when: r => r.Name != "Administrator"),
        ];
    }

    protected override async Task OnInitializedAsync()
    {
        // The result of this call is ignored, so roles still load even if the permissions fetch
        // fails.
        await TryAsync(async () => _permissions = await Api.GetAsync<List<PermissionInfo>>("api/admin/permissions"));
        await LoadAsync();
    }

    private Task LoadAsync() => TryAsync(async () => _roles = await Api.GetAsync<List<RoleInfo>>("api/admin/roles"));

    private void Open(RoleInfo? role)
    {
        _editing = role;
        _name = "";
        // For a new role, role is null and the comparison with true turns that null into false, so
        // every box starts unticked.
        _choices = _permissions.Select(p => new Choice(p) { Selected = role?.Permissions.Contains(p.Name) == true }).ToList();
        _dialogOpen = true;
    }

    private async Task SaveAsync()
    {
        // An existing role keeps its stored name, and _name is used only when creating a role.
        var request = new SaveRoleRequest(_editing?.Name ?? _name,
            _choices.Where(c => c.Selected).Select(c => c.Permission.Name).ToList());
        var ok = _editing is null
            ? await TryAsync(() => Api.PostAsync("api/admin/roles", request), "Common.Saved")
            : await TryAsync(() => Api.PutAsync($"api/admin/roles/{_editing.Id}", request), "Common.Saved");
        // On failure the dialog stays open with the ticked choices kept, so the user can retry.
        if (ok) { _dialogOpen = false; await LoadAsync(); }
    }

    private sealed class Choice(PermissionInfo permission)
    {
        public PermissionInfo Permission { get; } = permission;
        public bool Selected { get; set; }
    }
}
