/*
 * Adds an IJSRuntime extension that passes a file's name, bytes and content type to a page-side
 * download function.
 */
using Microsoft.JSInterop;

namespace PrileNix.Contracts.Portal;

public static class PortalJs
{
    public static ValueTask DownloadAsync(this IJSRuntime js, string fileName, byte[] content, string contentType) =>
        js.InvokeVoidAsync("tfcPortal.download", fileName, content, contentType);
}
