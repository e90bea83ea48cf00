/*
 * Runs a modal product picker that serves requests raised by the injected ProductPicker service.
 * Each request resets the picker state and opens the dialog, which shows a category tree, a
 * debounced search box, a configurable product grid and a side panel listing the chosen rows with
 * optional quantities. The category, search text and request options are folded into one
 * ListFilter that the grid applies, and the grid and the side panel share a single ListSelection.
 * Confirm, Cancel, closing the dialog or disposing the component each end the request through
 * Picker.Complete, passing either a ProductPick or null.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.CompilerServices;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Syncfusion.Blazor.Buttons;
using Syncfusion.Blazor.Inputs;
using Syncfusion.Blazor.Popups;
using System.Globalization;
using PrileNix.Catalog.Client.Components;
using PrileNix.Catalog.Contracts;
using PrileNix.Contracts.Client;
using PrileNix.Contracts.Client.Lists;
using PrileNix.Contracts.Dictionaries;
using PrileNix.Contracts.Forms;
using PrileNix.Contracts.Lists;

namespace PrileNix.Catalog.Client.Picker;

/// <summary>
/// L, Api, TryAsync and Dispose(bool) are not declared here, so they come from PluginComponentBase.
/// </summary>
public class ProductPickerHost : PluginComponentBase
{
    /// <summary>
    /// The picker is the source of Requested events and receives every result through Complete.
    /// </summary>
    [Inject] private ProductPicker Picker { get; set; } = default!;

    /// <summary>
    /// Stays null until the first request arrives, and while it is null the dialog content renders
    /// nothing.
    /// </summary>
    private ProductPickerOptions? _options;
    /// <summary>
    /// A new instance is created for each request, and OnRequested moves the Changed handler onto
    /// it.
    /// </summary>
    private ListSelection _selection = new();
    /// <summary>
    /// Holds quantities keyed by product id. A missing entry reads as 1 through QuantityOf.
    /// </summary>
    private readonly Dictionary<Guid, decimal> _quantities = [];
    /// <summary>
    /// Holds the grid reference captured during rendering. It is null until the grid has rendered,
    /// which SelectAllAsync checks before using it.
    /// </summary>
    private ConfigurableGrid? _grid;
    /// <summary>
    /// Ensures that categories and units are fetched only on the first request.
    /// </summary>
    private bool _categoriesLoaded;
    private IReadOnlyList<RibbonAction> _ribbon = [];
    private List<CategoryDto> _categories = [];
    /// <summary>
    /// A null value means all categories are shown, so Filter adds no category condition.
    /// </summary>
    private Guid? _categoryId;
    private Dictionary<string, FormOptionDto> _units = new();
    /// <summary>
    /// Holds the trimmed search text. It is updated only after the SearchAsync debounce has
    /// settled.
    /// </summary>
    private string _search = "";
    /// <summary>
    /// Holds the combined filter passed to the grid. It is null when there are no conditions.
    /// </summary>
    private ListFilter? _filter;
    /// <summary>
    /// Confirm passes true for the ProductPick flag only when this equals "add". Each request
    /// resets it to "skip".
    /// </summary>
    private string _existing = "skip";
    /// <summary>
    /// Holds the status text shown in the chosen panel. The select-all limit sets it, and Clear and
    /// each new request clear it.
    /// </summary>
    private string? _notice;
    /// <summary>
    /// _completed records that Finish has already run, so VisibleChangedAsync does not report a
    /// second, null result when the dialog closes.
    /// </summary>
    private bool _open, _completed;
    /// <summary>
    /// Increases by one on each request. It is used as the key of the search box and the grid, so
    /// the framework discards and rebuilds both, dropping any typed text and grid state left from
    /// the previous request.
    /// </summary>
    private int _generation;
    private CancellationTokenSource? _typing;

    /// <summary>
    /// Names the extra columns the grid must load. The chosen panel and Confirm read Code, Name and
    /// UnitCode from each row.
    /// </summary>
    private static readonly IReadOnlyList<string> ExtraPaths = ["Code", "Name", "UnitCode"];

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<SfDialog>(0);
        __builder.AddComponentParameter(1, "IsModal", (object)RuntimeHelpers.TypeCheck<bool>(true));
        __builder.AddComponentParameter(2, "Width", (object)"1240px");
        __builder.AddComponentParameter(3, "Height", (object)"88vh");
        __builder.AddComponentParameter(4, "ShowCloseIcon", (object)RuntimeHelpers.TypeCheck<bool>(true));
        __builder.AddComponentParameter(5, "AllowDragging", (object)RuntimeHelpers.TypeCheck<bool>(true));
        __builder.AddComponentParameter(6, "EnableResize", (object)RuntimeHelpers.TypeCheck<bool>(true));
        __builder.AddComponentParameter(7, "CssClass", (object)"app-picker-dialog");
        __builder.AddComponentParameter(8, "Visible", (object)RuntimeHelpers.TypeCheck<bool>(_open));
        // Two-way binding on Visible: when the dialog is closed from its own close icon,
        // SetOpenAsync receives false.
        __builder.AddComponentParameter(9, "VisibleChanged", (object)RuntimeHelpers.TypeCheck<EventCallback<bool>>(EventCallback.Factory.Create<bool>((object)this, RuntimeHelpers.CreateInferredEventCallback<bool>((object)this, RuntimeHelpers.CreateInferredBindSetter<bool>(new Func<bool, Task>(this.SetOpenAsync), _open), _open))));
        __builder.AddAttribute(10, "ChildContent", (RenderFragment)(__builder2 =>
        {
            __builder2.OpenComponent<DialogTemplates>(11);
            __builder2.AddAttribute(12, "Header", (RenderFragment)(__builder3 => __builder3.AddContent(13, (string)this.L[(string)"Catalog.Picker.Title"])));
            __builder2.AddAttribute(14, "Content", (RenderFragment)(__builder4 =>
            {
                // Before the first request the content area stays empty, which also keeps _options
                // from being read while null.
                if (this._options == null)
                    return;
                __builder4.OpenElement(15, "div");
                __builder4.AddAttribute(16, "class", "app-picker");
                __builder4.OpenElement(17, "nav");
                __builder4.AddAttribute(18, "class", "app-picker-tree");
                __builder4.OpenComponent<CategoryTree>(19);
                __builder4.AddComponentParameter(20, "Categories", (object)RuntimeHelpers.TypeCheck<IReadOnlyList<CategoryDto>>((IReadOnlyList<CategoryDto>)this._categories));
                __builder4.AddComponentParameter(21, "SelectedId", (object)RuntimeHelpers.TypeCheck<Guid?>(this._categoryId));
                // The tree's selection goes to SelectCategory, which rebuilds _filter. The event
                // callback then re-renders the host.
                __builder4.AddComponentParameter(22, "SelectedIdChanged", (object)RuntimeHelpers.TypeCheck<EventCallback<Guid?>>(EventCallback.Factory.Create<Guid?>((object)this, new Action<Guid?>(this.SelectCategory))));
                __builder4.AddComponentParameter(23, "AllLabelKey", (object)"Catalog.Products.AllCategories");
                __builder4.CloseComponent();
                __builder4.CloseElement();
                __builder4.AddMarkupContent(24, "\n                    ");
                __builder4.OpenElement(25, "div");
                __builder4.AddAttribute(26, "class", "app-picker-main");
                __builder4.OpenComponent<SfTextBox>(27);
                __builder4.AddComponentParameter(28, "Value", (object)RuntimeHelpers.TypeCheck<string>(this._search));
                // Keystrokes (Input) and committed or cleared values (ValueChange) both go through
                // the same debounce in SearchAsync.
                __builder4.AddComponentParameter(29, "Input", (object)RuntimeHelpers.TypeCheck<EventCallback<InputEventArgs>>(EventCallback.Factory.Create<InputEventArgs>((object)this, (Func<InputEventArgs, Task>)(args => this.SearchAsync(args.Value)))));
                __builder4.AddComponentParameter(30, "ShowClearButton", (object)RuntimeHelpers.TypeCheck<bool>(true));
                __builder4.AddComponentParameter(31, "ValueChange", (object)RuntimeHelpers.TypeCheck<EventCallback<ChangedEventArgs>>(EventCallback.Factory.Create<ChangedEventArgs>((object)this, (Func<ChangedEventArgs, Task>)(args => this.SearchAsync(args.Value)))));
                __builder4.AddComponentParameter(32, "Placeholder", (object)RuntimeHelpers.TypeCheck<string>((string)this.L[(string)"Catalog.Picker.Search"]));
                // Because the key includes _generation, each new request creates a fresh, empty
                // text box.
                __builder4.SetKey((object)string.Format("search{0}", (object)this._generation));
                __builder4.CloseComponent();
                __builder4.AddMarkupContent(33, "\n                        ");
                __builder4.OpenComponent<ConfigurableGrid>(34);
                __builder4.AddComponentParameter(35, "ListKey", (object)RuntimeHelpers.TypeCheck<string>("catalog.products"));
                __builder4.AddComponentParameter(36, "FixedFilter", (object)RuntimeHelpers.TypeCheck<ListFilter?>(this._filter));
                // The grid and this panel share one selection object. Its Changed event drives the
                // re-render through OnSelectionChanged.
                __builder4.AddComponentParameter(37, "Selection", (object)RuntimeHelpers.TypeCheck<ListSelection>(this._selection));
                __builder4.AddComponentParameter(38, "ExtraPaths", (object)RuntimeHelpers.TypeCheck<IReadOnlyList<string>>(ProductPickerHost.ExtraPaths));
                __builder4.AddComponentParameter(39, "RibbonActions", (object)RuntimeHelpers.TypeCheck<IReadOnlyList<RibbonAction>>(this._ribbon));
                // Keyed by _generation so that paging, sorting and scroll state are not carried
                // over between requests.
                __builder4.SetKey((object)this._generation);
                __builder4.AddComponentReferenceCapture(40, (Action<object>)(__value => this._grid = (ConfigurableGrid)__value));
                __builder4.CloseComponent();
                __builder4.CloseElement();
                __builder4.AddMarkupContent(41, "\n                    ");
                __builder4.OpenElement(42, "aside");
                __builder4.AddAttribute(43, "class", "app-picker-chosen");
                __builder4.OpenElement(44, "h3");
                __builder4.AddContent(45, (string)this.L[(string)"Catalog.Picker.Chosen", new object[1]
                {
          (object) this._selection.Count
                }]);
                __builder4.CloseElement();
                string? notice = this._notice;
                if (notice != null)
                {
                    __builder4.OpenElement(46, "p");
                    __builder4.AddAttribute(47, "class", "app-message");
                    __builder4.AddAttribute(48, "role", "status");
                    __builder4.AddContent(49, notice);
                    __builder4.CloseElement();
                }
                // With nothing chosen, the panel shows a hint, and the footer's Add button is
                // disabled.
                if (this._selection.Count == 0)
                {
                    __builder4.OpenElement(50, "p");
                    __builder4.AddAttribute(51, "class", "app-message");
                    __builder4.AddContent(52, (string)this.L[(string)"Catalog.Picker.NoneChosen"]);
                    __builder4.CloseElement();
                }
                else
                {
                    __builder4.OpenElement(53, "ul");
                    __builder4.AddAttribute(54, "class", "app-picker-list");
                    foreach (ListRow row in this._selection.Rows)
                    {
                        // The id is copied per iteration so that each quantity and remove lambda
                        // acts on its own row.
                        Guid id = row.Id;
                        __builder4.OpenElement(55, "li");
                        __builder4.OpenElement(56, "div");
                        __builder4.AddAttribute(57, "class", "app-picker-name");
                        __builder4.OpenElement(58, "strong");
                        __builder4.AddContent(59, row.Text("Code"));
                        __builder4.CloseElement();
                        __builder4.AddContent(60, " ");
                        __builder4.AddContent(61, row.Text("Name"));
                        // Ids passed in options.Existing are marked with a badge. This only
                        // changes the display and does not affect what Confirm returns.
                        if (this._options.Existing.Contains(id))
                        {
                            __builder4.OpenElement(62, "span");
                            __builder4.AddAttribute(63, "class", "app-badge");
                            __builder4.AddAttribute(64, "title", (object)(string)this.L[(string)"Catalog.Picker.ExistingHint"]);
                            __builder4.AddContent(65, (string)this.L[(string)"Catalog.Picker.Existing"]);
                            __builder4.CloseElement();
                        }
                        __builder4.CloseElement();
                        if (this._options.WithQuantity)
                        {
                            __builder4.OpenComponent<SfNumericTextBox<decimal>>(66);
                            // Shows the stored quantity, or 1 when none is stored. Edits are
                            // written straight into _quantities. Min is 0, and a row left at 0 is
                            // dropped by Confirm.
                            __builder4.AddComponentParameter(67, "Value", (object)RuntimeHelpers.TypeCheck<decimal>(this.QuantityOf(id)));
                            __builder4.AddComponentParameter(68, "ValueChanged", (object)RuntimeHelpers.TypeCheck<EventCallback<decimal>>(EventCallback.Factory.Create<decimal>((object)this, (Action<decimal>)(value => this._quantities[id] = value))));
                            __builder4.AddComponentParameter(69, "Min", (object)RuntimeHelpers.TypeCheck<decimal>(0.0M));
                            __builder4.AddComponentParameter(70, "Format", (object)"0.####");
                            __builder4.AddComponentParameter(71, "ShowSpinButton", (object)RuntimeHelpers.TypeCheck<bool>(false));
                            __builder4.AddComponentParameter(72, "Width", (object)"90px");
                            __builder4.AddComponentParameter(73, "aria-label", (object)this.L[(string)"Common.Quantity"]);
                            __builder4.CloseComponent();
                            __builder4.AddMarkupContent(74, "\n                                            ");
                            __builder4.OpenElement(75, "span");
                            __builder4.AddAttribute(76, "class", "app-picker-unit");
                            // Shows the localized unit label. UnitName falls back to the raw code.
                            __builder4.AddContent(77, this.UnitName(row.Text("UnitCode")));
                            __builder4.CloseElement();
                        }
                        __builder4.OpenComponent<SfButton>(78);
                        __builder4.AddComponentParameter(79, "CssClass", (object)"e-small e-flat");
                        __builder4.AddComponentParameter(80, "IconCss", (object)"e-icons e-close");
                        __builder4.AddComponentParameter(81, "type", (object)"button");
                        __builder4.AddComponentParameter(82, "title", (object)this.L[(string)"Common.Delete"]);
                        // Removing a row does not delete its _quantities entry, so if the row is
                        // chosen again it reappears with its earlier quantity.
                        __builder4.AddComponentParameter(83, "OnClick", (object)RuntimeHelpers.TypeCheck<EventCallback<MouseEventArgs>>(EventCallback.Factory.Create<MouseEventArgs>((object)this, (Action)(() => this._selection.Remove(id)))));
                        __builder4.CloseComponent();
                        __builder4.CloseElement();
                    }
                    __builder4.CloseElement();
                    __builder4.AddMarkupContent(84, "\n                            ");
                    __builder4.OpenComponent<SfButton>(85);
                    __builder4.AddComponentParameter(86, "CssClass", (object)"e-small e-flat");
                    __builder4.AddComponentParameter(87, "type", (object)"button");
                    // Clear empties the selection and the quantities together.
                    __builder4.AddComponentParameter(88, "OnClick", (object)RuntimeHelpers.TypeCheck<EventCallback<MouseEventArgs>>(EventCallback.Factory.Create<MouseEventArgs>((object)this, new Action(this.Clear))));
                    __builder4.AddAttribute(89, "ChildContent", (RenderFragment)(__builder4a => __builder4a.AddContent(90, (string)this.L[(string)"Catalog.Picker.Clear"])));
                    __builder4.CloseComponent();
                }
                __builder4.CloseElement();
                __builder4.CloseElement();
            }));
            __builder2.AddAttribute(91, "FooterTemplate", (RenderFragment)(__builder4 =>
            {
                __builder4.OpenComponent<SfButton>(92);
                __builder4.AddComponentParameter(93, "IsPrimary", (object)RuntimeHelpers.TypeCheck<bool>(true));
                __builder4.AddComponentParameter(94, "CssClass", (object)"e-small");
                __builder4.AddComponentParameter(95, "type", (object)"button");
                // The primary button is disabled while nothing is chosen. Confirm repeats the same
                // check.
                __builder4.AddComponentParameter(96, "Disabled", (object)(this._selection.Count == 0));
                __builder4.AddComponentParameter(97, "OnClick", (object)RuntimeHelpers.TypeCheck<EventCallback<MouseEventArgs>>(EventCallback.Factory.Create<MouseEventArgs>((object)this, new Action(this.Confirm))));
                __builder4.AddAttribute(98, "ChildContent", (RenderFragment)(__builder5 => __builder5.AddContent(117, (string)this.L[(string)"Catalog.Picker.Add", new object[1]
                {
            (object) this._selection.Count
                }])));
                __builder4.CloseComponent();
                __builder4.AddMarkupContent(100, "\n                    ");
                __builder4.OpenComponent<SfButton>(101);
                __builder4.AddComponentParameter(102, "CssClass", (object)"e-small e-flat");
                __builder4.AddComponentParameter(103, "type", (object)"button");
                __builder4.AddComponentParameter(104, "OnClick", (object)RuntimeHelpers.TypeCheck<EventCallback<MouseEventArgs>>(EventCallback.Factory.Create<MouseEventArgs>((object)this, new Action(this.Cancel))));
                __builder4.AddAttribute(105, "ChildContent", (RenderFragment)(__builder5 => __builder5.AddContent(123, (string)this.L[(string)"Common.Cancel"])));
                __builder4.CloseComponent();
            }));
            __builder2.CloseComponent();
        }));
        __builder.CloseComponent();
    }

    /// <summary>
    /// The new visibility is stored first, so VisibleChangedAsync sees the closed state.
    /// </summary>
    private Task SetOpenAsync(bool value)
    {
        this._open = value;
        return RuntimeHelpers.InvokeAsynchronousDelegate(new Func<Task>(this.VisibleChangedAsync));
    }

    protected override void OnInitialized()
    {
        base.OnInitialized();
        // Subscribes to picker requests. Dispose removes this subscription.
        this.Picker.Requested += new Action<ProductPickerOptions>(this.OnRequested);
        // Adds grid ribbon buttons: one selects all rows matching the current filter, up to the
        // limit, and one empties the selection.
        this._ribbon = [new RibbonAction()
    {
      Key = "catalog.picker.all",
      LabelKey = "Catalog.Picker.SelectAll",
      Icon = "e-icons e-check-box",
      Group = "process",
      Order = 10,
      Run = new Func<Task>(this.SelectAllAsync)
    }, new RibbonAction()
    {
      Key = "catalog.picker.none",
      LabelKey = "Catalog.Picker.Clear",
      Icon = "e-icons e-close",
      Group = "process",
      Order = 20,
      Run = (Func<Task>) (() =>
      {
        this.Clear();
        return Task.CompletedTask;
      })
    }];
    }

    /// <summary>
    /// The request may be raised outside the renderer's context, so all the work is marshalled
    /// through InvokeAsync. The handler is detached from the old selection before it is replaced,
    /// so the old object can no longer trigger renders. _options and _generation are set before
    /// Filter runs because Filter reads _options. The first StateHasChanged opens the dialog before
    /// any loading is awaited.
    /// </summary>
    private void OnRequested(ProductPickerOptions options) => this.InvokeAsync(async () =>
    {
      this._selection.Changed -= new Action(this.OnSelectionChanged);
      this._selection = new ListSelection();
      this._selection.Changed += new Action(this.OnSelectionChanged);
      this._quantities.Clear();
      this._options = options;
      this._categoryId = new Guid?();
      this._search = "";
      this._existing = "skip";
      this._notice = (string?) null;
      this._completed = false;
      ++this._generation;
      this._filter = this.Filter();
      this._open = true;
      this.StateHasChanged();
      // Only the first request fetches categories and units. Later requests reuse the lists
      // already loaded.
      if (!this._categoriesLoaded)
      {
        await this.TryAsync((Func<Task>) (async () =>
        {
          this._categories = await this.Api.GetAsync<List<CategoryDto>>("api/catalog/categories", new CancellationToken());
          // Units are keyed by Value, ignoring case, so "KG" and "kg" resolve to the same entry.
          // ToDictionary throws if two values differ only in case.
          this._units = ((IEnumerable<FormOptionDto>) await this.Api.GetAsync<List<FormOptionDto>>(DictionaryNames.OptionsEndpoint("units"), new CancellationToken())).ToDictionary<FormOptionDto, string>((Func<FormOptionDto, string>) (u => u.Value), (IEqualityComparer<string>) StringComparer.OrdinalIgnoreCase);
        }), (string?) null);
        this._categoriesLoaded = true;
        this.StateHasChanged();
      }
    });

    /// <summary>
    /// Changed can fire from grid code outside the render context, so the re-render is marshalled
    /// through InvokeAsync.
    /// </summary>
    private void OnSelectionChanged() => this.InvokeAsync(new Action(this.StateHasChanged));

    /// <summary>
    /// Example: for code "kg" with an English UI, it returns Labels["en"] if present, then
    /// Labels["pl"], then "kg". A null code returns null, and a code missing from _units returns
    /// unchanged.
    /// </summary>
    private string? UnitName(string? code)
    {
        FormOptionDto? formOptionDto;
        IReadOnlyDictionary<string, string>? labels;
        if (code == null || !this._units.TryGetValue(code, out formOptionDto))
            return code;
        labels = formOptionDto.Labels;
        if (labels == null)
            return code;
        return labels.GetValueOrDefault(CultureInfo.CurrentUICulture.TwoLetterISOLanguageName) ?? labels.GetValueOrDefault("pl") ?? code;
    }

    /// <summary>
    /// Returns 1 for rows whose quantity has never been edited.
    /// </summary>
    private decimal QuantityOf(Guid id) => this._quantities.TryGetValue(id, out decimal num) ? num : 1M;

    private void SelectCategory(Guid? id)
    {
      this._categoryId = id;
      this._filter = this.Filter();
    }

    /// <summary>
    /// Debounces the search box: each call cancels the one still waiting, so only the last call
    /// within 350 ms goes on. For example, when "a" and then "b" arrive 100 ms apart, the wait for
    /// "a" is cancelled and 350 ms after "b" the search becomes "ab".
    /// </summary>
    private async Task SearchAsync(string? text)
    {
      CancellationTokenSource? typing = this._typing;
      if (typing != null)
      {
        // Cancelling makes the earlier call's Task.Delay throw TaskCanceledException, which that
        // call catches before returning.
        typing.Cancel();
        typing.Dispose();
      }
      CancellationTokenSource cts = this._typing = new CancellationTokenSource();
      try
      {
        await Task.Delay(350, cts.Token);
      }
      catch (TaskCanceledException)
      {
        return;
      }
      // Null becomes an empty string. If the trimmed text equals the current search, nothing is
      // rebuilt or re-rendered.
      string str = text?.Trim() ?? "";
      if (!(str != this._search))
        return;
      this._search = str;
      this._filter = this.Filter();
      this.StateHasChanged();
    }

    /// <summary>
    /// Joins the active conditions with "and". For example, a chosen category, IncludeInactive
    /// false, GoodsOnly true and search "ab" give AND(InCategory, IsActive=true, Kind=Goods,
    /// OR(Code, Name or Barcodes contains "ab")). With no conditions it returns null.
    /// </summary>
    private ListFilter? Filter()
    {
        List<ListFilter> filterList = new List<ListFilter>();
        Guid id;
        Guid? categoryId = this._categoryId;
        if (categoryId.HasValue)
        {
            id = categoryId.GetValueOrDefault();
            filterList.Add(CatalogLists.InCategory(id));
        }
        ProductPickerOptions? options = this._options;
        if (options != null && !options.IncludeInactive)
            filterList.Add(new ListFilter()
            {
                Path = "IsActive", 
                Operator = "equal", 
                Value = "true"
            });
        options = this._options;
        if (options != null && options.GoodsOnly)
            filterList.Add(new ListFilter()
            {
                Path = "Kind",
                Operator = "equal",
                Value = "Goods"
            });
        // A single search term is matched against code, name and barcodes, and any one of them is
        // enough.
        if (this._search.Length > 0)
            filterList.Add(new ListFilter()
            {
                Logic = "or",
                Children = 
                [
                    new ListFilter()
                    {
                        Path = "Code", 
                        Operator = "contains", 
                        Value = this._search
                    }, 
                    new ListFilter()
                    {
                        Path = "Name", 
                        Operator = "contains", 
                        Value = this._search
                    }, 
                    new ListFilter()
                    {
                        Path = "Barcodes", 
                        Operator = "contains",
                        Value = this._search
                    }
                ]
            });
        return filterList.Count != 0 ? new ListFilter()
        {
            Logic = "and", 
            Children = filterList
        } : (ListFilter?) null;
    }

    /// <summary>
    /// Selects the matching rows in the grid, up to the remaining capacity.
    /// </summary>
    private async Task SelectAllAsync()
    {
        if (this._grid == null || this._options == null)
            return;
        // The limit is MaxProducts clamped to between 1 and 500. For example, MaxProducts 100 with
        // 95 chosen leaves 5, and MaxProducts 0 leaves room for 1 product. The notice text shows
        // the raw MaxProducts.
        int num = Math.Clamp(this._options.MaxProducts, 1, 500) - this._selection.Count;
        if (num <= 0)
        {
            this._notice = this.L[(string) "Catalog.Picker.Limit", (object) this._options.MaxProducts].Value;
            this.StateHasChanged();
        }
        else
        {
            long all = await this._grid.SelectAllAsync(num);
            // When the count returned by the grid is larger than the number requested, the limit
            // notice is shown. Otherwise any earlier notice is cleared.
            this._notice = all > (long) num ? this.L[(string) "Catalog.Picker.Limit", (object) this._options.MaxProducts].Value : (string?) null;
            this.StateHasChanged();
        }
    }

    /// <summary>
    /// Also clears every stored quantity, so rows chosen again start at 1.
    /// </summary>
    private void Clear()
    {
      this._selection.Clear();
      this._quantities.Clear();
      this._notice = (string?) null;
      this.StateHasChanged();
    }

    /// <summary>
    /// Builds the result in selection order. Missing Code or Name values become empty strings.
    /// Without WithQuantity every quantity is 1. Rows with quantity 0 are dropped, so the list can
    /// be empty even though something was chosen.
    /// </summary>
    private void Confirm()
    {
        ProductPickerOptions? options = this._options;
        if (options == null || this._selection.Count == 0)
            return;
        var pickedProductList = (this._selection.Rows.Select<ListRow, PickedProduct>((Func<ListRow, PickedProduct>) (row => new PickedProduct(row.Id, row.Text("Code") ?? "", row.Text("Name") ?? "", options.WithQuantity ? this.QuantityOf(row.Id) : 1M))).Where<PickedProduct>((Func<PickedProduct, bool>) (p => p.Quantity > 0.0M))).ToList<PickedProduct>();
        // The second argument is true only when _existing equals "add".
        this.Finish(new ProductPick((IReadOnlyList<PickedProduct>) pickedProductList, this._existing == "add"));
    }

    /// <summary>
    /// Cancelling reports null, the same result as closing the dialog.
    /// </summary>
    private void Cancel() => this.Finish((ProductPick?) null);

    /// <summary>
    /// _completed is set before Complete, so a VisibleChanged raised while the dialog closes does
    /// not report a second result.
    /// </summary>
    private void Finish(ProductPick? pick)
  {
    this._completed = true;
    this._open = false;
    this.Picker.Complete(pick);
  }

    /// <summary>
    /// Handles a close coming from the dialog itself, such as its close icon. If no result has been
    /// reported yet, null is reported.
    /// </summary>
    private Task VisibleChangedAsync()
    {
        if (!this._open && !this._completed)
            this.Finish((ProductPick?) null);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Unsubscribes from the picker and the selection and stops any pending debounce.
    /// Complete(null) is called even when a result was already reported.
    /// </summary>
    protected override void Dispose(bool disposing)
  {
    if (disposing)
    {
      this.Picker.Requested -= new Action<ProductPickerOptions>(this.OnRequested);
      this._selection.Changed -= new Action(this.OnSelectionChanged);
      this._typing?.Cancel();
      this._typing?.Dispose();
      this.Picker.Complete((ProductPick?) null);
    }
    base.Dispose(disposing);
  }
}
