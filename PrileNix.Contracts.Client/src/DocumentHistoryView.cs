/*
 * Shows a document's event log in a fieldset, fetched from Url only when the user clicks the show
 * button. _entries carries three states. Null renders the button, an empty list renders a "none"
 * message, and a filled list renders a table of time, user, action with note, and field changes.
 * LoadAsync fills _entries, and OnParametersSet clears it again.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using Syncfusion.Blazor.Buttons;
using PrileNix.Contracts.Documents;

namespace PrileNix.Contracts.Client;

/// <summary>
/// Журнал событий документа, группа «История»: кто и что сделал с
/// документом и какие реквизиты изменились. Журнал загружается по требованию — кнопкой
/// «Показать».
/// </summary>
public class DocumentHistoryView : ComponentBase
{
    /// <summary>
    /// The renderer treats null (not loaded) differently from empty (loaded, nothing found), so
    /// both meanings must be kept apart.
    /// </summary>
    List<DocumentHistoryEntryDto>? _entries;

    /// <summary>Адрес журнала документа.</summary>
    [Parameter, EditorRequired] public string Url { get; set; } = "";

    [Inject] IStringLocalizer L { get; set; } = null!;
    [Inject] IApiClient Api { get; set; } = null!;

    /// <summary>
    /// При каждой установке параметров загруженный журнал сбрасывается, и
    /// снова показывается кнопка загрузки.
    /// </summary>
    protected override void OnParametersSet() => _entries = null;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "fieldset");
        builder.AddAttribute(1, "class", "app-fieldset");
        builder.OpenElement(2, "legend");
        builder.AddContent(3, L["History.Title"].Value);
        builder.CloseElement();
        if (_entries is null)
        {
            builder.OpenComponent<SfButton>(4);
            builder.AddComponentParameter(5, "CssClass", "e-small e-flat");
            builder.AddComponentParameter(6, "OnClick",
                EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(
                    this, LoadAsync));
            builder.AddAttribute(7, "ChildContent", (RenderFragment)(b =>
                b.AddContent(8, L["History.Show"].Value)));
            builder.CloseComponent();
        }
        else if (_entries.Count == 0)
        {
            builder.OpenElement(9, "p");
            builder.AddAttribute(10, "class", "app-message");
            builder.AddContent(11, L["History.None"].Value);
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(12, "table");
            builder.AddAttribute(13, "class", "app-lines");
            builder.OpenElement(14, "thead");
            builder.OpenElement(15, "tr");
            builder.OpenElement(16, "th");
            builder.AddContent(17, L["History.At"].Value);
            builder.CloseElement();
            builder.OpenElement(18, "th");
            builder.AddContent(19, L["History.User"].Value);
            builder.CloseElement();
            builder.OpenElement(20, "th");
            builder.AddContent(21, L["History.Action"].Value);
            builder.CloseElement();
            builder.OpenElement(22, "th");
            builder.AddContent(23, L["History.Changes"].Value);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddContent(24, "\n            ");
            builder.OpenElement(25, "tbody");
            foreach (var entry in _entries)
            {
                builder.OpenElement(26, "tr");
                builder.OpenElement(27, "td");
                // The timestamp is converted to local time and shown with the current culture's
                // short date and short time pattern "g".
                builder.AddContent(28, entry.At.ToLocalTime().ToString("g"));
                builder.CloseElement();
                builder.AddContent(29, "\n                        ");
                builder.OpenElement(30, "td");
                builder.AddContent(31, entry.UserName);
                builder.CloseElement();
                builder.AddContent(32, "\n                        ");
                builder.OpenElement(33, "td");
                builder.AddContent(34, L["History.Action." + entry.Action].Value);
                // The optional note follows the localized action after a dash; without a note
                // nothing is added.
                builder.AddContent(35, entry.Note is null ? "" : " – " + entry.Note);
                builder.CloseElement();
                builder.AddContent(36, "\n                        ");
                builder.OpenElement(37, "td");
                // At most 30 changes are listed per entry; a null before or after value shows as a
                // dash.
                foreach (var change in entry.Changes.Take(30))
                {
                    builder.OpenElement(38, "div");
                    builder.OpenElement(39, "span");
                    builder.AddAttribute(40, "class", "app-label");
                    // Field names appear as received, without localization, unlike the action.
                    builder.AddContent(41, change.Field);
                    builder.CloseElement();
                    builder.AddContent(42, " ");
                    builder.AddContent(43, change.Before ?? "–");
                    builder.AddContent(44, " → ");
                    builder.AddContent(45, change.After ?? "–");
                    builder.CloseElement();
                }
                // The trailer gives the full count, not the hidden remainder: 45 changes show 30
                // rows, then "… (45)".
                if (entry.Changes.Count > 30)
                {
                    builder.OpenElement(46, "div");
                    builder.AddContent(47, "… (");
                    builder.AddContent(48, entry.Changes.Count);
                    builder.AddContent(49, ")");
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    async Task LoadAsync()
    {
        try
        {
            // The click callback rerenders when this task completes, so the table or message
            // replaces the button once the request returns.
            _entries = await Api.GetAsync<List<DocumentHistoryEntryDto>>(Url);
        }
        catch (ApiException)
        {
            // An API error shows the same "none" message as a document without events; other
            // exception types are not caught here.
            _entries = [];
        }
    }
}
