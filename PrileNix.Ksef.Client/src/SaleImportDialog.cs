/*
 * Shows one KSeF sales invoice in a modal dialog and, when it can be imported, collects the import
 * settings and posts them to the server. The host calls OpenAsync with an invoice id. That call
 * loads the invoice detail, rebuilds the option lists, the request and the per-line choices,
 * fetches customers and products where needed, and then opens the dialog. The render methods read
 * the shared fields _sale, _request and _choices, and the dropdown callbacks change those same
 * objects. ImportAsync then copies the line choices into the request, posts it, and on success
 * closes the dialog and invokes OnImported.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Syncfusion.Blazor.Buttons;
using Syncfusion.Blazor.DropDowns;
using Syncfusion.Blazor.Inputs;
using Syncfusion.Blazor.Popups;
using PrileNix.Contracts.Client;
using PrileNix.Contracts.Client.Forms;
using PrileNix.Ksef.Contracts;
using PrileNix.Sales.Contracts;

namespace PrileNix.Ksef.Client
{
    /// <summary>
    /// Podgląd faktury sprzedaży pobranej z KSeF i jej import jako dokumentu sprzedaży.
    /// </summary>
    public class SaleImportDialog : PluginComponentBase
    {
        /// <summary>
        /// Bound to the dialog's Visible parameter. OpenAsync sets it true as its last step; the
        /// close button, a successful import and the dialog's own VisibleChanged set it false.
        /// </summary>
        bool _open;
        /// <summary>
        /// True only while ImportAsync runs. It disables the import button, so a second click
        /// during the request is not accepted.
        /// </summary>
        bool _busy;
        /// <summary>
        /// Null until OpenAsync loads an invoice. While it is null, BuildContent renders nothing
        /// and the header shows an empty number.
        /// </summary>
        KsefSaleDetailDto? _sale;
        /// <summary>
        /// Parametry importu: tryb, zakres pozycji, numer dokumentu, klient oraz decyzje dla pozycji faktury.
        /// </summary>
        KsefSaleImportRequest _request = new();
        /// <summary>
        /// Keyed by line Index, with one entry per line whose FromInvoice is set. BuildChoice edits
        /// these same objects in place, so Undecided and ImportAsync see each edit without copying.
        /// </summary>
        Dictionary<int, KsefSaleLineChoice> _choices = new();
        /// <summary>
        /// Holds only active customers. It is refilled in OpenAsync only for importable invoices;
        /// otherwise it keeps the list from an earlier opening, which is not shown because the form
        /// is hidden.
        /// </summary>
        List<CustomerDto> _customers = [];
        /// <summary>
        /// Loaded lazily by ItemsChangedAsync and kept across openings. Because the load is guarded
        /// by Count == 0, a catalog with no active products is fetched again on every switch to
        /// Products.
        /// </summary>
        List<ProductOption> _products = [];
        /// <summary>
        /// Rebuilt on each opening. When the invoice has a SettledBlock, the list holds only the
        /// History mode.
        /// </summary>
        List<SelectOption<KsefSaleMode>> _modes = [];
        /// <summary>
        /// Holds one option per KsefSaleLineAction value, each with localized text built from the
        /// enum name.
        /// </summary>
        List<SelectOption<KsefSaleLineAction>> _lineActions = [];

        /// <summary>Wywoływane po imporcie, by host odświeżył zestawienie.</summary>
        [Parameter] public EventCallback OnImported { get; set; }

        /// <summary>Można zaimportować — dokument oczekuje i nie ma problemu blokującego.</summary>
        bool CanImport => _sale is { Status: KsefSaleStatus.New, Problem: null };

        /// <summary>Pokazywany jest wybór produktów — przy pozycjach branych z faktury.</summary>
        bool ShowProducts => CanImport && _request.Items == KsefSaleItems.Products;

        /// <summary>Choć jedna pozycja do rozwiązania nie ma produktu — import jest zablokowany.</summary>
        bool Undecided => ShowProducts && _choices.Values.Any(c
            => c.Action == KsefSaleLineAction.Product && c.ProductId == null);

        /// <summary>
        /// Nazwa klienta sprzedaży, a gdy go nie ma — opis klienta, który zostanie utworzony przy imporcie.
        /// </summary>
        string CustomerPlaceholder =>
        _sale is null
        ? ""
        : _sale.CustomerName
        ?? L[_sale.BuyerTaxId != null || _sale.ConsumerCards ? "Ksef.Sales.Customer.New" : "Ksef.Sales.Customer.Once", _sale.BuyerName].Value;

        /// <summary>
        /// The header, content and footer are passed as delegates, so they read the fields at
        /// render time. Any StateHasChanged therefore re-evaluates CanImport, ShowProducts and
        /// Undecided.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<SfDialog>(0);
            builder.AddComponentParameter(1, "IsModal", true);
            builder.AddComponentParameter(2, "Width", "1060px");
            builder.AddComponentParameter(3, "ShowCloseIcon", true);
            builder.AddComponentParameter(4, "Visible", _open);
            // Keeps _open in step when the dialog closes itself through the close icon, so a later
            // render passes the dialog's actual state back as Visible.
            builder.AddComponentParameter(5, "VisibleChanged", EventCallback.Factory.Create<bool>(this, value => { _open = value; }));
            builder.AddComponentParameter(6, "ChildContent", (RenderFragment)(dialog =>
            {
                dialog.OpenComponent<DialogTemplates>(0);
                // Before an invoice is loaded, the invoice number falls back to an empty string.
                dialog.AddComponentParameter(1, "Header", (RenderFragment)(header
                    => header.AddContent(0, L["Ksef.Sales.ImportTitle", _sale?.InvoiceNumber ?? ""].Value)));
                dialog.AddComponentParameter(2, "Content", (RenderFragment)BuildContent);
                dialog.AddComponentParameter(3, "FooterTemplate", (RenderFragment)BuildFooter);
                dialog.CloseComponent();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Renders five sections in order: the summary, the problem alert, the form (only when
        /// importable), the lines table and the links to created records. Sequence numbers are
        /// grouped in separate ranges (0–8, 10–13, 20, 30–54, 60–66), so sections that appear
        /// conditionally keep stable numbers for diffing.
        /// </summary>
        void BuildContent(RenderTreeBuilder b)
        {
            // Without a loaded invoice the content area stays empty.
            if (_sale is not { } sale) return;

            b.OpenElement(0, "div");
            b.AddAttribute(1, "class", "app-summary");
            // Each summary item is a region with its own sequence number, so the fragments inside
            // can restart numbering at 0.
            SummaryItem(b, 2, L["Sales.Customer"], v =>
            {
                v.AddContent(0, sale.BuyerName);
                v.AddContent(1, " ");
                // A buyer with tax id 123 renders as the name, a space, then "(123)". Without a
                // tax id only the name and a trailing space are shown.
                v.AddContent(2, sale.BuyerTaxId is { } taxId ? "(" + taxId + ")" : "");
            });
            // "d" is the short date pattern of the current culture.
            SummaryItem(b, 3, L["Sales.Document.IssuedAt"], v => v.AddContent(0, sale.IssueDate.ToString("d")));
            // The resource key is built from the enum member name of the invoice type.
            SummaryItem(b, 4, L["Ksef.DocumentType"], v => v.AddContent(0, L["Enum.SalesDocumentType." + sale.Type].Value));
            SummaryItem(b, 5, L["Sales.Order.NetTotal"], v => v.AddContent(0, sale.Net.ToString("N2")));
            SummaryItem(b, 6, L["Sales.Document.VatTotal"], v => v.AddContent(0, sale.Vat.ToString("N2")));
            SummaryItem(b, 7, L["Sales.Order.GrossTotal"], v =>
            {
                v.OpenElement(0, "strong");
                v.AddContent(1, sale.Gross.ToString("N2"));
                v.CloseElement();
            });
            // The paid amount is shown only when it is positive; zero hides the row.
            if (sale.Paid > 0m)
                SummaryItem(b, 8, L["Ksef.Sales.Paid"], v => v.AddContent(0, sale.Paid.ToString("N2")));
            b.CloseElement();

            // The same Problem value also makes CanImport false, so an invoice that shows this
            // alert never shows the form or the import button.
            if (sale.Problem is { } problem)
            {
                b.OpenElement(10, "p");
                b.AddAttribute(11, "class", "app-error");
                b.AddAttribute(12, "role", "alert");
                b.AddContent(13, Describe(L, problem));
                b.CloseElement();
            }

            // Wrapped in a region so that BuildForm's own sequence numbers, from 0 to 47, do not
            // clash with this method's numbers.
            if (CanImport)
            {
                b.OpenRegion(20);
                BuildForm(b, sale);
                b.CloseRegion();
            }

            b.OpenElement(30, "table");
            b.AddAttribute(31, "class", "app-lines");
            b.OpenElement(32, "thead");
            b.OpenElement(33, "tr");
            b.OpenElement(34, "th");
            b.AddContent(35, L["Sales.Line.Name"].Value);
            b.CloseElement();
            HeaderCell(b, 36, L["Common.Quantity"]);
            HeaderCell(b, 37, L["Sales.Order.NetPrice"]);
            HeaderCell(b, 38, L["Sales.Order.VatRate"]);
            HeaderCell(b, 39, L["Sales.Line.NetValue"]);
            // This condition must match the cell condition below; otherwise the header and body
            // columns would not line up.
            if (ShowProducts)
            {
                b.OpenElement(40, "th");
                b.AddContent(41, L["Sales.Order.Product"].Value);
                b.CloseElement();
            }
            b.CloseElement();
            b.CloseElement();
            b.OpenElement(42, "tbody");
            foreach (var line in sale.Lines)
            {
                b.OpenElement(43, "tr");
                // Keying rows by line Index keeps each row's components, such as its dropdowns,
                // tied to the same line across re-renders.
                b.SetKey(line.Index);
                b.OpenElement(44, "td");
                b.AddContent(45, line.Name);
                if (line.Code is { } code)
                {
                    b.OpenElement(46, "span");
                    b.AddAttribute(47, "class", "app-message");
                    b.AddContent(48, " · ");
                    b.AddContent(49, code);
                    b.CloseElement();
                }
                b.CloseElement();
                // "0.####" drops trailing zeros and keeps at most four decimals, so 2.5000 shows
                // as "2.5" and 3 shows as "3".
                NumberCell(b, 50, line.Quantity.ToString("0.####") + " " + line.Unit);
                NumberCell(b, 51, line.NetPrice.ToString("N2"));
                NumberCell(b, 52, line.VatCode);
                NumberCell(b, 53, line.Net.ToString("N2"));
                if (ShowProducts)
                {
                    b.OpenElement(54, "td");
                    // Lines not taken from the invoice, or lines without an entry in _choices, get
                    // an empty product cell.
                    if (line.FromInvoice && _choices.GetValueOrDefault(line.Index) is { } choice)
                    {
                        b.OpenRegion(55);
                        BuildChoice(b, line, choice);
                        b.CloseRegion();
                    }
                    b.CloseElement();
                }
                b.CloseElement();
            }
            b.CloseElement();
            b.CloseElement();

            // Lists records already created for this invoice. Each Kind picks both its localized
            // label and its link target.
            if (sale.Created.Count > 0)
            {
                b.OpenElement(60, "ul");
                foreach (var created in sale.Created)
                {
                    b.OpenElement(61, "li");
                    b.AddContent(62, L["Ksef.Sales.Created." + created.Kind].Value);
                    b.AddContent(63, ": ");
                    b.OpenElement(64, "a");
                    // Only the Kind "customer" links to the customers page; any other Kind links
                    // to the product catalog.
                    b.AddAttribute(65, "href", created.Kind == "customer" ? $"sales/customers/{created.Id}" : $"catalog/products/{created.Id}");
                    b.AddContent(66, created.Name);
                    b.CloseElement();
                    b.CloseElement();
                }
                b.CloseElement();
            }
        }

        /// <summary>
        /// Called only when CanImport is true. It renders four fields: mode, item source, customer
        /// and document number, all bound to _request.
        /// </summary>
        void BuildForm(RenderTreeBuilder b, KsefSaleDetailDto sale)
        {
            b.OpenElement(0, "div");
            b.AddAttribute(1, "class", "app-form-grid");

            b.OpenElement(2, "div");
            b.AddAttribute(3, "class", "app-field");
            FieldLabel(b, 4, L["Ksef.Sales.Mode"]);
            b.OpenComponent<EnumDropDown<KsefSaleMode>>(5);
            b.AddComponentParameter(6, "Options", (IEnumerable<SelectOption<KsefSaleMode>>)_modes);
            b.AddComponentParameter(7, "Value", _request.Mode);
            b.AddComponentParameter(8, "ValueChanged", EventCallback.Factory.Create<KsefSaleMode>(this, value => { _request.Mode = value; }));
            b.CloseComponent();
            b.OpenElement(9, "div");
            b.AddAttribute(10, "class", "app-message");
            // The hint is looked up from the current mode, so it changes on the re-render that
            // follows a mode change.
            b.AddContent(11, L["Ksef.Sales.ModeHint." + _request.Mode].Value);
            b.CloseElement();
            // Explains why the mode list holds only History for this invoice.
            if (sale.SettledBlock is { } settledBlock)
            {
                b.OpenElement(12, "div");
                b.AddAttribute(13, "class", "app-message");
                b.AddContent(14, Describe(L, settledBlock));
                b.CloseElement();
            }
            b.CloseElement();

            b.OpenElement(15, "div");
            b.AddAttribute(16, "class", "app-field");
            FieldLabel(b, 17, L["Ksef.Sales.Items"]);
            b.OpenComponent<EnumDropDown<KsefSaleItems>>(18);
            b.AddComponentParameter(19, "Value", _request.Items);
            // Goes through ItemsChangedAsync rather than setting the value directly, so switching
            // to Products can load the catalog first. The switch also toggles the product column
            // in the table.
            b.AddComponentParameter(20, "ValueChanged", EventCallback.Factory.Create<KsefSaleItems>(this, ItemsChangedAsync));
            b.CloseComponent();
            b.CloseElement();

            b.OpenElement(21, "div");
            b.AddAttribute(22, "class", "app-field");
            FieldLabel(b, 23, L["Sales.Customer"]);
            b.OpenComponent<SfDropDownList<Guid?, CustomerDto>>(24);
            b.AddComponentParameter(25, "DataSource", (IEnumerable<CustomerDto>)_customers);
            b.AddComponentParameter(26, "AllowFiltering", true);
            b.AddComponentParameter(27, "FilterType", FilterType.Contains);
            b.AddComponentParameter(28, "ShowClearButton", true);
            // When no customer is chosen, the placeholder shows the invoice customer's name or,
            // failing that, the localized text about a new or one-time customer.
            b.AddComponentParameter(29, "Placeholder", CustomerPlaceholder);
            b.AddComponentParameter(30, "Value", _request.CustomerId);
            b.AddComponentParameter(31, "ValueChanged", EventCallback.Factory.Create<Guid?>(this, value => { _request.CustomerId = value; }));
            b.AddComponentParameter(32, "ValueExpression", (Expression<Func<Guid?>>)(() => _request.CustomerId));
            b.AddComponentParameter(33, "ChildContent", (RenderFragment)(fields =>
            {
                fields.OpenComponent<DropDownListFieldSettings>(0);
                // Maps CustomerDto.Id to the selected value and CustomerDto.Label to the displayed
                // text.
                fields.AddComponentParameter(1, "Value", "Id");
                fields.AddComponentParameter(2, "Text", "Label");
                fields.CloseComponent();
            }));
            b.CloseComponent();
            // With no customer selected, the same placeholder text is also shown as a message
            // below the list.
            if (_request.CustomerId is null)
            {
                b.OpenElement(34, "div");
                b.AddAttribute(35, "class", "app-message");
                b.AddContent(36, CustomerPlaceholder);
                b.CloseElement();
            }
            b.CloseElement();

            b.OpenElement(37, "div");
            b.AddAttribute(38, "class", "app-field");
            FieldLabel(b, 39, L["Ksef.Sales.DocumentNumber"]);
            b.OpenComponent<SfTextBox>(40);
            // The number can be edited only when the proposed number is already taken; otherwise
            // sale.ProposedNumber is sent unchanged.
            b.AddComponentParameter(41, "Enabled", sale.NumberTaken);
            b.AddComponentParameter(42, "Value", _request.Number);
            b.AddComponentParameter(43, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { _request.Number = value; }));
            b.AddComponentParameter(44, "ValueExpression", (Expression<Func<string>>)(() => _request.Number));
            b.CloseComponent();
            if (sale.NumberTaken)
            {
                b.OpenElement(45, "div");
                b.AddAttribute(46, "class", "app-error");
                b.AddContent(47, L["Ksef.Sales.NumberTaken", sale.InvoiceNumber].Value);
                b.CloseElement();
            }
            b.CloseElement();

            b.CloseElement();
        }

        /// <summary>
        /// Renders the action dropdown for one invoice line. When the action is Product, it also
        /// renders a product picker and a match hint. All callbacks write into the choice instance
        /// held in _choices.
        /// </summary>
        void BuildChoice(RenderTreeBuilder b, KsefSaleLineDto line, KsefSaleLineChoice choice)
        {
            b.OpenComponent<SfDropDownList<KsefSaleLineAction, SelectOption<KsefSaleLineAction>>>(0);
            b.AddComponentParameter(1, "DataSource", (IEnumerable<SelectOption<KsefSaleLineAction>>)_lineActions);
            b.AddComponentParameter(2, "Width", "170px");
            b.AddComponentParameter(3, "Value", choice.Action);
            b.AddComponentParameter(4, "ValueChanged", EventCallback.Factory.Create<KsefSaleLineAction>(this, value => { choice.Action = value; }));
            b.AddComponentParameter(5, "ValueExpression", (Expression<Func<KsefSaleLineAction>>)(() => choice.Action));
            b.AddComponentParameter(6, "ChildContent", (RenderFragment)(fields =>
            {
                fields.OpenComponent<DropDownListFieldSettings>(0);
                fields.AddComponentParameter(1, "Value", "Value");
                fields.AddComponentParameter(2, "Text", "Text");
                fields.CloseComponent();
            }));
            b.CloseComponent();

            // Only Product needs a product. Other actions skip the picker and are not counted by
            // Undecided, even if a ProductId remains from earlier.
            if (choice.Action != KsefSaleLineAction.Product) return;

            b.OpenComponent<SearchableDropDown<ProductOption>>(7);
            b.AddComponentParameter(8, "Items", (IEnumerable<ProductOption>)_products);
            // The picker takes a non-nullable Guid, so a null ProductId is passed as Guid.Empty. A
            // Guid.Empty coming back is stored as null, which keeps Undecided true.
            b.AddComponentParameter(9, "Value", choice.ProductId ?? Guid.Empty);
            b.AddComponentParameter(10, "ValueChanged", EventCallback.Factory.Create<Guid>(this, id => { choice.ProductId = id == Guid.Empty ? null : id; }));
            // Filtering uses ProductOption.Matches, which checks a label fragment or an exact
            // barcode.
            b.AddComponentParameter(11, "Matches", (Func<ProductOption, string, bool>)ProductOption.Matches);
            b.AddComponentParameter(12, "Width", "260px");
            b.CloseComponent();

            // There are four outcomes. A name match with no product chosen shows the button. A
            // match kind other than None with the matched product still chosen shows the match
            // kind. No product at all shows the "none" message. Any other product the user picked
            // shows no hint.
            if (line.Match == KsefSaleMatch.Name && choice.ProductId is null)
            {
                // Dopasowanie po nazwie nie jest przyjmowane samo — użytkownik może je zastosować przyciskiem.
                b.OpenComponent<SfButton>(13);
                b.AddComponentParameter(14, "CssClass", "e-small e-flat");
                // Copies the product matched by name into the choice. On the next render the
                // button is replaced by the match-kind label.
                b.AddComponentParameter(15, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { choice.ProductId = line.ProductId; }));
                b.AddComponentParameter(16, "ChildContent", (RenderFragment)(content =>
                {
                    content.AddContent(0, L["Ksef.Sales.Match.Name"].Value);
                    content.AddContent(1, ": ");
                    content.AddContent(2, line.ProductName);
                }));
                b.CloseComponent();
            }
            else if (line.Match != KsefSaleMatch.None && choice.ProductId == line.ProductId)
            {
                b.OpenElement(17, "span");
                b.AddAttribute(18, "class", "app-message");
                b.AddContent(19, L["Ksef.Sales.Match." + line.Match].Value);
                b.CloseElement();
            }
            else if (choice.ProductId is null)
            {
                b.OpenElement(20, "span");
                b.AddAttribute(21, "class", "app-message");
                b.AddContent(22, L["Ksef.Sales.Match.None"].Value);
                b.CloseElement();
            }
        }

        /// <summary>
        /// The import button appears only for importable invoices and is disabled while a request
        /// runs or while any Product line still lacks a product. The second button always just
        /// hides the dialog.
        /// </summary>
        void BuildFooter(RenderTreeBuilder b)
        {
            if (CanImport)
            {
                b.OpenComponent<SfButton>(0);
                b.AddComponentParameter(1, "CssClass", "e-primary");
                b.AddComponentParameter(2, "Disabled", _busy || Undecided);
                b.AddComponentParameter(3, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ImportAsync));
                b.AddComponentParameter(4, "ChildContent", (RenderFragment)(content => content.AddContent(0, L["Ksef.Sales.Import"].Value)));
                b.CloseComponent();
            }
            b.OpenComponent<SfButton>(5);
            // Closing only hides the dialog; _sale, _request and _choices stay until the next
            // OpenAsync replaces them.
            b.AddComponentParameter(6, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _open = false; }));
            b.AddComponentParameter(7, "ChildContent", (RenderFragment)(content => content.AddContent(0, L[CanImport ? "Common.Cancel" : "Common.Close"].Value)));
            b.CloseComponent();
        }

        /// <summary>
        /// Each helper wraps its markup in a region, so callers pass one sequence number and the
        /// inner numbers restart at 0. This one writes the label span and then the caller's value
        /// fragment.
        /// </summary>
        static void SummaryItem(RenderTreeBuilder b, int sequence, string label, RenderFragment value)
        {
            b.OpenRegion(sequence);
            b.OpenElement(0, "div");
            b.OpenElement(1, "span");
            b.AddAttribute(2, "class", "app-label");
            b.AddContent(3, label);
            b.CloseElement();
            b.AddContent(4, value);
            b.CloseElement();
            b.CloseRegion();
        }

        static void FieldLabel(RenderTreeBuilder b, int sequence, string text)
        {
            b.OpenRegion(sequence);
            b.OpenElement(0, "label");
            b.AddAttribute(1, "class", "app-label");
            b.AddContent(2, text);
            b.CloseElement();
            b.CloseRegion();
        }

        /// <summary>
        /// Header and number cells use the app-number class, so the numeric columns share one
        /// alignment style.
        /// </summary>
        static void HeaderCell(RenderTreeBuilder b, int sequence, string text)
        {
            b.OpenRegion(sequence);
            b.OpenElement(0, "th");
            b.AddAttribute(1, "class", "app-number");
            b.AddContent(2, text);
            b.CloseElement();
            b.CloseRegion();
        }

        static void NumberCell(RenderTreeBuilder b, int sequence, string text)
        {
            b.OpenRegion(sequence);
            b.OpenElement(0, "td");
            b.AddAttribute(1, "class", "app-number");
            b.AddContent(2, text);
            b.CloseElement();
            b.CloseRegion();
        }

        /// <summary>
        /// The order of steps matters. The detail is loaded first, then the option lists, request
        /// and choices are rebuilt, customers and products are loaded only when the invoice is
        /// importable, and only then is the dialog opened, so the first render shows a complete
        /// form.
        /// </summary>
        public async Task OpenAsync(Guid id)
        {
            KsefSaleDetailDto? sale = null;
            // When RunAsync reports failure, the method returns before any field is changed, so an
            // earlier invoice's state is kept.
            if (!await RunAsync(async () => sale = await Api.GetAsync<KsefSaleDetailDto>($"api/ksef/sales/{id}"), "Ksef.Sales.Operation.Reading"))
                return;
            if (sale is null) return;
            _sale = sale;
            // Przy blokadzie rozliczenia dostępny jest tylko tryb pełny.
            _modes = EnumOptions<KsefSaleMode>().Where(m => m.Value == KsefSaleMode.History || sale.SettledBlock is null).ToList();
            _lineActions = Enum.GetValues<KsefSaleLineAction>()
            .Select(a => new SelectOption<KsefSaleLineAction>(a, L["Ksef.Sales.Action." + a]))
            .ToList();
            // Items starts as Text so that ShowProducts is false when the invoice cannot be
            // imported. For importable invoices, ItemsChangedAsync below sets the invoice's
            // default and loads products if needed.
            _request = new KsefSaleImportRequest
            {
                Mode = sale.SettledBlock is null ? sale.DefaultMode : KsefSaleMode.History,
                Items = KsefSaleItems.Text,
                Number = sale.ProposedNumber,
                CustomerId = sale.CustomerId
            };
            // Pozycje z faktury czekają na decyzję — domyślnie przyjmowany jest dopasowany produkt,
            // chyba że dopasowania brak albo jest tylko po nazwie.
            _choices = sale.Lines.Where(l => l.FromInvoice).ToDictionary(l => l.Index, l => new KsefSaleLineChoice
            {
                Index = l.Index,
                Action = KsefSaleLineAction.Product,
                ProductId = l.Match is KsefSaleMatch.None or KsefSaleMatch.Name ? null : l.ProductId
            });
            // Loading customers and products is skipped for invoices that cannot be imported,
            // because the form and the product column are not shown for them.
            if (CanImport)
            {
                // The result of TryAsync is not checked, so the dialog still opens when the
                // customer list could not be read.
                await TryAsync(async () =>
                {
                    var customers = await Api.GetAsync<List<CustomerDto>>("api/sales/customers");
                    _customers = customers.Where(c => c.IsActive).ToList();
                }, null);
                // Switches Items from the initial Text to the invoice's DefaultItems and loads
                // products when that default is Products.
                await ItemsChangedAsync(sale.DefaultItems);
            }
            _open = true;
            // Needed because the host calls this method, not an event of this component, so no
            // re-render would follow on its own.
            StateHasChanged();
        }

        /// <summary>
        /// Items is set before the load, so the selection is kept even if loading products fails.
        /// The catalog is fetched at most once while _products holds entries.
        /// </summary>
        async Task ItemsChangedAsync(KsefSaleItems items)
        {
            _request.Items = items;
            if (items == KsefSaleItems.Products && _products.Count == 0)
                await TryAsync(async () =>
                {
                    var products = await Api.GetAsync<List<ProductLookup>>("api/catalog/products");
                    // Each label reads "Code – Name". Null barcodes become an empty list, so
                    // Matches can call Contains without a null check.
                    _products = products.Where(p => p.IsActive)
                    .Select(p => new ProductOption(p.Id, p.Code + " – " + p.Name, p.Barcodes ?? []))
                    .ToList();
                }, null);
        }

        async Task ImportAsync()
        {
            _busy = true;
            try
            {
                // Lines are sent only for the Products item source, and they include every invoice
                // line's choice, whatever its action. Text mode sends an empty list.
                _request.Lines = _request.Items == KsefSaleItems.Products ? _choices.Values.ToList() : [];
                KsefSaleImportedDto? imported = null;
                // Success needs both a true result from TryAsync and a non-null response;
                // otherwise the dialog stays open with the entered data. _sale is non-null here
                // because the import button exists only when CanImport holds.
                if (await TryAsync(async () => imported = await Api.PostAsync<KsefSaleImportedDto>($"api/ksef/sales/{_sale!.Id}/import", _request), null) && imported is not null)
                {
                    _open = false;
                    Notifier.Success(L["Ksef.Sales.Imported", imported.DocumentNumber]);
                    await OnImported.InvokeAsync();
                }
            } finally { _busy = false; }
        }
        /// <summary>
        /// Tłumaczy komunikat serwera „kod:szczegół" na zasób i18n „Error.kod" ze szczegółem jako argumentem.
        /// Brak zasobu daje komunikat bez zmian.
        /// </summary>
        public static string Describe(IStringLocalizer localizer, string message)
        {
            // Only the first colon splits the message. "a:b:c" gives code "a" and argument "b:c";
            // a message with no colon is used whole as the code, with an empty argument.
            var colon = message.IndexOf(':');
            var code = colon < 0 ? message : message[..colon];
            var localized = localizer["Error." + code, colon < 0 ? "" : message[(colon + 1)..]];
            return localized.ResourceNotFound ? message : localized.Value;
        }

        /// <summary>Pozycja listy produktów do wyboru przy pozycji faktury.</summary>
        sealed record ProductOption(Guid Id, string Label, IReadOnlyList<string> Barcodes)
        {
            /// <summary>Dopasowuje produkt po fragmencie opisu (kod, nazwa) albo po pełnym kodzie kreskowym.</summary>
            public static bool Matches(ProductOption option, string text)
            => option.Label.Contains(text, StringComparison.CurrentCultureIgnoreCase)
            || option.Barcodes.Contains(text, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>Produkt z katalogu, jak zwraca go serwer.</summary>
        sealed record ProductLookup(Guid Id, string Code, string Name, bool IsActive, IReadOnlyList<string>? Barcodes = null);
    }
}
