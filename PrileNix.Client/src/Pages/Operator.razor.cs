/*
 * Declares the state of a Blazor page routed at /operator, which opens without sign-in and renders
 * inside EmptyLayout. The declaration holds only private fields: open flags, selected
 * InstalledDatabaseDto records and nullable message strings, all starting at their defaults.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using PrileNix.Client.Layout;
using PrileNix.Contracts.Api;
using PrileNix.Contracts.Client.Lists;

namespace PrileNix.Client.Pages;

[AllowAnonymous]
[Layout(typeof(EmptyLayout))]
[Route("/operator")]
public partial class Operator : ComponentBase
{
    IReadOnlyList<ListAction<InstalledDatabaseDto>>? _databaseActionsCache;
    bool _newOpen;
    InstalledDatabaseDto? _created;
    string? _newError;
    /// <summary>
    /// A nullable bool has three states, so it can also stay unset besides true and false.
    /// </summary>
    bool? _needsSetup;
    string? _error;
    bool _busy, _dialogOpen;
    string? _editingKey, _dialogError;
    bool _recoveryEnabled, _recovering;
    /// <summary>
    /// Unlike the other strings here, this one starts empty rather than null.
    /// </summary>
    string _recoveryRepeat = "";
    bool _usersOpen;
    InstalledDatabaseDto? _usersDatabase;
    DatabaseUserDto? _passwordFor;
    string? _passwordRepeat;
    string? _usersError;
    string? _usersInfo;
    bool _moveOpen;
    SiteInfo? _site;
    bool _maintenanceOpen;
    InstalledDatabaseDto? _maintenanceDatabase;
    string? _maintenanceMessage;
    string? _operationMessage;
    bool _copyOpen;
    InstalledDatabaseDto? _copySource;
    InstalledDatabaseDto? _copyExisting;
    TestCopyToolsDto? _tools;
    string? _copyError;
    InstalledDatabaseDto? _copied;
    bool _adminOpen;
    string? _adminKey;
    string? _adminError;
    OperatorBackups? _backups;
    InstalledDatabaseDto? _removing;
    DatabaseBackupStatusDto? _backupStatus;
    string? _pluginId;
    string? _confirm;
    string? _removeError;
    string? _removed;
    bool _deleteOpen;
    bool _pluginDataOpen;
}
