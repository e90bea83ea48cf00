using Microsoft.JSInterop;
using PrileNix.Contracts.Lists;

namespace PrileNix.Contracts.Client.Lists;

// Fetching and saving a produced export under the export's own file name.
public static class ListExportFiles
{
    public const string Api = "api/list-exports";

    public static async Task DownloadAsync(IApiClient api, IJSRuntime js, ListExportFileDto file)
    {
        // The whole file is held in memory before it is passed to JavaScript.
        var bytes = await api.GetBytesAsync($"{Api}/{file.Id}/file");
        // A generic content type is used for every export; the name the file is saved under comes
        // from FileName.
        var url = await js.InvokeAsync<string>("prilenix.createObjectUrl", bytes, "application/octet-stream");
        await js.InvokeVoidAsync("prilenix.downloadUrl", url, file.FileName);
    }
}
