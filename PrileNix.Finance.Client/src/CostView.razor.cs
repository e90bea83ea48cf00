/*
 * Blazor component code that shows one cost document by id and lets the user delete it and upload,
 * download or remove its attachment. The manage permission and the document are fetched again each
 * time parameters are set. Every server call goes through TryAsync, and its boolean result decides
 * whether the view reloads or the parent is notified through OnChanged.
 */
using System.Linq;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.JSInterop;
using Syncfusion.Blazor.Buttons;
using PrileNix.Contracts.Client;
using PrileNix.Contracts.Client.Navigation;
using PrileNix.Contracts.Localization;
using PrileNix.Finance.Contracts;

namespace PrileNix.Finance.Client;

public partial class CostView : PluginComponentBase
{
    [Parameter, EditorRequired] public Guid DocumentId { get; set; }
    [Parameter] public EventCallback OnChanged { get; set; }
    [Inject] private IJSRuntime Js { get; set; } = default!;

    private CostDocumentDto? _document;
    private CostDialog _dialog = default!;
    private bool _canManage;

    /// <summary>
    /// The permission is re-queried on every parameter change, before the document loads.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        _canManage = await HasPermissionAsync("finance.costs.manage");
        await LoadAsync();
    }

    /// <summary>
    /// The assignment runs only after GetAsync returns, so if the call throws, _document keeps its
    /// previous value.
    /// </summary>
    private Task LoadAsync() => TryAsync(async () => _document = await Api.GetAsync<CostDocumentDto>($"api/finance/costs/{DocumentId}"), null);

    /// <summary>
    /// The Guid argument is ignored; the reload always uses DocumentId.
    /// </summary>
    private async Task SavedAsync(Guid _)
    {
        await LoadAsync();
        await OnChanged.InvokeAsync();
    }

    private async Task DeleteAsync()
    {
        // The document is cleared and the parent notified only when the delete succeeds.
        if (await TryAsync(() => Api.DeleteAsync($"api/finance/costs/{DocumentId}"), "Common.Deleted"))
        {
            _document = null;
            await OnChanged.InvokeAsync();
        }
    }

    /// <summary>
    /// The limit is 5 * 1024 * 1024 = 5,242,880 bytes, and it is checked before any bytes are read.
    /// </summary>
    private async Task UploadAsync(InputFileChangeEventArgs args)
    {
        // Walidacja po stronie klienta (kontrakt: AttachmentTypes, maks. 5 MB)
        if (args.File.Size > 5 * 1024 * 1024 || !CostLists.AttachmentTypes.Contains(args.File.ContentType))
        {
            Notifier.Error(L["Error.cost_attachment_invalid", 5]);
            return;
        }
        using var memory = new MemoryStream();
        await using (var stream = args.File.OpenReadStream(5 * 1024 * 1024))
            await stream.CopyToAsync(memory);
        // The whole file is held in memory and base64-encoded into a data URL, which is about 4/3
        // of its size.
        var dataUrl = $"data:{args.File.ContentType};base64,{Convert.ToBase64String(memory.ToArray())}";
        if (await TryAsync(() => Api.PutAsync($"api/finance/costs/{DocumentId}/attachment", new UploadCostAttachmentRequest(args.File.Name, dataUrl)), "Common.Saved"))
            await LoadAsync();
    }

    private async Task DownloadAsync()
    {
        var attachment = _document?.Attachment;
        // Does nothing when no document is loaded or it has no attachment.
        if (attachment == null) return;
        await TryAsync(async () =>
        {
            var bytes = await Api.GetBytesAsync($"api/finance/costs/{DocumentId}/attachment");
            var url = await Js.InvokeAsync<string>("prilenix.createObjectUrl", bytes, attachment.ContentType);
            await Js.InvokeVoidAsync("prilenix.downloadUrl", url, attachment.FileName);
        }, null);
    }

    private async Task RemoveAttachmentAsync()
    {
        if (await TryAsync(() => Api.DeleteAsync($"api/finance/costs/{DocumentId}/attachment"), "Common.Deleted"))
            await LoadAsync();
    }
}
