using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Authorization;
using PrileNix.Client.Services;
using PrileNix.Contracts.Api;
using PrileNix.Contracts.Client;

namespace PrileNix.Client.Pages;

/// <summary>
/// Änderungsprotokoll: dieselbe Darstellung wie die Hilfe (19.14). Die Inhalte gibt es nur auf
/// Polnisch (20.1); in anderen Sprachen erscheint ein Hinweis.
///
/// Die Darstellung ist bewusst einfach (siehe HelpPage): Versionsüberschriften je Abschnitt.
/// </summary>
[Authorize]
[Route("/changelog")]
public partial class Changelog : PluginComponentBase
{
    [Inject] private ChangelogNotice Notice { get; set; } = null!;

    protected override async Task OnInitializedAsync()
    {
        try
        {
            // The version is marked as seen only after the changelog loaded.
            _changelog = await Api.GetAsync<ChangelogDto>("api/help/changelog");
            if (_changelog is not null)
                await Notice.SeenAsync(_changelog.Current);
        }
        catch (ApiException exception)
        {
            // A failed load shows the message and leaves the version unmarked.
            _error = exception.Message;
        }
    }

    private ChangelogDto? _changelog;
    private string? _error;
}
