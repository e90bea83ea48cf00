/*
 * Backs a page that edits the catalog category tree. It loads all categories into one flat list
 * and keeps the selection only as an id, so `_selected` is looked up again from fresh data after
 * every reload. Selecting a category fills an edit model; each change is sent to the catalog API,
 * and only a call that `TryAsync` reports as successful is followed by a reload and reselection.
 * Modal actions are two steps: `OpenDialog` sets `_dialog` and `_targetId`, then `ConfirmAsync`
 * uses and clears them.
 */
using PrileNix.Catalog.Client.Components;
using PrileNix.Catalog.Contracts;
using PrileNix.Contracts.Api;
using PrileNix.Contracts.Client;
using PrileNix.Contracts.Client.Forms;
using PrileNix.Contracts.Localization;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Web;
using Syncfusion.Blazor.DropDowns;

namespace PrileNix.Catalog.Client.Pages;

[Authorize(Policy = "Permission:catalog.products.view")]
[Route("/catalog/categories")]
public partial class Categories
{
    private List<CategoryDto> _categories = [];
    private Guid? _selectedId;
    /// <summary>
    /// Looked up on every access; it is null when nothing is selected or when the id is missing
    /// from the current list.
    /// </summary>
    private CategoryDto? _selected => _categories.FirstOrDefault(c => c.Id == _selectedId);
    private bool _editing;
    private Guid? _editId;
    private SaveCategoryRequest _model = new();
    private bool _canManage;
    private Dialog _dialog;
    private Guid? _targetId;

    protected override async Task OnInitializedAsync()
    {
        // The manage permission is checked once, at initialization.
        _canManage = await HasPermissionAsync("catalog.categories.manage");
        await LoadAsync();
    }

    private Task LoadAsync() => TryAsync(async () => _categories = await Api.GetAsync<List<CategoryDto>>("api/catalog/categories"));

    private void Select(Guid? id)
    {
        _selectedId = id;
        // A null or unknown id closes the form and leaves the previous `_model` untouched.
        if (_selected is not { } category)
        {
            _editing = false;
            return;
        }

        _editing = true;
        _editId = category.Id;
        // Inner translation dictionaries are copied, so form edits do not change the cached DTO;
        // this lets `Cancel` restore the stored values.
        _model = new SaveCategoryRequest
        {
            ParentId = category.ParentId, Name = category.Name, IsActive = category.IsActive, External = category.External,
            Translations = category.Translations.ToDictionary(t => t.Key, t => new Dictionary<string, string>(t.Value)),
            DefaultGtu = category.DefaultCodes.Gtu, DefaultCn = category.DefaultCodes.Cn, DefaultPkwiu = category.DefaultCodes.Pkwiu,
            ShipmentTolerance = category.ShipmentTolerance,
        };
    }

    /// <summary>Percentage inherited along the ancestor chain.</summary>
    private string InheritedTolerance
    {
        get
        {
            // Starts at the form's parent, not at the category itself. For example, if the parent
            // has no tolerance and the grandparent has 2.5, the result is "2.5". The walk stops at
            // a root or at an id missing from the list.
            Guid? parentId = _model.ParentId;
            while (_categories.FirstOrDefault(c => c.Id == parentId) is { } parent)
            {
                // The "0.##" format prints up to two decimals, so 2.50 becomes "2.5" and 3 becomes
                // "3".
                if (parent.ShipmentTolerance is { } tolerance) return tolerance.ToString("0.##");
                parentId = parent.ParentId;
            }

            return L["Catalog.Category.ToleranceFromSettings"];
        }
    }

    private void New(Guid? parentId)
    {
        _editing = true;
        _editId = null;
        // A new child inherits the parent's external flag; a root starts as not external.
        var parent = _categories.FirstOrDefault(c => c.Id == parentId);
        _model = new SaveCategoryRequest { ParentId = parentId, External = parent?.External ?? false };
    }

    /// <summary>
    /// Rebuilds the form from the current selection and drops unsaved edits; with no selection,
    /// this closes the form.
    /// </summary>
    private void Cancel() => Select(_selectedId);

    private async Task SaveAsync()
    {
        if (_editId is { } id)
        {
            if (await TryAsync(() => Api.PutAsync($"api/catalog/categories/{id}", _model), "Common.Saved"))
                await ReloadAsync(id);
        }
        else
        {
            CreatedResponse? created = null;
            if (await TryAsync(async () => created = await Api.PostAsync<CreatedResponse>("api/catalog/categories", _model), "Common.Saved"))
                await ReloadAsync(created!.Id);
        }
    }

    private async Task ReloadAsync(Guid? select)
    {
        await LoadAsync();
        // If the requested id no longer exists, the selection falls back to null.
        Select(select is { } id && _categories.Any(c => c.Id == id) ? id : null);
    }

    private IEnumerable<CategoryDto> Siblings(CategoryDto category) =>
        _categories.Where(c => c.ParentId == category.ParentId);

    /// <summary>
    /// Order follows the loaded list. `First` and `Last` always find an element because a category
    /// is its own sibling.
    /// </summary>
    private bool IsFirst(CategoryDto category) => Siblings(category).First().Id == category.Id;
    private bool IsLast(CategoryDto category) => Siblings(category).Last().Id == category.Id;

    private async Task ShiftAsync(CategoryDto category, int by)
    {
        // The target index is the current sibling index plus `by`; for example, the third sibling
        // (index 2) shifted by -1 is sent position 1.
        var position = Siblings(category).Select(c => c.Id).ToList().IndexOf(category.Id) + by;
        if (await TryAsync(() => Api.PostAsync($"api/catalog/categories/{category.Id}/move",
            new MoveCategoryRequest(category.ParentId, position))))
            await ReloadAsync(category.Id);
    }

    private async Task BranchExternalAsync(bool external)
    {
        if (_selected is { } category
            && await TryAsync(() => Api.PostAsync($"api/catalog/categories/{category.Id}/external",
                new BranchExternalRequest(external)), "Common.Saved"))
            await ReloadAsync(category.Id);
    }

    private async Task UploadImageAsync(InputFileChangeEventArgs args)
    {
        if (_selected is not { } category)
            return;
        // The limit is 15 MiB (15,728,640 bytes). It is checked before reading and passed again to
        // `OpenReadStream`.
        if (args.File.Size > 15 * 1024 * 1024)
        {
            Notifier.Error(L["Error.image_invalid", 15]);
            return;
        }

        using var memory = new MemoryStream();
        await using (var stream = args.File.OpenReadStream(15 * 1024 * 1024))
            await stream.CopyToAsync(memory);
        // The whole file is inlined as base64, about four thirds of its byte size.
        var dataUrl = $"data:{args.File.ContentType};base64,{Convert.ToBase64String(memory.ToArray())}";
        if (await TryAsync(() => Api.PutAsync($"api/catalog/categories/{category.Id}/image", new UploadImageRequest(dataUrl)), "Common.Saved"))
            await ReloadAsync(category.Id);
    }

    private async Task RemoveImageAsync()
    {
        if (_selected is { } category
            && await TryAsync(() => Api.DeleteAsync($"api/catalog/categories/{category.Id}/image"), "Common.Deleted"))
            await ReloadAsync(category.Id);
    }

    private List<CategoryOption> ParentOptions(CategoryDto category)
    {
        // Excluding the category and its descendants keeps the tree free of cycles.
        var branch = Branch(category.Id);   // A parent cannot live inside its own branch.
        return
        [
            new CategoryOption(null, L["Catalog.Category.TopLevel"]),
            .. _categories.Where(c => !branch.Contains(c.Id)).Select(c => new CategoryOption(c.Id, c.FullName)),
        ];
    }

    /// <summary>
    /// Offers only leaf categories other than the current one as targets.
    /// </summary>
    private List<CategoryOption> TargetOptions(CategoryDto category) =>
        _categories.Where(c => !c.HasChildren && c.Id != category.Id)
            .Select(c => new CategoryOption(c.Id, c.FullName)).ToList();

    /// <summary>The category itself together with all of its descendants.</summary>
    private HashSet<Guid> Branch(Guid id)
    {
        // A child joins in this single pass only if its parent was added earlier, so the result
        // depends on parents coming before children in the list.
        var branch = new HashSet<Guid> { id };
        foreach (var category in _categories)
            if (category.ParentId is { } parentId && branch.Contains(parentId))
                branch.Add(category.Id);
        return branch;
    }

    private void OpenDialog(Dialog dialog)
    {
        // The move dialog preselects the current parent; the other dialogs start with no target.
        _targetId = dialog == Dialog.Move ? _selected?.ParentId : null;
        _dialog = dialog;
    }

    private async Task ConfirmAsync()
    {
        if (_selected is not { } category)
            return;
        switch (_dialog)
        {
            case Dialog.Move:
                // A parent change appends the category at the end of the new siblings.
                var position = _targetId == category.ParentId ? _categories.Count(c => c.ParentId == category.ParentId) : int.MaxValue;
                if (await TryAsync(() => Api.PostAsync($"api/catalog/categories/{category.Id}/move", new MoveCategoryRequest(_targetId, position))))
                    await ReloadAsync(category.Id);
                break;
            // Without a chosen target no case matches, and the dialog simply closes.
            case Dialog.MoveProducts when _targetId is { } targetId:
                if (await TryAsync(() => Api.PostAsync($"api/catalog/categories/{category.Id}/move-products", new MoveProductsRequest(targetId))))
                    await ReloadAsync(category.Id);
                break;
            case Dialog.Delete:
                // The `targetId` query is sent only when a target is chosen.
                var query = _targetId is { } target ? $"?targetId={target}" : "";
                if (await TryAsync(() => Api.DeleteAsync($"api/catalog/categories/{category.Id}{query}")))
                    await ReloadAsync(category.ParentId);
                break;
        }

        // Reached after success and failure alike, so the dialog always closes.
        _dialog = Dialog.None;
    }

    /// <summary>
    /// `None` means no dialog is open.
    /// </summary>
    private enum Dialog { None, Move, MoveProducts, Delete }

    private sealed record CategoryOption(Guid? Id, string Name);
}
