/*
 * Operator page logic. Before sign-in it asks the server whether first-time setup or recovery
 * applies, then submits either the setup code or the credentials. Once signed in, LoadAsync
 * fetches the site, databases and servers. Nearly every successful action calls LoadAsync again so
 * the list matches the server. Row actions only fill dialog fields and set an open flag; a
 * separate submit method sends the request, closes the dialog on success, or puts the ApiException
 * message in that dialog's own error field, with _busy set for the duration.
 */
namespace PrileNix.Client.Pages;

using Layout;
using Microsoft.AspNetCore.Authorization;
using Contracts.Api;
using Contracts.Client;
using Contracts.Client.Lists;
using Contracts.Lists;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;

/// <summary>
/// The operator's page for creating and managing the installed databases from within the
/// system. It works before any database exists, which is why it needs the setup code and a
/// login.
/// </summary>
public partial class Operator : ComponentBase
{
    /// <summary>
    /// What may be done to one database.
    /// </summary>
    private IReadOnlyList<ListAction<InstalledDatabaseDto>> _databaseActions => _databaseActionsCache ??= DatabaseActions();
    /// <summary>
    /// Built once and cached by _databaseActions. Sequence comes from the order arguments, not
    /// array position: retry migration is listed late but gets 10. The conditions are lambdas run
    /// per row, so those reading _servers or _databases see the current fields and are not frozen
    /// by the cache. Move needs more than one server. Delete needs a non-default row and more than
    /// one database.
    /// </summary>
    private IReadOnlyList<ListAction<InstalledDatabaseDto>> DatabaseActions() => new[]
    {
        SimpleListActions.Edit<InstalledDatabaseDto>("operator.database.edit", Edit),
        SimpleListActions.Action<InstalledDatabaseDto>("operator.database.administrator", "Operator.AddAdministrator",
            "e-icons e-plus", row => { OpenAdministrator(row); return Task.CompletedTask; }, ListActionPlacement.Inline,
            row => row.Active, ActionColor.Primary, order: 20),
        SimpleListActions.Action<InstalledDatabaseDto>("operator.database.users", "Operator.Users",
            "e-icons e-user", OpenUsersAsync, ListActionPlacement.Inline, row => row.Active, order: 30),
        SimpleListActions.Action<InstalledDatabaseDto>("operator.database.copy", "Operator.TestCopy",
            "e-icons e-copy", OpenCopyAsync, order: 40),
        SimpleListActions.Action<InstalledDatabaseDto>("operator.database.plugin-data", "Operator.PluginData",
            "e-icons e-settings", OpenPluginDataAsync, order: 50),
        SimpleListActions.Action<InstalledDatabaseDto>("operator.database.restore", "Operator.Restore",
            "e-icons e-undo", RestoreAsync, ListActionPlacement.Inline, row => row.ArchivedAt is not null,
            ActionColor.Primary, order: 60),
        SimpleListActions.Action<InstalledDatabaseDto>("operator.database.archive", "Operator.Archive",
            "e-icons e-folder", ArchiveAsync, order: 70),
        SimpleListActions.Action<InstalledDatabaseDto>("operator.database.migrate", "Operator.RetryMigration",
            "e-icons e-undo", RetryMigrationAsync, ListActionPlacement.Inline,
            row => row.Unavailable == MigrationStates.Failed, ActionColor.Primary, order: 10),
        SimpleListActions.Action<InstalledDatabaseDto>("operator.database.service", "Operator.ServiceSession",
            "e-icons e-user", StartServiceSessionAsync, ListActionPlacement.Inline,
            row => row.Active, order: 35),
        SimpleListActions.Action<InstalledDatabaseDto>("operator.database.backup", "Operator.BackUpNow",
            "e-icons e-copy", BackUpNowAsync, order: 45),
        SimpleListActions.Action<InstalledDatabaseDto>("operator.database.maintenance", "Operator.MaintenanceOn",
            "e-icons e-settings", row => { OpenMaintenance(row); return Task.CompletedTask; }, order: 55),
        SimpleListActions.Action<InstalledDatabaseDto>("operator.database.maintenance-off", "Operator.MaintenanceOff",
            "e-icons e-undo", EndMaintenanceAsync, ListActionPlacement.Inline,
            row => row.Maintenance, ActionColor.Primary, order: 56),
        SimpleListActions.Action<InstalledDatabaseDto>("operator.database.move", "Operator.Move",
            "e-icons e-export", OpenMoveAsync, order: 58,
            when: row => _servers.Count > 1),
        SimpleListActions.Action<InstalledDatabaseDto>("operator.database.delete", "Operator.DeleteDatabase",
            "e-icons e-trash", OpenDeleteAsync, color: ActionColor.Danger, order: 900,
            when: row => !row.IsDefault && _databases.Count > 1),
    };

    /// <summary>
    /// Where a database lives by default.
    /// </summary>
    private string DefaultDatabaseName
        => DatabaseKeys.ServerName((_new.Key ?? "").Trim().ToLowerInvariant());

    /// <summary>
    /// Passes the new name plus every existing (key, database name) pair to DatabaseKeys.Suggest,
    /// and overwrites whatever key was typed with the result.
    /// </summary>
    private void GenerateKey()
        => _new.Key = DatabaseKeys.Suggest(_new.Name,
            _databases.Select(d => (d.Key, d.DatabaseName)));

    /// <summary>
    /// For example, plugin "Stock" with dependencies A and B reads "Stock (A, B)". An unlicensed
    /// one then gets " – " and the localized not-licensed note appended.
    /// </summary>
    private string PluginLabel(OperatorPluginDto plugin)
    {
        var label = plugin.Dependencies.Count > 0
            ? $"{plugin.Name} ({string.Join(", ", plugin.Dependencies)})"
            : plugin.Name;

        return plugin.Licensed ? label : $"{label} – {L["Operator.PluginNotLicensed"]}";
    }

    /// <summary>
    /// Used for the browser's confirm prompt before archiving and for opening service sessions in a
    /// new tab.
    /// </summary>
    [Inject] private IJSRuntime JS { get; set; } = default!;

    /// <summary>
    /// A signed-in operator goes straight to the data. Otherwise only the two setup questions are
    /// asked, and their answers decide which form the page shows.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        if (Operators.SignedIn)
        {
            await LoadAsync();
        }
        else
        {
            await RunAsync(async () =>
            {
                // Stays null until the server answers; SubmitAsync treats null as a normal
                // sign-in.
                _needsSetup = await Operators.NeedsSetupAsync();
                _recoveryEnabled = await Operators.RecoveryEnabledAsync();
            });
        }
    }

    /// <summary>
    /// Opens the fields for getting back in with e-mail and password.
    /// </summary>
    private void StartRecovery()
    {
        // Carries over the user name already typed in the sign-in form.
        _recovery = new() { UserName = _model.UserName };
        _recoveryRepeat = null;
        _error = null;
        _recovering = true;
    }

    /// <summary>
    /// Sends the recovery request and then loads the page again.
    /// </summary>
    private async Task RecoverAsync()
    {
        // Checked on the client before any request; on mismatch the method returns without
        // touching _busy.
        if (_recovery.Password != _recoveryRepeat)
        {
            _error = L["Operator.PasswordsDiffer"];
            return;
        }

        _busy = true;
        // The recovery fields are cleared and the form closed only after RecoverAsync returns,
        // since those steps sit inside the lambda after the call.
        await RunAsync(async () =>
        {
            await Operators.RecoverAsync(_recovery);
            _recovery = new();
            _recoveryRepeat = null;
            _recovering = false;
            await LoadAsync();
        });
        _busy = false;
    }

    /// <summary>
    /// Shows who may use a database, for setting their password.
    /// </summary>
    private async Task OpenUsersAsync(InstalledDatabaseDto row)
    {
        // Clears any password form or message left from a previously opened database before
        // fetching this one's users.
        _usersDatabase = row;
        _passwordFor = null;
        _usersError = null;
        _usersInfo = null;

        try
        {
            // The dialog opens only once the list arrives. A failure goes to the page-level _error
            // because the dialog, and its own error field, is not shown yet.
            _users = await Operators.GetDatabaseUsersAsync(row.Key);
            _usersOpen = true;
        }
        catch (ApiException error)
        {
            _error = error.Message;
        }
    }

    /// <summary>
    /// Selects the user whose password is being set and starts an empty form with no repeat value.
    /// </summary>
    private void StartPassword(DatabaseUserDto user)
    {
        _passwordFor = user;
        _password = new();
        _passwordRepeat = null;
        _usersError = null;
        _usersInfo = null;
    }

    private async Task SetPasswordAsync()
    {
        if (_password.Password != _passwordRepeat)
        {
            _usersError = L["Operator.PasswordsDiffer"];
            return;
        }

        _busy = true;
        _usersError = null;

        try
        {
            // Relies on _usersDatabase from OpenUsersAsync and _passwordFor from StartPassword,
            // both set before this form can be submitted.
            await Operators.SetDatabaseUserPasswordAsync(_usersDatabase!.Key, _passwordFor!.Id, _password);
            // Built before _passwordFor is cleared below, since it reads that user's name.
            _usersInfo = L["Operator.PasswordSet", _passwordFor.UserName];
            _password = new();
            _passwordRepeat = null;
            _passwordFor = null;
            // Refreshes only this dialog's user list; the database list is not reloaded.
            _users = await Operators.GetDatabaseUsersAsync(_usersDatabase.Key);
        }
        catch (ApiException error)
        {
            _usersError = error.Message;
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// One form serves both first-time setup, which also sends the setup code, and ordinary
    /// sign-in.
    /// </summary>
    private async Task SubmitAsync()
    {
        _busy = true;
        _error = null;

        await RunAsync(async () =>
        {
            if (_needsSetup ?? false)
            {
                await Operators.SetUpAsync(new()
                {
                    Code = _model.Code,
                    UserName = _model.UserName,
                    Password = _model.Password,
                });
            }
            else
            {
                await Operators.SignInAsync(new()
                {
                    UserName = _model.UserName,
                    Password = _model.Password,
                });
            }

            // Password and code are blanked only after the request succeeds, so a failed attempt
            // keeps them for correction.
            _model.Password = "";
            _model.Code = "";
            await LoadAsync();
        });

        _busy = false;
    }

    /// <summary>
    /// Loads the installation details too, but only the once.
    /// </summary>
    private async Task LoadAsync()
    {
        // _site is fetched only while still null. Databases and servers are fetched again on every
        // call, one after the other.
        await RunAsync(async () =>
        {
            _site ??= await Operators.GetSiteAsync();
            _databases = await Operators.GetDatabasesAsync();
            _servers = await Operators.GetServersAsync();
        });
    }

    /// <summary>
    /// The configured servers, for the selectors - empty at the front of the list where a
    /// selector may be left on automatic.
    /// </summary>
    private List<SelectOption<string>> ServerOptions(bool withAutomatic)
    {
        // With withAutomatic true and two servers this yields three options, the first having
        // value "". Each server label reads name – host · companies text, plus the down note when
        // its Error is set.
        var options = new List<SelectOption<string>>();
        options.AddRange(withAutomatic
            ? new[] { new SelectOption<string>("", L["Operator.ServerAutomatic"]) }
            : Array.Empty<SelectOption<string>>());
        options.AddRange(_servers.Select(server => new SelectOption<string>(
            server.Name,
            $"{server.Name} – {server.Host} · {L["Operator.ServerCompanies", server.Companies]}" +
                (server.Error == null ? "" : $" ({L["Operator.ServerDown"]})"))));

        return options;
    }

    /// <summary>
    /// Reuses the delete preparation, which records the row, clears the confirmation and loads
    /// backup status; no dialog opens if that fails.
    /// </summary>
    private async Task OpenMoveAsync(InstalledDatabaseDto row)
    {
        if (!await PrepareRemovalAsync(row))
        {
            return;
        }

        // Preselects the first server other than the current one that reports no error, or "" when
        // none qualifies.
        _move = new() { Server = _servers.FirstOrDefault(server => server.Name != row.Server && server.Error == null)?.Name ?? "" };
        _moveOpen = true;
    }

    private async Task MoveAsync()
    {
        _busy = true;
        _removeError = null;

        try
        {
            // The confirmation text entered in the dialog travels with the move request.
            _move.Confirm = _confirm!;
            var moved = await Operators.MoveDatabaseAsync(_removing!.Key, _move);
            _removed = L["Operator.MovedHint", moved.Name, moved.Server, moved.DatabaseName];
            _moveOpen = false;
            await LoadAsync();
            // _backups may be null; when it is, the null-coalescing falls back to a completed task
            // and no backup list is refreshed.
            await (_backups?.LoadAsync() ?? Task.CompletedTask);
        }
        catch (ApiException error)
        {
            _removeError = error.Message;
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// Resets the message and error so each opening starts blank for the chosen row.
    /// </summary>
    private void OpenMaintenance(InstalledDatabaseDto row)
    {
        _maintenanceDatabase = row;
        _maintenanceMessage = null;
        _dialogError = null;
        _maintenanceOpen = true;
    }

    private async Task SetMaintenanceAsync()
    {
        // Without a chosen database there is nothing to switch on, so submitting does nothing.
        if (_maintenanceDatabase == null)
        {
            return;
        }

        _busy = true;
        _dialogError = null;

        try
        {
            await Operators.SetMaintenanceAsync(_maintenanceDatabase.Key, new()
            {
                On = true,
                Message = _maintenanceMessage,
            });
            _maintenanceOpen = false;
            await LoadAsync();
        }
        catch (ApiException error)
        {
            _dialogError = error.Message;
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// Returns null, so no success message replaces the cleared one.
    /// </summary>
    private Task EndMaintenanceAsync(InstalledDatabaseDto row) => OperateAsync(async () =>
    {
        await Operators.SetMaintenanceAsync(row.Key, new() { On = false });

        return null;
    });

    private Task RetryMigrationAsync(InstalledDatabaseDto row) => OperateAsync(async () =>
    {
        await Operators.RetryMigrationAsync(row.Key);

        return L["Operator.MigrationStarted", row.Name];
    });

    private Task BackUpNowAsync(InstalledDatabaseDto row) => OperateAsync(async () =>
    {
        var backup = await Operators.BackUpDatabaseAsync(row.Key);

        return L["Operator.BackupMade", row.Name, backup.FileName];
    });

    /// <summary>
    /// Starts a service session for the database and opens it in another tab, while this
    /// page stays open.
    /// </summary>
    private Task StartServiceSessionAsync(InstalledDatabaseDto row) => OperateAsync(async () =>
    {
        var session = await Operators.StartServiceSessionAsync(row.Key);
        // Opens the returned URL through window.open with target _blank and the noopener feature.
        await JS.InvokeVoidAsync("open", session.Url, "_blank", "noopener");

        return L["Operator.ServiceSessionOpened", row.Name];
    });

    /// <summary>
    /// Shared runner for one-step row actions. It clears the page error and message, takes the
    /// message the operation returns, reloads, and on ApiException shows the error instead.
    /// </summary>
    private async Task OperateAsync(Func<Task<string?>> operation)
    {
        _busy = true;
        _error = null;
        _operationMessage = null;

        try
        {
            _operationMessage = await operation();
            await LoadAsync();
        }
        catch (ApiException error)
        {
            _error = error.Message;
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// Copies the row's values into a fresh edit model, so the row object itself is not changed
    /// while editing.
    /// </summary>
    private void Edit(InstalledDatabaseDto row)
    {
        _editingKey = row.Key;
        _edit = new()
        {
            Name = row.Name,
            IsTest = row.IsTest,
            ScheduledJobs = row.ScheduledJobs,
            TestEmail = row.TestEmail,
            Address = row.Address,
        };
        _dialogError = null;
        _dialogOpen = true;
    }

    private async Task SaveAsync()
    {
        _busy = true;
        _dialogError = null;

        try
        {
            // Sends to the key captured when the dialog opened, not to any field in the edit
            // model.
            await Operators.UpdateDatabaseAsync(_editingKey, _edit);
            _dialogOpen = false;
            await LoadAsync();
        }
        catch (ApiException error)
        {
            _dialogError = error.Message;
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>The method as text, for the selector.</summary>
    private string CopyMethod
    {
        get => _copy.Method.ToString();
        // Enum.Parse requires the text to name a TestCopyMethod member, as the getter produces.
        set => _copy.Method = Enum.Parse<TestCopyMethod>(value);
    }

    /// <summary>
    /// Shows what will be needed to copy this database, and fills in the name and mail of an
    /// existing copy.
    /// </summary>
    private async Task OpenCopyAsync(InstalledDatabaseDto row)
    {
        _copySource = row;
        // An existing copy is the first database whose CopyOf equals this key; it prefills name
        // and test mail.
        _copyExisting = _databases.FirstOrDefault(d => d.CopyOf == row.Key);
        _copyError = null;
        // Clears both result messages, since creating and copying show results in the same place.
        _created = null;
        _copied = null;

        try
        {
            _tools = await Operators.GetCopyToolsAsync();
        }
        catch (ApiException error)
        {
            // When the tools cannot be queried, dump is treated as unavailable, so the method
            // below falls back to Template.
            _tools = new(false, null);
            _copyError = error.Message;
        }

        _copy = new()
        {
            Name = _copyExisting?.Name,
            TestEmail = _copyExisting?.TestEmail,
            Method = _tools.DumpAvailable ? TestCopyMethod.Dump : TestCopyMethod.Template,
        };
        _copyOpen = true;
    }

    private async Task CopyAsync()
    {
        _busy = true;
        _copyError = null;
        try
        {
            _copied = await Operators.CreateTestCopyAsync(_copySource!.Key, _copy);
            _copyOpen = false;
            await LoadAsync();
        }
        catch (ApiException error)
        {
            _copyError = error.Message;
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// Opens the form with the plugins switched on by default.
    /// </summary>
    private async Task OpenNewAsync()
    {
        // Server "" matches the automatic entry that ServerOptions(true) puts first.
        _newError = null;
        _created = null;
        _new = new() { Server = "" };

        try
        {
            _plugins = await Operators.GetPluginsAsync();
            // The form starts with the ids of every plugin marked EnabledByDefault.
            _new.Plugins = _plugins.Where(p => p.EnabledByDefault).Select(p => p.Id).ToList();
            _newOpen = true;
        }
        catch (ApiException error)
        {
            _error = error.Message;
        }
    }

    /// <summary>
    /// Switching to a template takes over the plugins of its database.
    /// </summary>
    private async Task TemplateChangedAsync(string? key)
    {
        // The key is stored even when empty; clearing the template leaves the plugin selection as
        // it was.
        _new.TemplateKey = key;

        if (!string.IsNullOrEmpty(key))
        {
            try
            {
                _new.Plugins = await Operators.GetDatabasePluginsAsync(key);
            }
            catch (ApiException error)
            {
                _newError = error.Message;
            }
        }
    }

    /// <summary>
    /// Removing first and then adding keeps each id at most once; switching on an already-listed id
    /// still leaves one entry.
    /// </summary>
    private void TogglePlugin(string id, bool on)
    {
        _new.Plugins.Remove(id);
        if (on)
        {
            _new.Plugins.Add(id);
        }
    }

    private async Task CreateAsync()
    {
        _busy = true;
        _newError = null;

        try
        {
            // The administrator password is cleared only after success, so a failed create keeps
            // the form intact for retrying.
            _created = await Operators.CreateDatabaseAsync(_new);
            _new.AdminPassword = null;
            _newOpen = false;
            await LoadAsync();
        }
        catch (ApiException error)
        {
            _newError = error.Message;
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// Empties the database list and drops the setup flag, so the page falls back to the sign-in
    /// form.
    /// </summary>
    private void SignOut()
    {
        Operators.SignOut();
        _databases = new();
        _needsSetup = false;
    }

    /// <summary>
    /// Records which database gets the new administrator and starts with a blank form.
    /// </summary>
    private void OpenAdministrator(InstalledDatabaseDto row)
    {
        _adminKey = row.Key;
        _admin = new();
        _adminError = null;
        _adminOpen = true;
    }

    private async Task AddAdministratorAsync()
    {
        _busy = true;
        _adminError = null;

        try
        {
            // Relies on _adminKey set by OpenAdministrator before the dialog could open.
            await Operators.AddAdministratorAsync(_adminKey!, _admin);
            _adminOpen = false;
            _admin = new();
            await LoadAsync();
        }
        catch (ApiException error)
        {
            _adminError = error.Message;
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// Empty until PrepareRemovalAsync loads a status. After that it names the backup folder when
    /// backups are possible, or warns that none can be made.
    /// </summary>
    private string BackupHint => _backupStatus == null ? "" : _backupStatus.CanBackUp
        ? L["Operator.BackupBefore", _backupStatus.Folder].Value
        : L["Operator.BackupImpossible"].Value;

    private async Task ArchiveAsync(InstalledDatabaseDto row)
    {
        // Cancelling the browser prompt returns before _busy is set or anything is sent.
        if (!await JS.InvokeAsync<bool>("confirm", L["Operator.ArchiveConfirm", row.Name].Value))
        {
            return;
        }

        _busy = true;
        _removed = null;

        await RunAsync(async () =>
        {
            await Operators.ArchiveDatabaseAsync(row.Key);
            _removed = L["Operator.ArchivedHint", row.Name];
            await LoadAsync();
        });

        _busy = false;
    }

    /// <summary>
    /// No prompt here; restore is offered only for rows with an ArchivedAt value.
    /// </summary>
    private async Task RestoreAsync(InstalledDatabaseDto row)
    {
        _busy = true;
        _removed = null;

        await RunAsync(async () =>
        {
            await Operators.RestoreDatabaseAsync(row.Key);
            _removed = L["Operator.RestoredHint", row.Name];
            await LoadAsync();
        });

        _busy = false;
    }

    /// <summary>
    /// Common start for move and delete. It records the row, clears confirmation and messages, and
    /// loads backup status. It returns false, with the error on the page, when that status cannot
    /// be fetched.
    /// </summary>
    private async Task<bool> PrepareRemovalAsync(InstalledDatabaseDto row)
    {
        _removing = row;
        _confirm = null;
        _removeError = null;
        _removed = null;

        try
        {
            _backupStatus = await Operators.GetBackupStatusAsync();
            return true;
        }
        catch (ApiException error)
        {
            _error = error.Message;
            return false;
        }
    }

    /// <summary>
    /// The delete dialog opens only when the backup status was loaded.
    /// </summary>
    private async Task OpenDeleteAsync(InstalledDatabaseDto row)
    {
        if (await PrepareRemovalAsync(row))
        {
            _deleteOpen = true;
        }
    }
}
