/*
 * Loads the PostgreSQL client-tools status when the panel opens and lets the operator save a
 * folder choice. Show stores each status the server returns and derives the selected dropdown
 * value from it. Options builds the dropdown entries from the candidate list. Both calls go
 * through RunAsync, which tracks the busy flag and keeps an ApiException message as the error.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using Syncfusion.Blazor.Buttons;
using Syncfusion.Blazor.DropDowns;
using PrileNix.Client.Services;
using PrileNix.Contracts.Api;
using PrileNix.Contracts.Client;

namespace PrileNix.Client.Pages;

/// <summary>
/// Operator console panel: the PostgreSQL client tools the backup uses. The panel shows which
/// copy was found and lets the operator pick another one or the automatic choice.
/// </summary>
public partial class OperatorPgTools : ComponentBase
{
    /// <summary>
    /// Sentinel dropdown value for the automatic choice; SaveAsync sends null instead of this
    /// value.
    /// </summary>
    private const string Automatic = "";

    [Inject] private OperatorClient Operators { get; set; } = null!;
    [Inject] private IStringLocalizer L { get; set; } = null!;

    private PgToolsDto? _status;
    private string _folder = Automatic;
    private bool _busy;
    private string? _error;

    /// <inheritdoc />
    protected override Task OnInitializedAsync() => LoadAsync();

    private List<SelectOption<string>> Options(PgToolsDto status)
    {
        // The automatic entry always comes first, followed by one entry per candidate in server
        // order.
        var options = new List<SelectOption<string>>
        {
            new(Automatic, L["PgTools.Automatic"].Value),
        };
        options.AddRange(status.Candidates.Select(candidate => new SelectOption<string>(
            candidate.Folder,
            candidate.Usable ? $"{candidate.Folder} – {candidate.Version}" : $"{candidate.Folder} – {candidate.Version} ({L["PgTools.TooOld"]})")));
        return options;
    }

    private Task LoadAsync() => RunAsync(async () => Show(await Operators.GetPgToolsAsync()));

    private Task SaveAsync() => RunAsync(async () =>
        Show(await Operators.SetPgToolsAsync(new SetPgToolsRequest { Folder = _folder == Automatic ? null : _folder })));

    private void Show(PgToolsDto status)
    {
        _status = status;
        // The stored choice is kept only if it matches a listed candidate folder; a null choice,
        // or one that is no longer among the candidates, falls back to the automatic entry so the
        // selection always matches a dropdown option.
        _folder = status.ChosenFolder is { } chosen && status.Candidates.Any(c => c.Folder == chosen) ? chosen : Automatic;
    }

    private async Task RunAsync(Func<Task> action)
    {
        _busy = true;
        _error = null;
        try
        {
            await action();
        }
        catch (ApiException ex)
        {
            _error = ex.Message;
        }
        finally
        {
            _busy = false;
        }
    }
}
