/*
 * Lets an admin edit the print settings for each print definition and save or preview them. The
 * definitions are loaded once when the page starts. Save and preview both PUT the edited settings,
 * and preview only opens the definition's preview URL, through the print service, after that save
 * succeeds.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using PrileNix.Contracts.Client;
using PrileNix.Contracts.Printing;

namespace PrileNix.Client.Pages.Admin;

[Authorize(Policy = "Permission:core.print.manage")]
[Route("/admin/printing")]
public partial class Printing : PluginComponentBase
{
    [Inject] private IPrintService Print { get; set; } = default!;

    private List<PrintDefinitionDto> _definitions = new();

    protected override async Task OnInitializedAsync()
    {
        await TryAsync(async () =>
        {
            // If the request throws, this assignment never runs and _definitions stays the empty
            // list it started as.
            _definitions = await Api.GetAsync<List<PrintDefinitionDto>>("api/print/definitions");
        });
    }

    private static void Toggle(PrintSettingsDto settings, string column, bool on)
    {
        // Removing first means this method never adds the column twice: toggling on twice still
        // leaves one entry, and toggling off removes it.
        settings.HiddenColumns.Remove(column);
        if (on)
        {
            settings.HiddenColumns.Add(column);
        }
    }

    private Task SaveAsync(PrintDefinitionDto definition) =>
        TryAsync(() => Api.PutAsync($"api/admin/print/{definition.Key}", definition.Settings), "Common.Saved");

    private async Task PreviewAsync(PrintDefinitionDto definition)
    {
        // Save first so the preview reflects what we just typed.
        var saved = await TryAsync(() => Api.PutAsync($"api/admin/print/{definition.Key}", definition.Settings));
        // Preview opens only when the save succeeds, so it never shows settings the server
        // rejected.
        if (saved)
        {
            await Print.ShowUrlAsync($"api/admin/print/{definition.Key}/preview", L[definition.TitleKey]);
        }
    }
}
