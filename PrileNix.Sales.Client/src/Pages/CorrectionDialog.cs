/*
 * Drives the dialog for correcting a sales document, or for a return when the document being
 * corrected is a receipt or a receipt return. OpenAsync must run first: it loads the base document
 * and the dictionaries, builds the request model, and fills the editable line list through Reset.
 * Each render reads that shared state. Every line's gross difference is recomputed through
 * Difference, and their sum (Total) picks the payable or refund label and decides whether the
 * issue button is enabled. IssueAsync turns the edited lines into request lines, posts only the
 * changed ones, and on success closes the dialog and raises OnIssued.
 */
using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Syncfusion.Blazor.Buttons;
using Syncfusion.Blazor.DropDowns;
using Syncfusion.Blazor.Calendars;
using Syncfusion.Blazor.Inputs;
using Syncfusion.Blazor.Popups;
using PrileNix.Contracts.Client;
using PrileNix.Contracts.Client.Forms;
using PrileNix.Contracts.Dictionaries;
using PrileNix.Contracts.Forms;
using PrileNix.Contracts.Localization;
using PrileNix.Sales.Client.Lines;
using PrileNix.Sales.Contracts;

namespace PrileNix.Sales.Client.Pages;

/// <summary>
/// Okno korekty dokumentu sprzedaży: korekta ilości, cen i stawek VAT albo — dla
/// dokumentów zwrotnych — wskazanie zwracanych ilości, sposobu zwrotu i magazynu.
/// </summary>
public partial class CorrectionDialog : PluginComponentBase
{
    /// <summary>OnIssued — id + numer wystawionego dokumentu korygującego.</summary>
    [Parameter] public EventCallback<(Guid Id, string Number)> OnIssued { get; set; }

    /// <summary>
    /// Request sent by IssueAsync. OpenAsync replaces it with fresh defaults on every opening, and
    /// the bound form fields write straight into it.
    /// </summary>
    private CorrectionRequest _model = new();
    /// <summary>
    /// Null while loading: OpenAsync clears it before fetching, so RenderContent shows the loading
    /// message. PriceOf, Difference, Reset and IssueAsync fall back to net price, 0, an empty list
    /// or doing nothing while it is null.
    /// </summary>
    private CorrectionBaseDto? _base;
    /// <summary>
    /// One entry per base line, in the same order. IssueAsync relies on this order when it filters
    /// request lines by index.
    /// </summary>
    private List<LineEdit> _lines = [];
    /// <summary>
    /// Options built from every CorrectionReason value, with localized labels.
    /// </summary>
    private List<SelectOption<CorrectionReason>> _reasons = [];
    /// <summary>
    /// Rate dropdown items. They are built from the same choice list as _rateValues, so every
    /// listed code has a known percentage.
    /// </summary>
    private List<SelectOption<string>> _rates = [];
    /// <summary>
    /// Maps a VAT code to its percentage. It is used when a code is picked in a line. ToDictionary
    /// needs the codes to be unique, or it throws.
    /// </summary>
    private Dictionary<string, decimal> _rateValues = [];
    /// <summary>
    /// Refund options, limited to payment methods of kind Cash or Card.
    /// </summary>
    private List<SelectOption<string>> _refundMethods = [];
    /// <summary>Korygowany dokument rozliczany jest jako zwrot ilości.</summary>
    private bool IsReturn => _base?.Type is SalesDocumentType.Receipt
        or SalesDocumentType.ReceiptReturn;
    /// <summary>
    /// Bound to the dialog's Visible. OpenAsync sets it. The close icon, Cancel and a successful
    /// issue clear it.
    /// </summary>
    private bool _open;
    /// <summary>
    /// True while the post is in flight. It disables the issue button and is reset in a finally
    /// block, so a failed post does not leave the button disabled.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Id passed to OpenAsync. It is compared with the id of the base document the server returns,
    /// and a notice with the base number appears when they differ.
    /// </summary>
    private Guid _requestedId;

    /// <summary>Klucz nagłówka kolumny ceny wg podstawy cenowej dokumentu.</summary>
    private string Price => _base?.PriceBasis == PriceBasis.Gross ? "Sales.Line.GrossPrice" : "Sales.Order.NetPrice";

    /// <summary>Czy w którejś pozycji zmieniono kod stawki VAT.</summary>
    private bool RateChanged => _lines.Any(l => l.Code != CodeOf(l.Before));

    /// <summary>Bieżący punkt sprzedaży — przypisywany do wystawianej korekty.</summary>
    [Inject] private CurrentPointOfSale Points { get; set; } = null!;

    /// <summary>
    /// Only warehouses marked active, as filtered in OpenAsync.
    /// </summary>
    private List<WarehouseLookup> _warehouses = [];
    /// <summary>
    /// Whether returned goods go back to stock. When false, IssueAsync sends no return warehouse.
    /// </summary>
    private bool _toStock;
    /// <summary>
    /// Starts as the base document's warehouse. It is sent only while _toStock is set.
    /// </summary>
    private Guid? _warehouseId;

    /// <summary>Kod stawki VAT pozycji — zapisany kod albo kod wyprowadzony ze stawki.</summary>
    private static string CodeOf(CorrectionLineState line) => DictionaryRules.VatCodeOf(line.VatCode, line.VatRate);

    /// <summary>Etykieta stawki z listy; gdy jej brak — sama stawka procentowa.</summary>
    private string RateText(CorrectionLineState line)
        => _rates.FirstOrDefault(r => r.Value == CodeOf(line))?.Text ?? line.VatRate.ToString("0.##") + "%";

    /// <summary>Suma różnic brutto wszystkich pozycji.</summary>
    private decimal Total => _lines.Sum(Difference);

    /// <summary>Nowa korekta wskazanego dokumentu.</summary>
    public async Task OpenAsync(Guid documentId)
    {
        // Clearing _base and rendering before the first await opens the dialog straight away in
        // its loading state, without leftovers from the previous document.
        _requestedId = documentId;
        _base = null;
        _open = true;
        StateHasChanged();
        await TryAsync(async () =>
        {
            // The request goes to the requested document id. The response may still describe a
            // different document; see _requestedId.
            _base = await Api.GetAsync<CorrectionBaseDto>($"api/sales/documents/{documentId}/correction");
            _reasons = Enum.GetValues<CorrectionReason>()
                           .Select(r => new SelectOption<CorrectionReason>(r, L.Enum(r))).ToList();
            // Codes used by the original lines but absent from the dictionary are appended, so
            // each line's current rate can be shown and selected. The Where is evaluated lazily
            // while choices grows, so two lines with the same missing code add it once. For
            // example, a rate of 5.50 becomes the label "5.5%".
            var choices = await VatChoice.LoadAsync(Api, L);
            foreach (var line in _base!.Lines.Where(l => choices.All(c => c.Code != CodeOf(l))))
                choices.Add(new VatChoice(CodeOf(line), $"{line.VatRate:0.##}%", line.VatRate, VatRateKind.Standard, null));
            _rates = choices.Select(c => new SelectOption<string>(c.Code, c.Label)).ToList();
            _rateValues = choices.ToDictionary(c => c.Code, c => c.Rate);
            // Inactive warehouses are dropped, so the stock dropdown offers only active ones.
            _warehouses = (await Api.GetAsync<List<WarehouseLookup>>("api/inventory/warehouses")).Where(w => w.IsActive).ToList();
            var methods = await Api.GetAsync<List<PaymentMethodDto>>("api/dictionaries/payment-methods");
            // Collects the codes of cash and card methods. Only form options whose value is one of
            // these codes become refund options, and they keep the order of the options endpoint.
            var atCounter = methods.Where(m => m.Kind is PaymentKind.Cash or PaymentKind.Card)
                                   .Select(m => m.Code).ToHashSet();
            var options = await Api.GetAsync<List<FormOptionDto>>(DictionaryNames.OptionsEndpoint("payment-methods"));
            _refundMethods = options.Where(o => atCounter.Contains(o.Value))
                .Select(o => new SelectOption<string>(o.Value, FormText.Option(L, o))).ToList();
            // A return defaults its reason to Return. Other corrections default to VatRateError.
            // The refund method is preset to the first option, or null when there is none.
            _model = new CorrectionRequest
            {
                Reason = IsReturn ? CorrectionReason.Return : CorrectionReason.VatRateError,
                RefundMethod = _refundMethods.FirstOrDefault()?.Value
            };
            // Stock return is preselected only for a return whose base document had a goods issue
            // and names a warehouse. In all other cases the box starts unchecked.
            _warehouseId = _base!.WarehouseId;
            _toStock = _base.HadGoodsIssue && _base.WarehouseId is not null && IsReturn;
            // Must run after _base is set, because Reset reads the base lines and PriceOf reads
            // the price basis.
            Reset();
        });
        // Renders again after loading. The dialog then shows the loaded data, or stays on the
        // loading message if _base was not set.
        StateHasChanged();
    }

    /// <summary>
    /// Chooses the gross or net price to match the document's price basis. It is used for both
    /// displayed and sent prices, so the two always agree.
    /// </summary>
    private decimal PriceOf(CorrectionLineState line) => _base?.PriceBasis == PriceBasis.Gross
        ? line.GrossPrice : line.NetPrice;

    /// <summary>Przywraca pozycje do stanu dokumentu korygowanego.</summary>
    private void Reset() => _lines = _base?.Lines.Select(l => new LineEdit(l)
        { Quantity = l.Quantity, Price = PriceOf(l), Rate = l.VatRate, Code = CodeOf(l) }).ToList() ?? [];

    /// <summary>Zwrot całej sprzedanej ilości każdej pozycji.</summary>
    private void ReturnAll() { foreach (var l in _lines) l.Returned = l.Before.Quantity; }

    /// <summary>Korekta do zera: każda pozycja dostaje ilość 0.</summary>
    private void ToZero() { foreach (var l in _lines) l.Quantity = 0; }

    /// <summary>Różnica brutto pozycji po zastosowaniu edycji, liczona kalkulatorem dokumentu.</summary>
    private decimal Difference(LineEdit line)
    {
        // Without a loaded document there is nothing to compare against, so the difference is 0.
        if (_base is null) return 0;
        // A return keeps the original price and rate and lowers only the quantity. For example, 5
        // sold with 2 returned gives a quantity of 3. A correction uses the edited quantity, price
        // and rate.
        var (quantity, price, rate) = IsReturn
            ? (line.Before.Quantity - line.Returned, PriceOf(line.Before), line.Before.VatRate)
            : (line.Quantity, line.Price, line.Rate);
        // Pozycja bez zmian nie daje różnicy.
        if (quantity == line.Before.Quantity && price == PriceOf(line.Before)
            && rate == line.Before.VatRate && (IsReturn || line.Code == CodeOf(line.Before))) return 0;
        // Each line is priced as a one-line document, using the original price basis and LineSum
        // VAT calculation, so the result can be compared with the stored gross value.
        var after = DocumentCalculator.Calculate([new CalculationLine(quantity, price, rate, null)],
            _base.PriceBasis, VatCalculation.LineSum);
        // A negative result is a reduction. For example, an original gross value of 50 against a
        // recalculated gross total of 30 gives -20.
        return after.GrossTotal - line.Before.GrossValue;
    }

    /// <summary>
    /// Builds the request from the edited lines and posts it. Only a successful response closes the
    /// dialog and notifies the caller.
    /// </summary>
    private async Task IssueAsync()
    {
        // Without a base document there are no line numbers or document id to post.
        if (_base is null) return;
        // Return lines take the original price, rate and code with quantity = sold − returned.
        // Lines whose quantity, price and code all match the original are dropped. The index i
        // matches _lines because Select keeps order. A line's rate changes only together with its
        // code, through the dropdown, so comparing codes also covers rate changes.
        _model.Lines = _lines.Select(l => new CorrectionLineRequest
        {
            LineNo = l.Before.LineNo,
            Quantity = IsReturn ? l.Before.Quantity - l.Returned : l.Quantity,
            Price = IsReturn ? PriceOf(l.Before) : l.Price,
            VatRate = IsReturn ? l.Before.VatRate : l.Rate,
            VatCode = IsReturn ? CodeOf(l.Before) : l.Code
        }).Where((r, i) => r.Quantity != _lines[i].Before.Quantity
            || r.Price != PriceOf(_lines[i].Before)
            || r.VatCode != CodeOf(_lines[i].Before)).ToList();
        // An unchecked stock box sends null even if a warehouse is still selected.
        _model.ReturnWarehouseId = _toStock ? _warehouseId : null;
        // Loads the point of sale before reading Current. If there is no current point, the id is
        // sent as null.
        await Points.EnsureLoadedAsync();
        _model.PointOfSaleId = Points.Current?.Id;
        _busy = true;
        try
        {
            // The lambda captures the response. Success needs both a true result from TryAsync and
            // a non-null document.
            IssuedSalesDocument? issued = null;
            if (await TryAsync(async () => issued = await Api.PostAsync<IssuedSalesDocument>(
                $"api/sales/documents/{_base.DocumentId}/correction", _model)) && issued is not null)
            {
                // Closes before notifying, so OnIssued handlers see the dialog already hidden.
                _open = false;
                Notifier.Success(L["Sales.Correction.Issued", issued.Number]);
                await OnIssued.InvokeAsync((issued.Id, issued.Number));
            }
        }
        finally { _busy = false; }
    }

    /// <summary>
    /// A modal dialog whose visibility follows _open. The header shows the title and the base
    /// document number, and RenderContent draws the body.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SfDialog>(0);
        builder.AddComponentParameter(1, "IsModal", true);
        builder.AddComponentParameter(2, "Width", "1100px");
        builder.AddComponentParameter(3, "ShowCloseIcon", true);
        builder.AddComponentParameter(4, "Visible", _open);
        // Keeps _open in step when the dialog closes itself, for example through its close icon.
        builder.AddComponentParameter(5, "VisibleChanged", EventCallback.Factory.Create<bool>(this, v => _open = v));
        builder.AddAttribute(6, "ChildContent", (RenderFragment)(templates =>
        {
            templates.OpenComponent<DialogTemplates>(7);
            templates.AddAttribute(8, "Header", (RenderFragment)(header =>
            {
                // The title depends on IsReturn. The number is null until loading finishes, so
                // only the title shows at first.
                header.AddContent(9, L[IsReturn ? "Sales.Correction.NewReturn" : "Sales.Correction.New"].Value);
                header.AddContent(10, " ");
                header.AddContent(11, _base?.Number);
            }));
            templates.AddAttribute(12, "Content", (RenderFragment)RenderContent);
            templates.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private void RenderContent(RenderTreeBuilder content)
    {
        // Copies _base into a local so the null check below holds for the whole render.
        var document = _base;
        // Shown until OpenAsync sets _base. Its sequence numbers are separate from those of the
        // loaded layout.
        if (document is null)
        {
            content.OpenElement(272, "p");
            content.AddAttribute(273, "class", "app-message");
            content.AddContent(274, L["Common.Loading"].Value);
            content.CloseElement();
            return;
        }

        // Warns that the base document differs from the one requested, naming the base number.
        if (document.DocumentId != _requestedId)
        {
            content.OpenElement(13, "p");
            content.AddAttribute(14, "class", "app-message");
            content.AddContent(15, L["Sales.Correction.CorrectsLatest", document.Number].Value);
            content.CloseElement();
        }

        content.OpenElement(16, "div");
        content.AddAttribute(17, "class", "app-form-grid");
        // Corrections get a reason choice and the exchange-rate block. Returns get a refund method
        // and a person name instead.
        if (!IsReturn)
        {
            content.OpenElement(18, "div");
            content.AddAttribute(19, "class", "app-field");
            content.OpenElement(20, "label");
            content.AddContent(21, L["Sales.Correction.Reason"].Value);
            content.CloseElement();
            content.OpenComponent<SfDropDownList<CorrectionReason, SelectOption<CorrectionReason>>>(23);
            content.AddComponentParameter(24, "DataSource", (IEnumerable<SelectOption<CorrectionReason>>)_reasons);
            content.AddComponentParameter(25, "Value", _model.Reason);
            content.AddComponentParameter(26, "ValueChanged", EventCallback.Factory.Create<CorrectionReason>(this, v => _model.Reason = v));
            content.AddComponentParameter(27, "ValueExpression", (Expression<Func<CorrectionReason>>)(() => _model.Reason));
            content.AddAttribute(28, "ChildContent", FieldSettings("Value", "Text"));
            content.CloseComponent();
            content.OpenElement(33, "div");
            content.AddAttribute(34, "class", "app-message");
            // Re-evaluated on every render, so changing the reason immediately switches the text
            // about which period the correction belongs to.
            content.AddContent(35, L[CorrectionRules.InOriginalPeriod(_model.Reason)
                ? "Sales.Correction.PeriodOriginal" : "Sales.Correction.PeriodCorrection"].Value);
            content.CloseElement();
            content.CloseElement();

            var currency = document.Currency;
            // The exchange-rate field appears only for documents that carry currency data.
            if (currency is not null)
            {
                content.OpenElement(36, "div");
                content.AddAttribute(37, "class", "app-field");
                content.OpenElement(38, "label");
                content.AddContent(39, L["Sales.Document.ExchangeRate"].Value);
                content.CloseElement();
                // A reason that CorrectionRules.InOriginalPeriod accepts shows the invoice rate as
                // fixed text. Other reasons add a checkbox for NewExchangeRate. The format
                // "0.0000##" shows 4 to 6 decimals: 4.3 gives "4.3000", and 4.123456 stays as it
                // is.
                if (CorrectionRules.InOriginalPeriod(_model.Reason))
                {
                    content.OpenElement(40, "div");
                    content.AddContent(41, L["Sales.Correction.RateOfInvoice", currency.Rate.ToString("0.0000##")].Value);
                    content.CloseElement();
                }
                else
                {
                    content.OpenComponent<SfCheckBox<bool>>(42);
                    content.AddComponentParameter(43, "Label", L["Sales.Correction.RateOfCorrection"].Value);
                    content.AddComponentParameter(44, "Checked", _model.NewExchangeRate);
                    content.AddComponentParameter(45, "CheckedChanged", EventCallback.Factory.Create<bool>(this, v => _model.NewExchangeRate = v));
                    content.AddComponentParameter(46, "CheckedExpression", (Expression<Func<bool>>)(() => _model.NewExchangeRate));
                    content.CloseComponent();
                    content.OpenElement(48, "div");
                    content.AddAttribute(49, "class", "app-message");
                    content.AddContent(50, L["Sales.Correction.RateOfInvoice", currency.Rate.ToString("0.0000##")].Value);
                    content.CloseElement();
                }
                content.CloseElement();
            }
        }
        else
        {
            content.OpenElement(51, "div");
            content.AddAttribute(52, "class", "app-field");
            content.OpenElement(53, "label");
            content.AddContent(54, L["Sales.Correction.RefundMethod"].Value);
            content.CloseElement();
            content.OpenComponent<SfDropDownList<string, SelectOption<string>>>(56);
            content.AddComponentParameter(57, "DataSource", (IEnumerable<SelectOption<string>>)_refundMethods);
            content.AddComponentParameter(58, "Value", _model.RefundMethod);
            content.AddComponentParameter(59, "ValueChanged", EventCallback.Factory.Create<string>(this, v => _model.RefundMethod = v));
            content.AddComponentParameter(60, "ValueExpression", (Expression<Func<string>>)(() => _model.RefundMethod));
            content.AddAttribute(61, "ChildContent", FieldSettings("Value", "Text"));
            content.CloseComponent();
            content.CloseElement();

            content.OpenElement(66, "div");
            content.AddAttribute(67, "class", "app-field");
            content.OpenElement(68, "label");
            content.AddContent(69, L["Sales.Correction.Person"].Value);
            content.CloseElement();
            content.OpenComponent<SfTextBox>(71);
            // Input length is capped at CorrectionRules.MaxPersonName.
            content.AddComponentParameter(72, "MaxLength", CorrectionRules.MaxPersonName);
            content.AddComponentParameter(73, "Value", _model.PersonName);
            content.AddComponentParameter(74, "ValueChanged", EventCallback.Factory.Create<string>(this, v => _model.PersonName = v));
            content.AddComponentParameter(75, "ValueExpression", (Expression<Func<string>>)(() => _model.PersonName));
            content.CloseComponent();
            content.CloseElement();
        }

        content.OpenElement(76, "div");
        content.AddAttribute(77, "class", "app-field");
        content.OpenElement(78, "label");
        // The label switches to its required variant when the reason is Other.
        content.AddContent(79, L[_model.Reason == CorrectionReason.Other
            ? "Sales.Correction.ReasonTextRequired" : "Sales.Correction.ReasonText"].Value);
        content.CloseElement();
        content.OpenComponent<SfTextBox>(81);
        content.AddComponentParameter(82, "MaxLength", CorrectionRules.MaxReasonText);
        content.AddComponentParameter(83, "Value", _model.ReasonText);
        content.AddComponentParameter(84, "ValueChanged", EventCallback.Factory.Create<string>(this, v => _model.ReasonText = v));
        content.AddComponentParameter(85, "ValueExpression", (Expression<Func<string>>)(() => _model.ReasonText));
        content.CloseComponent();
        content.CloseElement();

        content.OpenElement(87, "div");
        content.AddAttribute(88, "class", "app-field");
        content.OpenElement(89, "label");
        content.AddContent(90, L["Sales.Document.IssuedAt"].Value);
        content.CloseElement();
        content.OpenComponent<SfDatePicker<DateOnly?>>(92);
        // Future dates cannot be chosen. Clearing the field leaves IssueDate null, and the
        // placeholder shows the default issue-date text.
        content.AddComponentParameter(93, "Max", DateTime.Today);
        content.AddComponentParameter(94, "ShowClearButton", true);
        content.AddComponentParameter(95, "Placeholder", L["Sales.Draft.IssueDateDefault"].Value);
        content.AddComponentParameter(96, "Value", _model.IssueDate);
        content.AddComponentParameter(97, "ValueChanged", EventCallback.Factory.Create<DateOnly?>(this, v => _model.IssueDate = v));
        content.AddComponentParameter(98, "ValueExpression", (Expression<Func<DateOnly?>>)(() => _model.IssueDate));
        content.CloseComponent();
        content.CloseElement();

        // The stock checkbox is shown for both returns and corrections. The warehouse dropdown
        // appears only while it is checked.
        content.OpenElement(100, "div");
        content.AddAttribute(101, "class", "app-field");
        content.OpenComponent<SfCheckBox<bool>>(102);
        content.AddComponentParameter(103, "Label", L["Sales.Correction.ToStock"].Value);
        content.AddComponentParameter(104, "Checked", _toStock);
        content.AddComponentParameter(105, "CheckedChanged", EventCallback.Factory.Create<bool>(this, v => _toStock = v));
        content.AddComponentParameter(106, "CheckedExpression", (Expression<Func<bool>>)(() => _toStock));
        content.CloseComponent();
        if (_toStock)
        {
            content.OpenComponent<SfDropDownList<Guid?, WarehouseLookup>>(107);
            content.AddComponentParameter(108, "DataSource", (IEnumerable<WarehouseLookup>)_warehouses);
            content.AddComponentParameter(109, "Placeholder", L["Sales.Order.Warehouse"].Value);
            content.AddComponentParameter(110, "Value", _warehouseId);
            content.AddComponentParameter(111, "ValueChanged", EventCallback.Factory.Create<Guid?>(this, v => _warehouseId = v));
            content.AddComponentParameter(112, "ValueExpression", (Expression<Func<Guid?>>)(() => _warehouseId));
            // Maps the dropdown to WarehouseLookup.Id as the value and WarehouseLookup.Name as the
            // text.
            content.AddAttribute(113, "ChildContent", FieldSettings("Id", "Name"));
            content.CloseComponent();
        }
        content.CloseElement();
        content.CloseElement();

        // Returns show seven columns: number, product, sold, price, rate, return quantity and
        // difference. Corrections add price-after and rate-after columns.
        content.OpenElement(117, "table");
        content.AddAttribute(118, "class", "app-lines");
        content.OpenElement(119, "thead");
        content.OpenElement(120, "tr");
        content.OpenElement(121, "th");
        content.AddAttribute(122, "class", "app-line-no");
        content.AddContent(123, L["Print.No"].Value);
        content.CloseElement();
        content.OpenElement(125, "th");
        content.AddContent(126, L["Sales.Order.Product"].Value);
        content.CloseElement();
        content.OpenElement(128, "th");
        content.AddAttribute(129, "class", "app-number");
        content.AddContent(130, L[IsReturn ? "Sales.Correction.Sold" : "Sales.Correction.QuantityBefore"].Value);
        content.CloseElement();
        content.OpenElement(132, "th");
        content.AddAttribute(133, "class", "app-number");
        // The price header follows the document's price basis.
        content.AddContent(134, L[Price].Value);
        content.CloseElement();
        content.OpenElement(136, "th");
        content.AddAttribute(137, "class", "app-number");
        content.AddContent(138, L["Sales.Order.VatRate"].Value);
        content.CloseElement();
        content.OpenElement(140, "th");
        content.AddAttribute(141, "class", "app-number");
        content.AddContent(142, L[IsReturn ? "Sales.Correction.ReturnQuantity" : "Sales.Correction.QuantityAfter"].Value);
        content.CloseElement();
        if (!IsReturn)
        {
            content.OpenElement(143, "th");
            content.AddAttribute(144, "class", "app-number");
            content.AddContent(145, L["Sales.Correction.PriceAfter"].Value);
            content.CloseElement();
            content.OpenElement(147, "th");
            content.AddAttribute(148, "class", "app-number");
            content.AddContent(149, L["Sales.Correction.RateAfter"].Value);
            content.CloseElement();
        }
        content.OpenElement(150, "th");
        content.AddAttribute(151, "class", "app-number");
        content.AddContent(152, L["Sales.Correction.GrossDifference"].Value);
        content.CloseElement();
        content.CloseElement();
        content.CloseElement();

        content.OpenElement(154, "tbody");
        foreach (var line in _lines)
        {
            content.OpenElement(155, "tr");
            content.OpenElement(156, "td");
            content.AddAttribute(157, "class", "app-line-no");
            content.AddContent(158, line.Before.LineNo);
            content.CloseElement();
            content.OpenElement(160, "td");
            content.AddContent(161, line.Before.Name);
            content.CloseElement();
            content.OpenElement(163, "td");
            content.AddAttribute(164, "class", "app-number");
            content.AddContent(165, line.Before.Quantity.ToString("0.####"));
            content.CloseElement();
            content.OpenElement(167, "td");
            content.AddAttribute(168, "class", "app-number");
            // Original unit price in the document's basis, formatted with two decimals.
            content.AddContent(169, PriceOf(line.Before).ToString("N2"));
            content.CloseElement();
            content.OpenElement(171, "td");
            content.AddAttribute(172, "class", "app-number");
            content.AddContent(173, RateText(line.Before));
            content.CloseElement();
            // The return quantity is bounded between 0 and the sold quantity, so sold − returned
            // cannot go negative through this input.
            if (IsReturn)
            {
                content.OpenElement(174, "td");
                content.AddAttribute(175, "class", "app-number");
                content.AddAttribute(176, "style", "width: 140px");
                content.OpenComponent<SfNumericTextBox<decimal>>(177);
                content.AddComponentParameter(178, "Min", 0m);
                content.AddComponentParameter(179, "Max", line.Before.Quantity);
                content.AddComponentParameter(180, "Format", "0.####");
                content.AddComponentParameter(181, "ShowSpinButton", false);
                content.AddComponentParameter(182, "Value", line.Returned);
                content.AddComponentParameter(183, "ValueChanged", EventCallback.Factory.Create<decimal>(this, v => line.Returned = v));
                content.AddComponentParameter(184, "ValueExpression", (Expression<Func<decimal>>)(() => line.Returned));
                content.CloseComponent();
                content.CloseElement();
            }
            else
            {
                // Quantity after correction has a minimum of 0 but no upper bound.
                content.OpenElement(185, "td");
                content.AddAttribute(186, "class", "app-number");
                content.AddAttribute(187, "style", "width: 120px");
                content.OpenComponent<SfNumericTextBox<decimal>>(188);
                content.AddComponentParameter(189, "Min", 0m);
                content.AddComponentParameter(190, "Format", "0.####");
                content.AddComponentParameter(191, "ShowSpinButton", false);
                content.AddComponentParameter(192, "Value", line.Quantity);
                content.AddComponentParameter(193, "ValueChanged", EventCallback.Factory.Create<decimal>(this, v => line.Quantity = v));
                content.AddComponentParameter(194, "ValueExpression", (Expression<Func<decimal>>)(() => line.Quantity));
                content.CloseComponent();
                content.CloseElement();

                content.OpenElement(196, "td");
                content.AddAttribute(197, "class", "app-number");
                content.AddAttribute(198, "style", "width: 130px");
                // Price after correction is limited to two decimals while typing, and cannot be
                // negative.
                content.OpenComponent<SfNumericTextBox<decimal>>(199);
                content.AddComponentParameter(200, "Min", 0m);
                content.AddComponentParameter(201, "Format", "N2");
                content.AddComponentParameter(202, "Decimals", (int?)2);
                content.AddComponentParameter(203, "ValidateDecimalOnType", true);
                content.AddComponentParameter(204, "ShowSpinButton", false);
                content.AddComponentParameter(205, "Value", line.Price);
                content.AddComponentParameter(206, "ValueChanged", EventCallback.Factory.Create<decimal>(this, v => line.Price = v));
                content.AddComponentParameter(207, "ValueExpression", (Expression<Func<decimal>>)(() => line.Price));
                content.CloseComponent();
                content.CloseElement();

                content.OpenElement(209, "td");
                content.AddAttribute(210, "class", "app-number");
                content.AddAttribute(211, "style", "width: 110px");
                content.OpenComponent<SfDropDownList<string, SelectOption<string>>>(212);
                content.AddComponentParameter(213, "DataSource", (IEnumerable<SelectOption<string>>)_rates);
                content.AddComponentParameter(214, "Value", line.Code);
                // Picking a code also sets the line's percentage from _rateValues. An unknown code
                // keeps the previous rate.
                content.AddComponentParameter(215, "ValueChanged", EventCallback.Factory.Create<string>(this, code =>
                {
                    line.Code = code;
                    line.Rate = _rateValues.GetValueOrDefault(code, line.Rate);
                }));
                content.AddAttribute(216, "ChildContent", FieldSettings("Value", "Text"));
                content.CloseComponent();
                content.CloseElement();
            }
            content.OpenElement(220, "td");
            content.AddAttribute(221, "class", "app-number");
            // Recomputed on every render, so the difference follows each edit immediately.
            content.AddContent(222, Difference(line).ToString("N2"));
            content.CloseElement();
            content.CloseElement();
        }
        content.CloseElement();
        content.CloseElement();

        content.OpenElement(224, "div");
        content.AddAttribute(225, "class", "app-toolbar");
        // Returns offer "return all", which sets every Returned to the sold quantity. Corrections
        // offer "to zero", which sets every Quantity to 0. Both modes offer Reset, which rebuilds
        // the lines from the base document and also clears Returned to 0.
        if (IsReturn)
        {
            content.OpenComponent<SfButton>(226);
            content.AddComponentParameter(227, "CssClass", "e-small");
            content.AddComponentParameter(228, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ReturnAll));
            content.AddAttribute(229, "ChildContent", Text("Sales.Correction.ReturnAll"));
            content.CloseComponent();
        }
        else
        {
            content.OpenComponent<SfButton>(231);
            content.AddComponentParameter(232, "CssClass", "e-small");
            content.AddComponentParameter(233, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ToZero));
            content.AddAttribute(234, "ChildContent", Text("Sales.Correction.ToZero"));
            content.CloseComponent();
        }
        content.OpenComponent<SfButton>(236);
        content.AddComponentParameter(237, "CssClass", "e-small e-flat");
        content.AddComponentParameter(238, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Reset));
        content.AddAttribute(239, "ChildContent", Text("Sales.Correction.Reset"));
        content.CloseComponent();
        content.CloseElement();

        content.OpenComponent<NotesField>(242);
        // The notes field is given ReceiptReturn for returns and Correction otherwise.
        content.AddComponentParameter(243, "Type", IsReturn ? SalesDocumentType.ReceiptReturn : SalesDocumentType.Correction);
        content.AddComponentParameter(244, "Value", _model.Notes);
        content.AddComponentParameter(245, "ValueChanged", EventCallback.Factory.Create<string>(this, v => _model.Notes = v));
        content.CloseComponent();

        content.OpenElement(247, "p");
        content.AddAttribute(248, "class", "app-kpi");
        content.OpenElement(249, "span");
        // Total ≥ 0 shows the to-pay label. A negative total shows the refunded label for returns,
        // or the to-refund label otherwise. The amount is shown as an absolute value, so -20
        // appears as "20.00" followed by the currency code, which is empty when there is none.
        content.AddContent(250, L[Total >= 0 ? "Print.ToPay"
            : IsReturn ? "Sales.Correction.Refunded" : "Sales.Correction.ToRefund"].Value);
        content.AddContent(251, ":");
        content.CloseElement();
        content.OpenElement(253, "span");
        content.AddAttribute(254, "class", "app-kpi-value");
        content.AddContent(255, Math.Abs(Total).ToString("N2"));
        content.AddContent(256, " ");
        content.AddContent(257, document.Currency?.Code);
        content.CloseElement();
        content.CloseElement();

        content.OpenElement(259, "div");
        content.AddAttribute(260, "class", "app-actions");
        content.OpenComponent<SfButton>(261);
        content.AddComponentParameter(262, "CssClass", "e-primary");
        // && binds tighter than ||. Issuing is disabled while busy, or when the total is zero and
        // no line changed its VAT code. A code change with a zero total can still be issued.
        content.AddComponentParameter(263, "Disabled", _busy || Total == 0 && !RateChanged);
        content.AddComponentParameter(264, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, IssueAsync));
        content.AddAttribute(265, "ChildContent", Text(IsReturn ? "Sales.Correction.IssueReturn" : "Sales.Correction.Issue"));
        content.CloseComponent();
        content.OpenComponent<SfButton>(268);
        // Cancel only hides the dialog. The state stays until the next OpenAsync rebuilds it.
        content.AddComponentParameter(269, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _open = false));
        content.AddAttribute(270, "ChildContent", Text("Common.Cancel"));
        content.CloseComponent();
        content.CloseElement();
    }

    /// <summary>
    /// Wraps a localized string in a render fragment, used as button content.
    /// </summary>
    private RenderFragment Text(string key) => text => text.AddContent(0, L[key].Value);

    /// <summary>
    /// Tells a dropdown which item properties to use as value and text, for example "Value"/"Text"
    /// for SelectOption and "Id"/"Name" for warehouses.
    /// </summary>
    private static RenderFragment FieldSettings(string value, string text) => fields =>
    {
        fields.OpenComponent<DropDownListFieldSettings>(0);
        fields.AddComponentParameter(1, "Value", value);
        fields.AddComponentParameter(2, "Text", text);
        fields.CloseComponent();
    };

    /// <summary>
    /// Editable copy of one base line. Before keeps the original state. Reset fills Code, Quantity,
    /// Price and Rate for correction mode. Returned starts at 0 and is used only in return mode.
    /// </summary>
    private sealed class LineEdit(CorrectionLineState before)
    {
        public CorrectionLineState Before { get; } = before;
        /// <summary>Wybrany kod stawki VAT.</summary>
        public string Code { get; set; } = "";
        public decimal Quantity { get; set; }
        public decimal Price { get; set; }
        public decimal Rate { get; set; }
        public decimal Returned { get; set; }
    }

    /// <summary>
    /// Shape of the warehouses endpoint response. IsActive drives the filter in OpenAsync, and Id
    /// and Name feed the dropdown.
    /// </summary>
    private sealed record WarehouseLookup(Guid Id, string Code, string Name, bool IsActive);
}
