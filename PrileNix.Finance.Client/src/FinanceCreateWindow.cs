/*
 * Hosts the dialog behind a finance create action: the cost dialog for the cost action, otherwise
 * the note dialog with its kind chosen from the action. A saved id is handed to CreatedFromAsync
 * together with the page route, the API path and "number".
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using PrileNix.Contracts.Client;
using PrileNix.Finance.Contracts;

namespace PrileNix.Finance.Client;

public class FinanceCreateWindow : CreateWindowBase
{
    public const string CostAction = "finance.cost.new";
    public const string DebitAction = "finance.note.debit";
    public const string CreditAction = "finance.note.credit";

    private CostDialog _cost = default!;
    private NoteDialog _note = default!;

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // Any action other than CostAction renders the note dialog, including values matching none
        // of the constants.
        if (Action == CostAction)
        {
            __builder.OpenComponent<CostDialog>(0);
            __builder.AddComponentParameter(1, "OnSaved", EventCallback.Factory.Create<Guid>(this, OnCostSavedAsync));
            // The reference is set only during rendering, so OpenWindowAsync works only after the
            // render that created the dialog.
            __builder.AddComponentReferenceCapture(2, value => _cost = (CostDialog)value);
            __builder.CloseComponent();
        }
        else
        {
            __builder.OpenComponent<NoteDialog>(3);
            __builder.AddComponentParameter(4, "OnSaved", EventCallback.Factory.Create<Guid>(this, OnNoteSavedAsync));
            __builder.AddComponentReferenceCapture(5, value => _note = (NoteDialog)value);
            __builder.CloseComponent();
        }
    }

    /// <summary>
    /// An action that is neither the cost nor the debit action opens a credit note.
    /// </summary>
    protected override Task OpenWindowAsync() => Action == CostAction
        ? _cost.OpenAsync(null)
        : _note.OpenAsync(Action == DebitAction ? AccountingNoteKind.Debit : AccountingNoteKind.Credit, null);

    /// <summary>
    /// The same id fills both the page route and the API path.
    /// </summary>
    private Task OnCostSavedAsync(Guid id) =>
        CreatedFromAsync($"finance/costs/{id}", $"api/finance/costs/{id}", "number");

    private Task OnNoteSavedAsync(Guid id) =>
        CreatedFromAsync($"finance/notes/{id}", $"api/finance/notes/{id}", "number");
}
