/*
 * A modal dialog, built by hand with RenderTreeBuilder, adds or edits a rule that records how
 * purchases from one seller, identified by NIP, are treated. A caller first runs OpenForAsync
 * (from an invoice, looking up any rule for that NIP) or OpenAsync (from the rule list). Either
 * path loads the cost choices, copies the rule or the given seller data into _model and sets
 * _open. The render helpers bind each input to a _model property through ValueChanged callbacks.
 * SaveAsync then sends _model with PUT when _id is set or POST otherwise, closes the dialog and
 * raises OnSaved.
 */
using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Syncfusion.Blazor.Buttons;
using Syncfusion.Blazor.DropDowns;
using Syncfusion.Blazor.Inputs;
using Syncfusion.Blazor.Popups;
using PrileNix.Contracts.Api;
using PrileNix.Contracts.Client;
using PrileNix.Contracts.Localization;
using PrileNix.Finance.Contracts;
using PrileNix.Ksef.Contracts;

namespace PrileNix.Ksef.Client;

/// <summary>Reguła zakupu — dodawanie/edycja zapamiętanej decyzji o zakupie od sprzedawcy.</summary>
public class PurchaseRuleDialog : PluginComponentBase
{
    /// <summary>
    /// Raised only after a successful save, once the dialog has already been closed.
    /// </summary>
    [Parameter] public EventCallback OnSaved { get; set; }

    private bool _open;
    private bool _busy;
    private bool _fromInvoice;             // wpis tworzony z decyzji na fakturze — NIP zablokowany
    /// <summary>
    /// Null means a new rule. It decides between POST and PUT in SaveAsync and helps decide whether
    /// the NIP box is editable.
    /// </summary>
    private Guid? _id;
    private SaveKsefPurchaseRuleRequest _model = new();
    /// <summary>
    /// Starts with empty lists so a render before OpenAsync finds no null collections.
    /// </summary>
    private CostChoicesDto _choices = new([], []);
    private List<SelectOption<VatDeduction?>> _deductions = [];

    /// <summary>
    /// Null when no category is chosen or the chosen id is not among the loaded categories. It
    /// feeds the deduction placeholder.
    /// </summary>
    private CostCategoryDto? Category =>
        _choices.Categories.FirstOrDefault(c => c.Id == _model.CategoryId);

    /// <summary>Nazwa jedynego miejsca powstawania kosztów (podpowiedź) — null, gdy jest ich więcej.</summary>
    private string? OnlyCentre =>
        KsefPurchaseRules.OnlyCentre(_choices.CostCentres) is { } only
            ? _choices.CostCentres.First(c => c.Id == only).Name
            : null;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SfDialog>(0);
        builder.AddComponentParameter(1, "IsModal", true);
        builder.AddComponentParameter(2, "Width", "560px");
        builder.AddComponentParameter(3, "ShowCloseIcon", true);
        builder.AddComponentParameter(4, "Visible", _open);
        // Keeps _open in step when the dialog closes itself, for example through its close icon.
        // Without this, _open would stay true and the next render would pass Visible true again.
        builder.AddComponentParameter(5, "VisibleChanged", EventCallback.Factory.Create<bool>(this, v => _open = v));
        // Content and footer are delegates, so each render reads the current _model, _busy and
        // _choices.
        builder.AddComponentParameter(6, "ChildContent", (RenderFragment)(templates =>
        {
            templates.OpenComponent<DialogTemplates>(0);
            templates.AddComponentParameter(1, "Header", (RenderFragment)(b => b.AddContent(0, L["Ksef.PurchaseRule"].Value)));
            templates.AddComponentParameter(2, "Content", (RenderFragment)BuildContent);
            templates.AddComponentParameter(3, "FooterTemplate", (RenderFragment)BuildFooter);
            templates.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private void BuildContent(RenderTreeBuilder b)
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "app-form-columns");
        // The required flag only adds an asterisk to the label. Save is actually blocked by the
        // Disabled check in BuildFooter.
        OpenField(b, 2, L["Finance.Cost.Supplier"], required: true);
        TextBox(b, 10, KsefPurchaseRules.MaxName, null,
            _model.SellerName, v => _model.SellerName = v, () => _model.SellerName);
        b.CloseElement();
        OpenField(b, 20, L["Sales.Customer.TaxId"], required: true);
        // Enabled only for a brand-new rule opened without a NIP. When editing (_id set) or
        // opening from an invoice, the NIP box is disabled, so the seller's NIP cannot be changed
        // there.
        TextBox(b, 30, null, _id is null && !_fromInvoice,
            _model.SellerNip, v => _model.SellerNip = v, () => _model.SellerNip);
        b.CloseElement();
        b.CloseElement();

        OpenField(b, 40, L["Ksef.PurchaseRule.Kind"]);
        // Changing Kind triggers a re-render. Switching to Goods only hides the cost fields; their
        // values stay in _model and are still sent on save.
        DropDown<KsefPurchaseKind, SelectOption<KsefPurchaseKind>>(b, 50, EnumOptions<KsefPurchaseKind>(),
            _model.Kind, v => _model.Kind = v, () => _model.Kind, "Value", "Text");
        b.CloseElement();

        if (_model.Kind == KsefPurchaseKind.Goods)
        {
            Message(b, 70, L["Ksef.PurchaseRule.GoodsHint"]);
        }
        else
        {
            b.OpenElement(80, "div");
            b.AddAttribute(81, "class", "app-form-columns");

            OpenField(b, 82, L["Finance.Cost.Category"]);
            // Inactive categories are hidden unless one is the current selection, so an existing
            // rule pointing at a deactivated category still shows its name.
            DropDown<Guid?, CostCategoryDto>(b, 90,
                _choices.Categories.Where(c => c.IsActive || c.Id == _model.CategoryId),
                _model.CategoryId, v => _model.CategoryId = v, () => _model.CategoryId, "Id", "Name",
                ("ShowClearButton", true));
            b.CloseElement();

            OpenField(b, 110, L["Finance.Cost.Deduction"]);
            // Deduction options hold every VatDeduction value. Leaving the field empty (the clear
            // button) keeps the value null.
            DropDown<VatDeduction?, SelectOption<VatDeduction?>>(b, 120, _deductions,
                _model.Deduction, v => _model.Deduction = v, () => _model.Deduction, "Value", "Text",
                ("ShowClearButton", true),
                ("Placeholder", L["Ksef.PurchaseRule.FromCategory",
                    L.Enum(KsefPurchaseRules.Deduction(null, Category))].Value));
            b.CloseElement();

            OpenField(b, 140, L["Finance.Cost.CostCentre"]);
            // Same rule as for categories: inactive centres appear only when one is the current
            // PointOfSaleId.
            DropDown<Guid?, CostCentreDto>(b, 150,
                _choices.CostCentres.Where(c => c.IsActive || c.Id == _model.PointOfSaleId),
                _model.PointOfSaleId, v => _model.PointOfSaleId = v, () => _model.PointOfSaleId, "Id", "Name",
                ("ShowClearButton", true),
                ("Placeholder", OnlyCentre));
            b.CloseElement();

            OpenField(b, 170, L["Finance.Settlement.Description"]);
            TextBox(b, 180, KsefPurchaseRules.MaxDescription, null,
                _model.Description, v => _model.Description = v, () => _model.Description);
            b.CloseElement();

            b.CloseElement();

            b.OpenElement(190, "div");
            b.AddAttribute(191, "class", "app-field");
            CheckBox(b, 192, L["Ksef.PurchaseRule.AutoRegister"],
                _model.AutoRegister, v => _model.AutoRegister = v, () => _model.AutoRegister);
            // The hint text follows the AutoRegister checkbox and switches on each re-render after
            // toggling.
            Message(b, 200, L[_model.AutoRegister ? "Ksef.PurchaseRule.AutoHint" : "Ksef.PurchaseRule.SuggestHint"]);
            b.CloseElement();
        }

        b.OpenElement(210, "div");
        b.AddAttribute(211, "class", "app-field");
        CheckBox(b, 212, L["Common.Active"],
            _model.IsActive, v => _model.IsActive = v, () => _model.IsActive);
        b.CloseElement();
    }

    private void BuildFooter(RenderTreeBuilder b)
    {
        b.OpenComponent<SfButton>(0);
        b.AddComponentParameter(1, "CssClass", "e-primary");
        // Disabled while a save is running, so a second click cannot send a duplicate request. It
        // is also disabled while either seller field is empty or whitespace.
        b.AddComponentParameter(2, "Disabled",
            _busy || string.IsNullOrWhiteSpace(_model.SellerNip) || string.IsNullOrWhiteSpace(_model.SellerName));
        b.AddComponentParameter(3, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
        b.AddComponentParameter(4, "ChildContent", (RenderFragment)(c => c.AddContent(0, L["Common.Save"].Value)));
        b.CloseComponent();

        b.OpenComponent<SfButton>(5);
        // Cancel only closes the dialog; the edited _model is replaced on the next OpenAsync.
        b.AddComponentParameter(6, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _open = false));
        b.AddComponentParameter(7, "ChildContent", (RenderFragment)(c => c.AddContent(0, L["Common.Cancel"].Value)));
        b.CloseComponent();
    }

    /// <summary>Otwiera pole formularza z etykietą; element zamyka wywołujący.</summary>
    private static void OpenField(RenderTreeBuilder b, int seq, string label, bool required = false)
    {
        // Uses sequence numbers seq to seq+5. Callers space their fields at least ten apart, for
        // example a field at 2 and its text box at 10, so sequences never overlap.
        b.OpenElement(seq, "div");
        b.AddAttribute(seq + 1, "class", "app-field");
        b.OpenElement(seq + 2, "label");
        b.AddAttribute(seq + 3, "class", "app-label");
        b.AddContent(seq + 4, label);
        if (required)
            b.AddContent(seq + 5, " *");
        b.CloseElement();
    }

    private static void Message(RenderTreeBuilder b, int seq, string text)
    {
        b.OpenElement(seq, "p");
        b.AddAttribute(seq + 1, "class", "app-message");
        b.AddContent(seq + 2, text);
        b.CloseElement();
    }

    /// <summary>
    /// A null maxLength or enabled leaves that parameter unset, so the text box keeps its own
    /// default. The method uses sequences seq to seq+5.
    /// </summary>
    private void TextBox(RenderTreeBuilder b, int seq, int? maxLength, bool? enabled,
        string? value, Action<string?> set, Expression<Func<string?>> expr)
    {
        b.OpenComponent<SfTextBox>(seq);
        if (maxLength is not null)
            b.AddComponentParameter(seq + 1, "MaxLength", maxLength);
        if (enabled is { } on)
            b.AddComponentParameter(seq + 2, "Enabled", on);
        b.AddComponentParameter(seq + 3, "Value", value);
        b.AddComponentParameter(seq + 4, "ValueChanged", EventCallback.Factory.Create<string?>(this, set));
        b.AddComponentParameter(seq + 5, "ValueExpression", expr);
        b.CloseComponent();
    }

    /// <summary>
    /// Extra options take sequences seq+2 upward. Only three fit before Value at seq+5; every call
    /// here passes one or two.
    /// </summary>
    private void DropDown<TValue, TItem>(RenderTreeBuilder b, int seq, IEnumerable<TItem> source,
        TValue value, Action<TValue> set, Expression<Func<TValue>> expr, string valueField, string textField,
        params (string Name, object? Value)[] options)
    {
        b.OpenComponent<SfDropDownList<TValue, TItem>>(seq);
        b.AddComponentParameter(seq + 1, "DataSource", source);
        for (var i = 0; i < options.Length; i++)
            b.AddComponentParameter(seq + 2 + i, options[i].Name, options[i].Value);
        b.AddComponentParameter(seq + 5, "Value", value);
        b.AddComponentParameter(seq + 6, "ValueChanged", EventCallback.Factory.Create<TValue>(this, set));
        b.AddComponentParameter(seq + 7, "ValueExpression", expr);
        // Maps the item property names to the list's value and text, for example "Id" and "Name"
        // for categories or "Value" and "Text" for SelectOption.
        b.AddComponentParameter(seq + 8, "ChildContent", (RenderFragment)(fields =>
        {
            fields.OpenComponent<DropDownListFieldSettings>(0);
            fields.AddComponentParameter(1, "Value", valueField);
            fields.AddComponentParameter(2, "Text", textField);
            fields.CloseComponent();
        }));
        b.CloseComponent();
    }

    private void CheckBox(RenderTreeBuilder b, int seq, string label,
        bool value, Action<bool> set, Expression<Func<bool>> expr)
    {
        b.OpenComponent<SfCheckBox<bool>>(seq);
        b.AddComponentParameter(seq + 1, "Label", label);
        b.AddComponentParameter(seq + 2, "Checked", value);
        b.AddComponentParameter(seq + 3, "CheckedChanged", EventCallback.Factory.Create<bool>(this, set));
        b.AddComponentParameter(seq + 4, "CheckedExpression", expr);
        b.CloseComponent();
    }

    /// <summary>Otwiera z faktury — NIP i nazwa sprzedawcy są wtedy z góry znane;
    /// wczytuje istniejącą regułę dla tego NIP-u.</summary>
    public async Task OpenForAsync(string nip, string name)
    {
        KsefPurchaseRuleDto? rule = null;
        // The NIP is escaped so any character in it stays inside one path segment. The dialog
        // opens only when TryAsync reports success. If rule is still null, OpenAsync builds a new
        // model from nip and name.
        if (await TryAsync(async () => rule = await Api.GetAsync<KsefPurchaseRuleDto>(
            $"api/ksef/purchase-rules/by-nip/{Uri.EscapeDataString(nip)}")))
            await OpenAsync(rule, nip, name);
    }

    /// <summary>Otwiera do edycji (z listy reguł) albo do dodania.</summary>
    public async Task OpenAsync(KsefPurchaseRuleDto? rule, string? nip = null, string? name = null)
    {
        if (!await TryAsync(async () => _choices =
                await Api.GetAsync<CostChoicesDto>("api/finance/costs/choices")))
            return;                                  // bez kategorii renderowaliby się puści

        // Each open rebuilds the list of every VatDeduction value paired with its localized label.
        _deductions = [.. Enum.GetValues<VatDeduction>()
            .Select(d => new SelectOption<VatDeduction?>(d, L.Enum(d)))];
        // Any non-null nip marks the form as opened from an invoice and locks the NIP box. A call
        // from the rule list without nip leaves it false.
        _fromInvoice = nip is not null;
        _id = rule?.Id;
        // For a new rule, a missing nip or name becomes "", which keeps Save disabled until both
        // are filled. For an existing rule, every stored field is copied into a fresh request, so
        // edits do not touch the passed DTO.
        _model = rule is null
            ? new() { SellerNip = nip ?? "", SellerName = name ?? "" }
            : new()
            {
                SellerNip = rule.SellerNip,
                SellerName = rule.SellerName,
                Kind = rule.Kind,
                CategoryId = rule.CategoryId,
                Deduction = rule.Deduction,
                PointOfSaleId = rule.PointOfSaleId,
                Description = rule.Description,
                AutoRegister = rule.AutoRegister,
                IsActive = rule.IsActive
            };
        _open = true;
        // Needed because this method is called from outside the component's own event handlers,
        // which would not re-render it automatically.
        StateHasChanged();
    }

    private async Task SaveAsync()
    {
        // Set before the request so the Save button is disabled. The finally block clears it even
        // when the call throws.
        _busy = true;
        try
        {
            // PUT to the rule's id updates an existing rule; POST creates one. On failure the
            // dialog stays open with the user's input, so the save can be retried.
            if (await TryAsync(() => _id is { } id
                ? Api.PutAsync($"api/ksef/purchase-rules/{id}", _model)
                : Api.PostAsync<CreatedResponse>("api/ksef/purchase-rules", _model), "Common.Saved"))
            {
                _open = false;
                await OnSaved.InvokeAsync();
            }
        }
        finally { _busy = false; }
    }
}
