using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using PrileNix.Contracts.Client;
using PrileNix.Contracts.Client.Navigation;
using PrileNix.Contracts.Forms;
using PrileNix.Contracts.Localization;
using PrileNix.Contracts.Dictionaries;
using PrileNix.Sales.Client.Pages;
using PrileNix.Sales.Contracts;
using Syncfusion.Blazor.Buttons;
using Syncfusion.Blazor.Popups;

namespace PrileNix.Sales.Client;

/// <summary>Dokument sprzedaży – nagłówek, pozycje, korekty i rozliczenie zaliczek. Kolumny dodatkowych pól idą z definicji.</summary>
public partial class DocumentView : PluginComponentBase
{
    [Parameter, EditorRequired] public Guid DocumentId { get; set; }

    [Parameter] public EventCallback OnDeleted { get; set; }

    private async Task OnDeletedAsync()
    {
        // Without a parent handler, go back to the document list.
        if (OnDeleted.HasDelegate) await OnDeleted.InvokeAsync();
        else Navigation.NavigateTo("sales/documents");
    }

    private List<CustomFieldDto> _fields = [];
    private Dictionary<string, string> _flagLabels = [];
    private SalesDocumentDetailDto? _document;

    /// <summary>Dokument w walucie bazowej – gdy dokument jest w obcej walucie; pokazywana informacyjnie pod sumą.</summary>
    private SalesDocumentDetailDto? _inBase;
    private CorrectionDialog? _dialog;
    private DocumentEditDialog? _edit;

    /// <summary>Czy dokument można edytować – z API; pod nim szkic bądź wystawiony.</summary>
    private DocumentEditabilityDto? _editability;

    /// <summary>Prawo do korekty i do edycji wystawionych dokumentów.</summary>
    private bool _canCorrect;
    private bool _canEditIssued;

    /// <summary>Usunięcie (szkic) albo anulowanie (wystawiony).</summary>
    private DeleteDialog? _delete;
    private bool _canDelete;

    /// <summary>Okno edycji uwagi.</summary>
    private bool _notesOpen;
    private string? _notes;

    /// <summary>Czy uwaga dokumentu do edycji bez zakładania korekty.</summary>
    private bool CanEditNotes => _editability?.NotesEditable ?? false;

    /// <summary>Komunikat przy zapisie wystawionego dokumentu.</summary>
    private string? Warning =>
        _editability?.Warning is { } code ? L["Warning." + code, _editability.WarningArgument ?? ""].Value : null;

    private void OpenNotes()
    {
        // Taken fresh on each open, so unsaved edits from a cancelled dialog are dropped.
        _notes = _document?.Notes;
        _notesOpen = true;
    }

    private async Task SaveNotesAsync()
    {
        // The dialog closes and the data reloads only after a successful save. On failure the
        // typed notes stay in the dialog.
        if (await TryAsync(() => Api.PutAsync($"api/sales/documents/{DocumentId}/notes",
            new UpdateSalesDocumentNotesRequest { Notes = _notes }), "Common.Saved"))
        {
            _notesOpen = false;
            await ReloadAsync();
        }
    }

    private static bool IsCorrection(SalesDocumentType type) =>
        type is SalesDocumentType.AdvanceCorrection or SalesDocumentType.Correction
            or SalesDocumentType.ReceiptReturn;

    /// <summary>Korygować można faktury, dokumenty dostawy i ich korekty, o ile dokument nie rozlicza faktur zaliczkowych.
    /// Korekty dokumentu dostawy, która wyzerowała wszystkie ilości, nie koryguje się ponownie.</summary>
    private static bool CanBeCorrected(SalesDocumentDetailDto d) =>
        d.Type is SalesDocumentType.Invoice or SalesDocumentType.Receipt or SalesDocumentType.Correction
                  or SalesDocumentType.ReceiptReturn
              && !(d.Advance?.Settlement is { Advances.Count: > 0 })
              && (d.Type != SalesDocumentType.ReceiptReturn
                  || d.Correction is not { After: var lines } || lines.Any(l => l.Quantity != 0));

    protected override async Task OnInitializedAsync()
    {
        // Read once here, and Blazor runs this before OnParametersSetAsync, which needs
        // _canEditIssued to decide whether to ask for editability.
        _canCorrect = await HasPermissionAsync("sales.documents.correct");
        _canEditIssued = await HasPermissionAsync("sales.documents.edit-issued");
    }

    /// <summary>
    /// Reloads everything, including editability and the delete permission.
    /// </summary>
    private Task ReloadAsync() => OnParametersSetAsync();

    private Task OnCorrectedAsync((Guid Id, string Number) document)
    {
        // Opens the new correction instead of reloading this document.
        Navigation.NavigateTo($"sales/documents/{document.Id}");
        return Task.CompletedTask;
    }

    /// <summary>Czy pokazać kolumnę rabatu – gdy choć jedna pozycja ma rabat.</summary>
    private bool Discounted => _document?.Lines.Any(l => l.DiscountPercent != 0) ?? false;

    protected override Task OnParametersSetAsync() => TryAsync(async () =>
    {
        var inBase = await Api.GetAsync<SalesDocumentDetailDto>($"api/sales/documents/{DocumentId}");
        _inBase = inBase;
        // The API returns base-currency amounts. The view shows the InOwnCurrency result and keeps
        // the base one for the totals line under the sum.
        _document = SalesDocumentCurrency.InOwnCurrency(_inBase);

        // Flag labels load once per component and only when the document has flags. An empty list
        // from the API is asked for again on the next load.
        if (_document.Flags.Count > 0 && _flagLabels.Count == 0)
        {
            var flags = await Api.GetAsync<List<SalesDocumentFlagDto>>("api/sales/documents/flags");
            // Duplicate flag keys from the API make ToDictionary throw.
            _flagLabels = flags.ToDictionary(f => f.Key, f => f.LabelKey);
        }

        // Dodatkowe pola tylko te, które mają wartość w którymś wierszu dokumentu.
        var defined = await Api.GetAsync<List<CustomFieldDto>>("api/custom-fields/sales.document-line");
        // Keeps the definition order. A field shows when any line has its key, even with an empty
        // value.
        _fields = [.. defined.Where(f => _document.Lines.Any(l => l.CustomFields.ContainsKey(f.Key)))];

        // A null permission means this document type cannot be deleted, so the button stays
        // hidden.
        var deletePermission = SalesPermissions.DeleteOf(_document.Type);
        _canDelete = deletePermission != null && await HasPermissionAsync(deletePermission);

        // Możliwość edycji sprawdzana tylko dla uprawnionych do edycji wystawionych dokumentów.
        _editability = _canEditIssued
            ? await Api.GetAsync<DocumentEditabilityDto>($"api/sales/documents/{DocumentId}/editability")
            : null;
    });

    [Inject] private NavigationManager Navigation { get; set; } = null!;
}
