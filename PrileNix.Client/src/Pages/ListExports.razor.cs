using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using PrileNix.Contracts.Client;
using PrileNix.Contracts.Client.Lists;
using PrileNix.Contracts.Lists;

namespace PrileNix.Client.Pages;

/// <summary>
/// The user's own list exports (the export dialog's "my exports" and the link of a finished
/// background export, which names its file in ?file=): download and delete.
/// </summary>
[Authorize]
[Route("/list-exports")]
public partial class ListExports : PluginComponentBase
{
    private readonly IReadOnlyList<ListAction<ListExportFileDto>> _actions;

    public ListExports()
    {
        // The actions run inside the row's cell, so the page re-renders itself afterwards.
        _actions =
        [
            SimpleListActions.Action<ListExportFileDto>("list-exports.download", "ListExports.Download", "e-icons e-download",
                f => TryAsync(() => ListExportFiles.DownloadAsync(Api, JS, f))),
            SimpleListActions.Delete<ListExportFileDto>("list-exports.delete",
                async f => { await DeleteAsync(f); StateHasChanged(); }, "ListExports.DeleteConfirm")
        ];
    }

    [Inject] private IJSRuntime JS { get; set; } = default!;

    /// <summary>The file the link names; its row shows marked.</summary>
    [SupplyParameterFromQuery(Name = "file")] public Guid? FileId { get; set; }

    private List<ListExportFileDto> _files = [];

    // Loaded on each navigation here, so a finished export's link opened on this page lists its file.
    protected override Task OnParametersSetAsync() => LoadAsync();

    private Task LoadAsync() => TryAsync(async () =>
        _files = await Api.GetAsync<List<ListExportFileDto>>(ListExportFiles.Api));

    private async Task DeleteAsync(ListExportFileDto file)
    {
        if (await TryAsync(() => Api.DeleteAsync($"{ListExportFiles.Api}/{file.Id}"), "ListExports.Deleted"))
        {
            await LoadAsync();
        }
    }

    private static string Time(DateTimeOffset time) => time.ToLocalTime().ToString("g");
}
