/*
 * Runs the operator page's removal flows and wraps its actions. OpenPluginDataAsync opens the
 * plugin-data dialog with a list of plugins not enabled on the chosen database. DeleteAsync
 * removes a whole database and DeletePluginDataAsync removes one plugin's data, each sending the
 * typed confirmation and reporting the backup file the server returns. These share _removing,
 * _confirm, _busy and _removeError, and they reload the affected lists after success.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using System.Web;
using PrileNix.Client.Layout;
using PrileNix.Client.Services;
using PrileNix.Contracts.Api;
using PrileNix.Contracts.Client;

namespace PrileNix.Client.Pages;

public partial class Operator
{
    [Inject] private AppVersion Version { get; set; } = null!;
    [Inject] private OperatorClient Operators { get; set; } = null!;
    [Inject] private IStringLocalizer L { get; set; } = null!;

    private readonly Credentials _model = new();
    private CreateDatabaseRequest _new = new();
    private List<OperatorPluginDto> _plugins = [];
    private List<InstalledDatabaseDto> _databases = [];
    private UpdateInstalledDatabaseRequest _edit = new();
    private OperatorRecoveryRequest _recovery = new();
    private List<DatabaseUserDto> _users = [];
    private SetDatabaseUserPasswordRequest _password = new();
    private List<DatabaseServerDto> _servers = [];
    private MoveDatabaseRequest _move = new();
    private CreateTestCopyRequest _copy = new();
    private CreateDatabaseAdministratorRequest _admin = new();
    private List<OperatorPluginDto> _offPlugins = [];

    private async Task OpenPluginDataAsync(InstalledDatabaseDto row)
    {
        // A false result from PrepareRemovalAsync leaves the dialog closed and skips both API
        // calls.
        if (!await PrepareRemovalAsync(row))
            return;

        List<string> enabled;
        List<OperatorPluginDto> all;
        try
        {
            enabled = await Operators.GetDatabasePluginsAsync(row.Key);
            // Ids are matched ignoring case, so "Abc" enabled hides a plugin whose id is "abc".
            var on = enabled.ToHashSet(StringComparer.OrdinalIgnoreCase);
            all = await Operators.GetPluginsAsync();
            // With enabled ["a"] and plugins a and b, only b remains, and the list is sorted by
            // display name.
            _offPlugins = [.. all.Where(p => !on.Contains(p.Id)).OrderBy(p => p.Name)];
        }
        catch (ApiException ex)
        {
            _error = ex.Message;
            return;
        }
        // Clears any earlier plugin choice so the dialog opens with nothing selected.
        _pluginId = null!;
        _pluginDataOpen = true;
    }

    private async Task DeleteAsync()
    {
        _busy = true;
        _removeError = null!;
        try
        {
            // _removing must already be set, and a null confirmation is sent as an empty string.
            var backup = await Operators.DeleteDatabaseAsync(_removing!.Key, _confirm ?? "");
            _removed = L["Operator.DeletedHint", _removing.Name, backup.FileName];
            _deleteOpen = false;
            // The database list is reloaded because the deleted row should disappear.
            await LoadAsync();
            // When no backups component is attached, awaiting a completed task keeps this a single
            // await path.
            await (_backups?.LoadAsync() ?? Task.CompletedTask);
        }
        catch (ApiException ex)
        {
            _removeError = ex.Message;
        }
        finally
        {
            _busy = false;
        }
    }

    private async Task DeletePluginDataAsync()
    {
        _busy = true;
        _removeError = null!;
        try
        {
            var backup = await Operators.DeletePluginDataAsync(_removing!.Key, _pluginId, _confirm ?? "");
            _removed = L["Operator.PluginDataDeletedHint", _pluginId, _removing.Name, backup.FileName];
            _pluginDataOpen = false;
            // The database itself stays, so only the backups list is refreshed.
            await (_backups?.LoadAsync() ?? Task.CompletedTask);
        }
        catch (ApiException ex)
        {
            _removeError = ex.Message;
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>One operator action — a failure anywhere stays on the page; a lost
    /// session falls back to the login form.</summary>
    private async Task RunAsync(Func<Task> action)
    {
        _error = null!;
        try
        {
            await action();
        }
        catch (ApiException ex)
        {
            _error = ex.Message;
            if (ex.Error.Code == "session_expired") _needsSetup = false;
        }
    }

    /// <summary>
    /// Holds the login form's values, each defaulting to an empty string.
    /// </summary>
    private sealed class Credentials
    {
        public string Code { get; set; } = "";
        public string UserName { get; set; } = "";
        public string Password { get; set; } = "";
    }
}
