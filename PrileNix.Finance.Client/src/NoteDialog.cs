/*
 * A modal dialog for creating or editing an accounting note of a given kind, with a partner, issue
 * and due dates, payment method, title, a list of description and amount lines, and free notes. A
 * caller first invokes OpenAsync, which loads payment-method options and customers through Api,
 * builds a fresh SaveAccountingNoteRequest from defaults or from an existing note, and shows the
 * dialog. BuildRenderTree writes the form by hand with a RenderTreeBuilder, and each input's
 * ValueChanged callback writes straight into _model or into one of its line objects. The Save
 * button runs SaveAsync, which sends PUT when _id is set and POST otherwise, then closes the
 * dialog and raises OnSaved with the note's id.
 */
using System.Linq.Expressions;
using Syncfusion.Blazor.Buttons;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Syncfusion.Blazor.Calendars;
using Syncfusion.Blazor.DropDowns;
using Syncfusion.Blazor.Inputs;
using Syncfusion.Blazor.Popups;
using PrileNix.Contracts;
using PrileNix.Contracts.Api;
using PrileNix.Contracts.Client;
using PrileNix.Contracts.Client.Forms;
using PrileNix.Contracts.Dictionaries;
using PrileNix.Contracts.Forms;
using PrileNix.Finance.Contracts;
using PrileNix.Sales.Contracts;

namespace PrileNix.Finance.Client;

/// <summary>
/// L, Api, TryAsync and StateHasChanged are used below but not declared here, so they come from
/// PluginComponentBase or its bases.
/// </summary>
public class NoteDialog : PluginComponentBase
{
    /// <summary>
    /// Raised only after a save succeeds and an id is known, carrying the id of the updated note or
    /// the newly created one.
    /// </summary>
    [Parameter] public EventCallback<Guid> OnSaved { get; set; }

    /// <summary>
    /// The form's whole state, which every input binds to; OpenAsync replaces the instance each
    /// time the dialog opens, and the render lambdas read the field rather than a captured copy, so
    /// they always see the current model.
    /// </summary>
    private SaveAccountingNoteRequest _model = new();
    /// <summary>
    /// Filled by OpenAsync with active customers plus, when editing, the note's own customer,
    /// sorted by name.
    /// </summary>
    private List<CustomerDto> _customers = [];
    private List<SelectOption<string>> _paymentMethods = [];
    /// <summary>
    /// Bound to the dialog's Visible parameter; set true by OpenAsync and false by Cancel, the
    /// close icon (via VisibleChanged) and a successful save.
    /// </summary>
    private bool _open;
    /// <summary>
    /// True while SaveAsync runs; it disables the Save button so a second click can't send the
    /// request twice.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Null for a new note; it picks POST or PUT in SaveAsync and the header text in the render.
    /// </summary>
    private Guid? _id;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed literals that Blazor uses to diff renders, so each must stay
        // tied to its position in code; gaps between them are harmless.
        builder.OpenComponent<SfDialog>(0);
        builder.AddComponentParameter(1, "IsModal", true);
        builder.AddComponentParameter(2, "Width", "820px");
        builder.AddComponentParameter(3, "ShowCloseIcon", true);
        builder.AddComponentParameter(4, "Visible", _open);
        // Keeps _open in step when the dialog closes itself, e.g. through the close icon;
        // otherwise the next render would pass Visible=true again and reopen it.
        builder.AddComponentParameter(5, "VisibleChanged",
            EventCallback.Factory.Create<bool>(this, value => { _open = value; }));
        builder.AddAttribute(6, "ChildContent", (RenderFragment)(dialog =>
        {
            dialog.OpenComponent<DialogTemplates>(7);
            dialog.AddAttribute(8, "Header", (RenderFragment)(header =>
            {
                // New notes get a kind-specific key, e.g. Kind Debit gives
                // "Finance.Note.New.Debit"; every edit uses the single "Finance.Note.Edit" key.
                header.AddContent(9, L[_id is null ? $"Finance.Note.New.{_model.Kind}" : "Finance.Note.Edit"].Value);
            }));
            dialog.AddAttribute(10, "Content", (RenderFragment)(content =>
            {
                content.OpenElement(11, "div");
                content.AddAttribute(12, "class", "app-form-columns");

                content.OpenElement(13, "div");
                content.AddAttribute(14, "class", "app-field");
                content.OpenElement(15, "label");
                content.AddAttribute(16, "class", "app-label");
                content.AddContent(17, L["Finance.Partner"].Value);
                // The asterisk only marks the field visually; nothing in this component checks
                // that it is filled before saving.
                content.AddContent(18, " *");
                content.CloseElement();
                // The value type is Guid?, so with nothing picked _model.CustomerId stays null.
                content.OpenComponent<SfDropDownList<Guid?, CustomerDto>>(20);
                content.AddComponentParameter(21, "DataSource", (IEnumerable<CustomerDto>)_customers);
                content.AddComponentParameter(22, "AllowFiltering", true);
                content.AddComponentParameter(23, "FilterType", FilterType.Contains);
                content.AddComponentParameter(24, "Value", _model.CustomerId);
                content.AddComponentParameter(25, "ValueChanged",
                    EventCallback.Factory.Create<Guid?>(this, value => { _model.CustomerId = value; }));
                // ValueExpression tells the input which model property it edits, alongside the
                // Value/ValueChanged pair that does the actual two-way binding.
                content.AddComponentParameter(26, "ValueExpression", (Expression<Func<Guid?>>)(() => _model.CustomerId));
                content.AddAttribute(27, "ChildContent", (RenderFragment)(fields =>
                {
                    fields.OpenComponent<DropDownListFieldSettings>(28);
                    // Maps the dropdown to CustomerDto: Id becomes the stored value and Label the
                    // shown text.
                    fields.AddComponentParameter(29, "Value", "Id");
                    fields.AddComponentParameter(30, "Text", "Label");
                    fields.CloseComponent();
                }));
                content.CloseComponent();
                content.CloseElement();

                content.OpenElement(32, "div");
                content.AddAttribute(33, "class", "app-field");
                content.OpenElement(34, "label");
                content.AddAttribute(35, "class", "app-label");
                content.AddContent(36, L["Finance.Note.IssueDate"].Value);
                content.AddContent(37, " *");
                content.CloseElement();
                content.OpenComponent<SfDatePicker<DateOnly>>(39);
                content.AddComponentParameter(40, "Value", _model.IssueDate);
                content.AddComponentParameter(41, "ValueChanged",
                    EventCallback.Factory.Create<DateOnly>(this, value => { _model.IssueDate = value; }));
                content.AddComponentParameter(42, "ValueExpression", (Expression<Func<DateOnly>>)(() => _model.IssueDate));
                content.CloseComponent();
                content.CloseElement();

                content.OpenElement(44, "div");
                content.AddAttribute(45, "class", "app-field");
                content.OpenElement(46, "label");
                content.AddAttribute(47, "class", "app-label");
                content.AddContent(48, L["Finance.Settlement.DueDate"].Value);
                content.CloseElement();
                content.OpenComponent<SfDatePicker<DateOnly?>>(50);
                content.AddComponentParameter(51, "ShowClearButton", true);
                // Debit notes get one hint; any other kind gets the credit hint.
                content.AddComponentParameter(52, "Placeholder",
                    L[_model.Kind == AccountingNoteKind.Debit ? "Finance.Note.DueDateHint" : "Finance.Note.DueDateHintCredit"].Value);
                content.AddComponentParameter(53, "Value", _model.DueDate);
                content.AddComponentParameter(54, "ValueChanged",
                    EventCallback.Factory.Create<DateOnly?>(this, value => { _model.DueDate = value; }));
                content.AddComponentParameter(55, "ValueExpression", (Expression<Func<DateOnly?>>)(() => _model.DueDate));
                content.CloseComponent();
                content.CloseElement();

                content.OpenElement(57, "div");
                content.AddAttribute(58, "class", "app-field");
                content.OpenElement(59, "label");
                content.AddAttribute(60, "class", "app-label");
                content.AddContent(61, L["Sales.Customer.PaymentMethod"].Value);
                content.CloseElement();
                content.OpenComponent<SfDropDownList<string, SelectOption<string>>>(63);
                content.AddComponentParameter(64, "DataSource", (IEnumerable<SelectOption<string>>)_paymentMethods);
                content.AddComponentParameter(65, "ShowClearButton", true);
                content.AddComponentParameter(66, "Value", _model.PaymentMethod);
                content.AddComponentParameter(67, "ValueChanged",
                    EventCallback.Factory.Create<string>(this, value => { _model.PaymentMethod = value; }));
                content.AddComponentParameter(68, "ValueExpression", (Expression<Func<string>>)(() => _model.PaymentMethod));
                content.AddAttribute(69, "ChildContent", (RenderFragment)(fields =>
                {
                    fields.OpenComponent<DropDownListFieldSettings>(70);
                    fields.AddComponentParameter(71, "Value", "Value");
                    fields.AddComponentParameter(72, "Text", "Text");
                    fields.CloseComponent();
                }));
                content.CloseComponent();
                content.CloseElement();

                content.OpenElement(74, "div");
                content.AddAttribute(75, "class", "app-field");
                // Makes the title field span every column of the form grid instead of taking one
                // cell.
                content.AddAttribute(76, "style", "grid-column: 1 / -1");
                content.OpenElement(77, "label");
                content.AddAttribute(78, "class", "app-label");
                content.AddContent(79, L["Finance.Note.Title"].Value);
                content.AddContent(80, " *");
                content.CloseElement();
                content.OpenComponent<SfTextBox>(82);
                content.AddComponentParameter(83, "Value", _model.Title);
                content.AddComponentParameter(84, "ValueChanged",
                    EventCallback.Factory.Create<string>(this, value => { _model.Title = value; }));
                content.AddComponentParameter(85, "ValueExpression", (Expression<Func<string>>)(() => _model.Title));
                content.CloseComponent();
                content.CloseElement();
                // Closes the app-form-columns container; the lines table below sits outside the
                // grid.
                content.CloseElement();

                content.OpenElement(87, "table");
                content.AddAttribute(88, "class", "app-lines");
                content.OpenElement(89, "thead");
                content.OpenElement(90, "tr");
                content.OpenElement(91, "th");
                content.AddContent(92, L["Print.No"].Value);
                content.CloseElement();
                content.OpenElement(93, "th");
                content.AddContent(94, L["Finance.Note.Line"].Value);
                content.CloseElement();
                content.OpenElement(95, "th");
                content.AddAttribute(96, "class", "app-number");
                content.AddContent(97, L["Finance.Settlement.Amount"].Value);
                content.CloseElement();
                // Empty header cell above the column of delete buttons.
                content.AddMarkupContent(98, "<th></th>");
                content.CloseElement();
                content.CloseElement();
                content.OpenElement(100, "tbody");
                // Row numbers are 1-based because no is incremented before it is shown: the first
                // line displays 1, the second 2.
                var no = 0;
                // The same sequence numbers repeat on each pass, and each row's callbacks capture
                // that row's own line object, so an edit or delete always reaches the right
                // SaveNoteLineRequest.
                foreach (var line in _model.Lines)
                {
                    content.OpenElement(101, "tr");
                    content.OpenElement(102, "td");
                    content.AddAttribute(103, "style", "width: 40px");
                    content.AddContent(104, ++no);
                    content.CloseElement();
                    content.OpenElement(106, "td");
                    content.OpenComponent<SfTextBox>(107);
                    content.AddComponentParameter(108, "Value", line.Description);
                    content.AddComponentParameter(109, "ValueChanged",
                        EventCallback.Factory.Create<string>(this, value => { line.Description = value; }));
                    content.AddComponentParameter(110, "ValueExpression", (Expression<Func<string>>)(() => line.Description));
                    content.CloseComponent();
                    content.CloseElement();
                    content.OpenElement(112, "td");
                    content.AddAttribute(113, "style", "width: 160px");
                    content.OpenComponent<SfNumericTextBox<decimal>>(114);
                    content.AddComponentParameter(115, "ShowSpinButton", false);
                    content.AddComponentParameter(116, "Format", "N2");
                    content.AddComponentParameter(117, "Decimals", (int?)2);
                    content.AddComponentParameter(118, "ValidateDecimalOnType", true);
                    // Min 0 stops negative amounts in the input, and Decimals 2 with
                    // ValidateDecimalOnType limits typing to two decimal places.
                    content.AddComponentParameter(119, "Min", 0m);
                    content.AddComponentParameter(120, "Value", line.Amount);
                    content.AddComponentParameter(121, "ValueChanged",
                        EventCallback.Factory.Create<decimal>(this, value => { line.Amount = value; }));
                    content.AddComponentParameter(122, "ValueExpression", (Expression<Func<decimal>>)(() => line.Amount));
                    content.CloseComponent();
                    content.CloseElement();
                    content.OpenElement(124, "td");
                    content.OpenComponent<SfButton>(125);
                    content.AddComponentParameter(126, "CssClass", "e-small e-flat");
                    content.AddComponentParameter(127, "IconCss", "e-icons e-trash");
                    // With one line left its delete button is disabled, so the UI can't empty the
                    // list; e.g. with two lines both are enabled, and after removing one the
                    // remaining one is disabled on the next render.
                    content.AddComponentParameter(128, "Disabled", _model.Lines.Count <= 1);
                    content.AddComponentParameter(129, "OnClick",
                        EventCallback.Factory.Create<MouseEventArgs>(this, () => { _model.Lines.Remove(line); }));
                    content.CloseComponent();
                    content.CloseElement();
                    content.CloseElement();
                }
                content.CloseElement();
                content.CloseElement();

                content.OpenComponent<SfButton>(131);
                content.AddComponentParameter(132, "CssClass", "e-small e-flat");
                content.AddComponentParameter(133, "IconCss", "e-icons e-plus");
                content.AddComponentParameter(134, "OnClick",
                    EventCallback.Factory.Create<MouseEventArgs>(this, () => { _model.Lines.Add(new SaveNoteLineRequest()); }));
                content.AddAttribute(135, "ChildContent", (RenderFragment)(text =>
                {
                    text.AddContent(136, L["Finance.Note.AddLine"].Value);
                }));
                content.CloseComponent();

                content.OpenElement(138, "p");
                content.AddAttribute(139, "class", "app-kpi");
                content.OpenElement(140, "span");
                content.AddContent(141, L["Finance.Note.Total"].Value);
                content.AddContent(142, ":");
                content.CloseElement();
                content.AddContent(143, " ");
                content.OpenElement(144, "strong");
                // The total is recomputed from the lines on each render, e.g. 100.00 and 25.50
                // show "125.50"; N2 formats with the current culture.
                content.AddContent(145, _model.Lines.Sum(l => l.Amount).ToString("N2"));
                content.CloseElement();
                content.CloseElement();

                content.OpenElement(147, "div");
                content.AddAttribute(148, "class", "app-field");
                content.OpenElement(149, "label");
                content.AddAttribute(150, "class", "app-label");
                content.AddContent(151, L["Finance.Note.Notes"].Value);
                content.CloseElement();
                content.OpenComponent<SfTextBox>(153);
                content.AddComponentParameter(154, "Multiline", true);
                content.AddComponentParameter(155, "Value", _model.Notes);
                content.AddComponentParameter(156, "ValueChanged",
                    EventCallback.Factory.Create<string>(this, value => { _model.Notes = value; }));
                content.AddComponentParameter(157, "ValueExpression", (Expression<Func<string>>)(() => _model.Notes));
                content.CloseComponent();
                content.CloseElement();

                content.OpenElement(159, "p");
                content.AddAttribute(160, "class", "app-message");
                // Static localized hint shown under the form.
                content.AddContent(161, L["Finance.Note.Hint"].Value);
                content.CloseElement();
            }));
            dialog.AddAttribute(162, "FooterTemplate", (RenderFragment)(footer =>
            {
                footer.OpenComponent<SfButton>(163);
                footer.AddComponentParameter(164, "CssClass", "e-primary");
                // Disabled while SaveAsync is running, as tracked by _busy.
                footer.AddComponentParameter(165, "Disabled", _busy);
                footer.AddComponentParameter(166, "OnClick",
                    EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
                footer.AddAttribute(167, "ChildContent", (RenderFragment)(text =>
                {
                    text.AddContent(168, L["Common.Save"].Value);
                }));
                footer.CloseComponent();
                footer.OpenComponent<SfButton>(170);
                footer.AddComponentParameter(171, "OnClick",
                    EventCallback.Factory.Create<MouseEventArgs>(this, () => { _open = false; }));
                footer.AddAttribute(172, "ChildContent", (RenderFragment)(text =>
                {
                    text.AddContent(173, L["Common.Cancel"].Value);
                }));
                footer.CloseComponent();
            }));
            dialog.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Must be called before the dialog shows anything useful: kind sets the kind for a new note,
    /// while note, when given, switches to edit mode and its own Kind wins over the kind argument.
    /// </summary>
    public async Task OpenAsync(AccountingNoteKind kind, AccountingNoteDto? note = null)
    {
        await TryAsync(async () =>
        {
            // Payment-method options and customers are fetched again on each open, so the lists
            // reflect the server at that moment.
            var methods = await Api.GetAsync<List<FormOptionDto>>(
                DictionaryNames.OptionsEndpoint("payment-methods"));
            // Each option keeps its raw Value as the stored key, and its shown text is localized
            // through FormText.Option.
            _paymentMethods = methods.Select(o => new SelectOption<string>(
                o.Value, FormText.Option(L, o))).ToList();
            // An inactive customer stays in the list only if it is the edited note's partner, so
            // the dropdown can still show it; for a new note note?.CustomerId is null, which
            // matches no Guid, so only active customers remain.
            _customers = (await Api.GetAsync<List<CustomerDto>>("api/sales/customers"))
                .Where(c => c.IsActive || c.Id == note?.CustomerId)
                .OrderBy(c => c.Name).ToList();
        });
        // Set before the model so the header and SaveAsync see a matching mode.
        _id = note?.Id;
        // New notes start with today's local date and one empty line. Edits copy each field into a
        // new request, PointOfSaleId included even though the form has no input for it, so it is
        // sent back unchanged; lines become new SaveNoteLineRequest objects, so edits never touch
        // the passed DTO.
        _model = note is null
            ? new SaveAccountingNoteRequest
            {
                Kind = kind,
                IssueDate = DateOnly.FromDateTime(DateTime.Today),
                Lines = [new() { }],
            }
            : new SaveAccountingNoteRequest
            {
                Kind = note.Kind,
                CustomerId = note.CustomerId,
                Title = note.Title,
                IssueDate = note.IssueDate,
                DueDate = note.DueDate,
                PaymentMethod = note.PaymentMethod,
                Notes = note.Notes,
                PointOfSaleId = note.PointOfSaleId,
                Lines = note.Lines.Select(l => new SaveNoteLineRequest
                    { Description = l.Description, Amount = l.Amount }).ToList(),
            };
        // StateHasChanged queues a render so the new model and Visible=true appear; a call from
        // outside this component's own event callbacks would not trigger one by itself.
        _open = true;
        StateHasChanged();
    }

    private async Task SaveAsync()
    {
        // Set before the request and cleared in finally, so the Save button comes back even if the
        // call throws.
        _busy = true;
        try
        {
            // Stays null unless the request body ran to the point of setting it, which, together
            // with the TryAsync result, decides whether to close.
            Guid? saved = null;
            // The dialog closes only when TryAsync returns true with the "Common.Saved" key and an
            // id was obtained; otherwise it stays open with the user's input intact.
            if (await TryAsync(async () =>
            {
                // PUT reuses the existing id; POST reads the new note's id from the
                // CreatedResponse body.
                if (_id is { } id) { await Api.PutAsync($"api/finance/notes/{id}", _model); saved = id; }
                else { var r = await Api.PostAsync<CreatedResponse>("api/finance/notes", _model); saved = r.Id; }
            }, "Common.Saved") && saved is { } savedId)
            {
                // The dialog is hidden before OnSaved runs, and _id is not updated after a create
                // because the next OpenAsync resets it.
                _open = false;
                await OnSaved.InvokeAsync(savedId);
            }
        }
        finally { _busy = false; }
    }
}
