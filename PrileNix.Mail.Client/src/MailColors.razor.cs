/*
 * Lets a user list, add, save and delete mail categories, kept as editable rows in _rows.
 * LoadAsync fetches the categories and replaces every row. SaveAsync sends PUT for rows with an
 * Id, POST otherwise, and reloads on success, as does DeleteAsync.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Syncfusion.Blazor.Buttons;
using Syncfusion.Blazor.Inputs;
using Syncfusion.Blazor.Popups;
using PrileNix.Contracts.Api;
using PrileNix.Contracts.Client;
using PrileNix.Mail.Contracts;

namespace PrileNix.Mail.Client;

public partial class MailColors : PluginComponentBase
{
    private sealed class Row
    {
        /// <summary>
        /// Null marks an unsaved row, which SaveAsync posts instead of puts.
        /// </summary>
        public Guid? Id { get; set; }
        public string? Name { get; set; }
        public string Color { get; set; } = "#3b82f6";
        public int Order { get; set; }
        public bool IsActive { get; set; } = true;
        public int Messages { get; set; }
    }

    private List<Row> _rows = [];
    private Row? _deleting;
    private bool _busy;

    protected override Task OnInitializedAsync() => LoadAsync();

    private Task LoadAsync() => TryAsync(async () =>
    {
        var categories = await Api.GetAsync<List<MailCategoryDto>>("api/mail/categories");
        _rows = categories.Select(c => new Row
        {
            Id = c.Id, Name = c.Name, Color = c.Color, Order = c.Order,
            IsActive = c.IsActive, Messages = c.Messages
        }).ToList();
    }, null);

    private void Add()
    {
        // Orders 1 and 4 give the new row 5; an empty list starts at 1.
        _rows.Add(new Row { Order = _rows.Count == 0 ? 1 : _rows.Max(r => r.Order) + 1 });
    }

    private async Task SaveAsync(Row row)
    {
        _busy = true;
        // A missing name is sent as an empty string.
        var request = new SaveMailCategoryRequest { Name = row.Name ?? "", Color = row.Color, Order = row.Order, IsActive = row.IsActive };
        bool ok;
        if (row.Id is { } id)
            ok = await TryAsync(() => Api.PutAsync($"api/mail/categories/{id}", request), "Common.Saved");
        else
            ok = await TryAsync(() => Api.PostAsync<CreatedResponse>("api/mail/categories", request), "Common.Saved");
        _busy = false;
        // Reloading rebuilds all rows, dropping other unsaved added rows.
        if (ok) await LoadAsync();
    }

    private async Task DeleteAsync(Row row)
    {
        // Cleared before the call, whether or not deletion succeeds.
        _deleting = null;
        if (await TryAsync(() => Api.DeleteAsync($"api/mail/categories/{row.Id}"), "Common.Deleted")) await LoadAsync();
    }
}
