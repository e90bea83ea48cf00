/*
 * Shows one accounting note, fetched by id, as a summary block, a table of its lines with a total
 * row, an optional notes paragraph, and a toolbar with print and email actions. Each time
 * parameters are set, the component checks the manage permission and then loads the note from the
 * API; until a note is loaded, rendering shows only a loading message. Edit opens the embedded
 * NoteDialog, captured into _dialog, and that dialog's OnSaved reloads the note and raises
 * OnChanged. Delete asks for browser confirmation, calls the API, raises OnChanged and then
 * navigates to the notes list.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Syncfusion.Blazor.Buttons;
using PrileNix.Contracts.Client;
using PrileNix.Contracts.Client.Navigation;
using PrileNix.Contracts.Localization;
using PrileNix.Finance.Contracts;

namespace PrileNix.Finance.Client;

/// <summary>
/// Bir <see cref="AccountingNoteDto"/>'un detay görünümü ve yaşam döngüsü eylemleri
/// (değiştir / sil).
/// </summary>
public class NoteView : PluginComponentBase
{
    /// <summary>
    /// Used only after a successful delete, to leave this view for the notes list.
    /// </summary>
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    /// <summary>
    /// Used only to show the browser's built-in confirm box before a delete.
    /// </summary>
    [Inject] private IJSRuntime JS { get; set; } = default!;

    /// <summary>
    /// Goes into both the GET and the DELETE URLs, so the view always loads and deletes the note it
    /// was given.
    /// </summary>
    [Parameter] public Guid NoteId { get; set; }
    /// <summary>
    /// Raised after the dialog saves and after a delete, so the parent can refresh its own data.
    /// </summary>
    [Parameter] public EventCallback OnChanged { get; set; }

    /// <summary>
    /// Stays null until the first successful load, and the render shows only the loading message
    /// while it is null.
    /// </summary>
    private AccountingNoteDto? _note;
    /// <summary>
    /// Filled by the reference capture at the end of a full render, so it can be used only once a
    /// note has rendered, which is also when the edit button first appears.
    /// </summary>
    private NoteDialog _dialog = null!;
    /// <summary>
    /// Recomputed on every parameter set and decides whether the edit, delete or lock-message area
    /// renders at all.
    /// </summary>
    private bool _canManage;

    /// <summary>
    /// Sequence numbers are fixed literals for each call site, which lets Blazor's diff match
    /// frames between renders, so new output needs new numbers rather than renumbering by position.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        var n = _note;
        // The early return also skips the NoteDialog, so _dialog has no reference while the view
        // is still loading.
        if (n is null)
        {
            builder.OpenElement(0, "p");
            builder.AddAttribute(1, "class", "app-message");
            builder.AddContent(2, L["Common.Loading"].Value);
            builder.CloseElement();
            return;
        }

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "app-summary");

        builder.OpenElement(5, "div");
        builder.OpenElement(6, "span");
        builder.AddAttribute(7, "class", "app-label");
        builder.AddContent(8, L["Common.Number"].Value);
        builder.CloseElement();
        builder.OpenElement(9, "strong");
        builder.AddContent(10, n.Number);
        builder.CloseElement();
        builder.AddMarkupContent(11, " · ");
        builder.AddContent(12, L.Enum(n.Kind));
        builder.CloseElement();
        builder.AddMarkupContent(13, "\n        ");

        builder.OpenElement(14, "div");
        builder.OpenElement(15, "span");
        builder.AddAttribute(16, "class", "app-label");
        builder.AddContent(17, L["Finance.Partner"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(18, "\n            ");
        builder.OpenComponent<InternalLink>(19);
        builder.AddComponentParameter(20, "Href", $"sales/customers/{n.CustomerId}");
        builder.AddAttribute(21, "ChildContent", (RenderFragment)(child => child.AddContent(22, n.CustomerName)));
        builder.CloseComponent();
        // The tax id span renders only when the customer has one; a null tax id omits the whole
        // span.
        if (n.CustomerTaxId is { } taxId)
        {
            builder.OpenElement(23, "span");
            builder.AddMarkupContent(24, " · ");
            builder.AddContent(25, L["Sales.Customer.TaxId"].Value);
            builder.AddContent(26, " ");
            builder.AddContent(27, taxId);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(28, "\n        ");

        builder.OpenElement(29, "div");
        builder.OpenElement(30, "span");
        builder.AddAttribute(31, "class", "app-label");
        builder.AddContent(32, L["Finance.Note.Title"].Value);
        builder.CloseElement();
        builder.AddContent(33, n.Title);
        builder.CloseElement();
        builder.AddMarkupContent(34, "\n        ");

        builder.OpenElement(35, "div");
        builder.OpenElement(36, "span");
        builder.AddAttribute(37, "class", "app-label");
        builder.AddContent(38, L["Finance.Note.IssueDate"].Value);
        builder.CloseElement();
        builder.AddContent(39, n.IssueDate.ToString("d"));
        builder.AddMarkupContent(40, " · ");
        builder.AddContent(41, L["Finance.Settlement.DueDate"].Value);
        builder.AddContent(42, " ");
        builder.AddContent(43, n.DueDate.ToString("d"));
        builder.CloseElement();

        // The source number row renders only when the note has one.
        if (n.SourceNumber is { } sourceNumber)
        {
            builder.OpenElement(44, "div");
            builder.OpenElement(45, "span");
            builder.AddAttribute(46, "class", "app-label");
            builder.AddContent(47, L["Finance.Note.SourceNumber"].Value);
            builder.CloseElement();
            builder.AddContent(48, sourceNumber);
            builder.CloseElement();
        }

        // This row renders only when the note is linked to a settlement.
        if (n.SettlementId is { } settlementId)
        {
            builder.OpenElement(49, "div");
            builder.OpenElement(50, "span");
            builder.AddAttribute(51, "class", "app-label");
            // The enum's default value gets the receivable label; any other kind gets the payable
            // label.
            builder.AddContent(52, L[n.Kind == default(AccountingNoteKind)
                ? "Enum.SettlementKind.Receivable"
                : "Enum.SettlementKind.Payable"].Value);
            builder.CloseElement();
            builder.AddMarkupContent(53, "\n                ");
            builder.OpenComponent<InternalLink>(54);
            builder.AddComponentParameter(55, "Href", $"finance/settlements/{settlementId}");
            // The link text is the localized "paid" label followed by paid and total, each with
            // two decimals and culture group separators, so paid 150 of total 1200.5 shows as
            // 150.00 / 1,200.50 in an en-US culture.
            builder.AddAttribute(56, "ChildContent", (RenderFragment)(child =>
            {
                child.AddContent(57, L["Finance.Cost.Paid"].Value);
                child.AddContent(58, " ");
                child.AddContent(59, n.Paid.ToString("N2"));
                child.AddContent(60, " / ");
                child.AddContent(61, n.Total.ToString("N2"));
            }));
            builder.CloseComponent();
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(62, "table");
        builder.AddAttribute(63, "class", "app-lines");
        builder.OpenElement(64, "thead");
        builder.OpenElement(65, "tr");
        builder.OpenElement(66, "th");
        builder.AddContent(67, L["Print.No"].Value);
        builder.CloseElement();
        builder.OpenElement(68, "th");
        builder.AddContent(69, L["Finance.Note.Line"].Value);
        builder.CloseElement();
        builder.OpenElement(70, "th");
        builder.AddAttribute(71, "class", "app-number");
        builder.AddContent(72, L["Finance.Settlement.Amount"].Value);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(73, "\n        ");
        builder.OpenElement(74, "tbody");
        // One row per line in the order of n.Lines, with no keys, so rows are matched by position
        // when they are diffed.
        foreach (var line in n.Lines)
        {
            builder.OpenElement(75, "tr");
            builder.OpenElement(76, "td");
            builder.AddContent(77, line.No);
            builder.CloseElement();
            builder.OpenElement(78, "td");
            builder.AddContent(79, line.Description);
            builder.CloseElement();
            builder.OpenElement(80, "td");
            builder.AddAttribute(81, "class", "app-number");
            builder.AddContent(82, line.Amount.ToString("N2"));
            builder.CloseElement();
            builder.CloseElement();
        }
        // The footer shows n.Total as given by the DTO and does not add up the line amounts
        // itself.
        builder.OpenElement(83, "tr");
        builder.AddMarkupContent(84, "<td></td>");
        builder.OpenElement(85, "td");
        builder.OpenElement(86, "strong");
        builder.AddContent(87, L["Finance.Note.Total"].Value);
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(88, "td");
        builder.AddAttribute(89, "class", "app-number");
        builder.OpenElement(90, "strong");
        builder.AddContent(91, n.Total.ToString("N2"));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Free-text notes render only when the value is non-null.
        if (n.Notes is { } notes)
        {
            builder.OpenElement(92, "p");
            builder.AddAttribute(93, "class", "app-message");
            builder.AddContent(94, notes);
            builder.CloseElement();
        }

        builder.OpenElement(95, "div");
        builder.AddAttribute(96, "class", "app-toolbar");
        builder.OpenComponent<PrintButton>(97);
        builder.AddComponentParameter(98, "Definition", "finance.note");
        builder.AddComponentParameter(99, "Id", n.Id);
        builder.AddComponentParameter(100, "Title", n.Number);
        builder.CloseComponent();
        builder.AddMarkupContent(101, "\n        ");
        builder.OpenComponent<ExtensionSlot>(102);
        builder.AddComponentParameter(103, "Name", "print.email");
        // The email extension slot gets the same print definition as the print button, with the
        // note id as RecordId.
        builder.AddComponentParameter(104, "Parameters", (IDictionary<string, object>)new Dictionary<string, object>
        {
            ["Definition"] = "finance.note",
            ["RecordId"] = n.Id,
        });
        builder.CloseComponent();
        // Users without the manage permission see no edit, delete or lock message. Locked notes
        // show the paid-lock message when Source is null and the source-lock message otherwise.
        if (_canManage)
        {
            if (n.Editable)
            {
                builder.OpenComponent<SfButton>(105);
                builder.AddComponentParameter(106, "IconCss", "e-icons e-edit");
                builder.AddComponentParameter(107, "OnClick",
                    EventCallback.Factory.Create<MouseEventArgs>(this, () => _dialog.OpenAsync(n.Kind, n)));
                builder.AddAttribute(108, "ChildContent", (RenderFragment)(child => child.AddContent(109, L["Common.Edit"].Value)));
                builder.CloseComponent();
                builder.AddMarkupContent(110, "\n                ");
                builder.OpenComponent<SfButton>(111);
                builder.AddComponentParameter(112, "CssClass", "e-danger e-flat");
                builder.AddComponentParameter(113, "IconCss", "e-icons e-trash");
                builder.AddComponentParameter(114, "OnClick",
                    EventCallback.Factory.Create<MouseEventArgs>(this, DeleteAsync));
                builder.AddAttribute(115, "ChildContent", (RenderFragment)(child => child.AddContent(116, L["Common.Delete"].Value)));
                builder.CloseComponent();
            }
            else
            {
                builder.OpenElement(117, "span");
                builder.AddAttribute(118, "class", "app-message");
                builder.AddContent(119, L[n.Source == null ? "Finance.Note.PaidLocked" : "Finance.Note.SourceLocked"].Value);
                builder.CloseElement();
            }
        }
        builder.CloseElement();
        builder.AddMarkupContent(120, "\n    ");

        // The dialog is rendered whenever a note is loaded. Its saved Guid is ignored, and the
        // reload uses NoteId.
        builder.OpenComponent<NoteDialog>(121);
        builder.AddComponentParameter(122, "OnSaved",
            EventCallback.Factory.Create<Guid>(this, ReloadAsync));
        builder.AddComponentReferenceCapture(123, dialog => _dialog = (NoteDialog)dialog);
        builder.CloseComponent();
    }

    /// <summary>
    /// The permission is checked before the load, so a change of NoteId refreshes both the buttons
    /// and the data.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        _canManage = await HasPermissionAsync("finance.notes.manage");
        await LoadAsync();
    }

    /// <summary>
    /// The assignment runs inside the TryAsync callback, so _note changes only when the GET call
    /// returns.
    /// </summary>
    private Task LoadAsync() => TryAsync(async () =>
        _note = await Api.GetAsync<AccountingNoteDto>($"api/finance/notes/{NoteId}"));

    /// <summary>
    /// Reloads first and notifies second, so the view already shows the saved note when the parent
    /// reacts.
    /// </summary>
    private async Task ReloadAsync(Guid _)
    {
        await LoadAsync();
        await OnChanged.InvokeAsync();
    }

    private async Task DeleteAsync()
    {
        // The null-forgiving operator relies on the delete button appearing only after a note has
        // loaded; the note number is formatted into the confirm text.
        if (!await JS.InvokeAsync<bool>("confirm", L["Finance.Note.DeleteConfirm", _note!.Number].Value))
        {
            // Cancelling the browser confirm leaves the note untouched.
            return;
        }

        // TryAsync takes a message key and returns a success flag, and only on success does the
        // view notify the parent and navigate away.
        if (await TryAsync(() => Api.DeleteAsync($"api/finance/notes/{NoteId}"),
            "Common.Deleted"))
        {
            // The parent is notified before navigation, while this component is still rendered.
            await OnChanged.InvokeAsync();
            Navigation.NavigateTo("finance/notes");
        }
    }
}
