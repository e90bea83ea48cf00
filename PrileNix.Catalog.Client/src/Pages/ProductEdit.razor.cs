using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using PrileNix.Catalog.Client.Components;
using PrileNix.Contracts.Api;
using PrileNix.Contracts.Client;
using PrileNix.Contracts.Client.Forms;
using PrileNix.Contracts.Client.Navigation;
using Syncfusion.Blazor.Buttons;

namespace PrileNix.Catalog.Client.Pages;

/// <summary>
/// A product as a page — its own address, so it can be bookmarked. The list opens the
/// same editor in a dialog; a remembered per-user choice decides which.
/// </summary>
public partial class ProductEdit : PluginComponentBase
{
    private ProductEditor? _editor;
    private EditPageFrame? _frame;

    /// <summary>
    /// Null on the "new" address. The product then starts blank, or as a copy when CopyFrom is set.
    /// </summary>
    [Parameter] public Guid? Id { get; set; }

    /// <summary>A category to pre-select for a new product.</summary>
    [SupplyParameterFromQuery] public Guid? Category { get; set; }

    /// <summary>A product to copy for a new one.</summary>
    [SupplyParameterFromQuery] public Guid? CopyFrom { get; set; }

    /// <summary>
    /// Id wins over CopyFrom. The list dialog does the same, since it drops the copy source when
    /// editing.
    /// </summary>
    private string Title => Id.HasValue
        ? L["Catalog.Product.Edit"]
        : CopyFrom.HasValue ? L["Catalog.Product.CopyTitle"] : L["Catalog.Product.New"];

    private void SavedAsync(Guid id)
    {
        _frame?.MarkSaved();

        // Saving a new product moves to its own address, replacing the "new" entry
        // in the browser history.
        if (Id is null) Navigation.NavigateTo($"catalog/products/{id}/edit", replace: true);
    }

    private void Back() => Navigation.NavigateTo("catalog/products");

    /// <summary>
    /// Remembers that this form opens as a window from the list. A product and its
    /// copy are the same screen, one remembered choice.
    /// </summary>
    private async Task OpenInWindowsAsync()
    {
        // The list reads this same key in OpenAsync, so the next open from the list shows the
        // dialog again.
        await UiState.SetAsync(UiStateKeys.OpenAs("catalog.product"), "window");
        Notifier.Success(L["Common.Saved"]);
    }
}
