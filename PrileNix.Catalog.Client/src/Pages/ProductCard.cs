/*
 * Shows one catalog product by its route Id as a read-only card and, for users with the manage
 * permission, lets them copy it and manage its image gallery. Each time parameters are set, the
 * component checks the manage permission, loads the custom-field definitions, then loads the
 * product detail into _product. Every image action (upload, alt text, reorder, delete) calls the
 * API and then reloads the whole product through LoadAsync, so the gallery always shows the order
 * and data the server returns. Rendering branches on _product: null shows a loading message,
 * otherwise the summary, categories, barcodes, extension slot, gallery, descriptions and
 * translations.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using PrileNix.Contracts.Client;
using PrileNix.Contracts.Client.Forms;
using PrileNix.Contracts.Client.Lists;
using PrileNix.Contracts.Client.Navigation;
using PrileNix.Contracts.Forms;
using PrileNix.Catalog.Contracts;
using PrileNix.Contracts.Api;
using PrileNix.Contracts.Localization;
using Syncfusion.Blazor.Buttons;
using Syncfusion.Blazor.Inputs;
#pragma warning disable BL0007

namespace PrileNix.Catalog.Client.Pages;

/// <summary>
/// PRODUCT – CARD (catalog.products.view).
/// </summary>
[Authorize(Policy = "Permission:catalog.products.view")]
[Route("/catalog/products/{Id:guid}")]
public class ProductCard : PluginComponentBase
{
    /// <summary>
    /// Bound from the {Id:guid} route segment, so only well-formed GUIDs reach this page; it is
    /// used in every API path and in the copy link.
    /// </summary>
    [Parameter] public Guid Id { get; set; }
    [Inject] private NavigationManager Navigation { get; set; } = null!;
    /// <summary>
    /// Stays null until the first successful load; every render branch and action besides the
    /// header depends on it being set.
    /// </summary>
    private ProductDetailDto? _product;
    /// <summary>
    /// Starts empty so the custom-field loop in the render can run even if the definitions request
    /// fails.
    /// </summary>
    private List<CustomFieldDto> _fields = [];
    /// <summary>
    /// Decides whether the copy button, gallery editing controls and upload control are rendered at
    /// all.
    /// </summary>
    private bool _canManage;

    /// <summary>
    /// Runs on every parameter change, so moving to another product Id re-checks the permission and
    /// reloads both the field definitions and the product.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        // Resolved before any data loads, so the first render with a product already knows whether
        // to show management controls.
        _canManage = await HasPermissionAsync("catalog.products.manage");
        // The definitions are fetched before the product so that the custom-field rows can be
        // built as soon as _product is set.
        await TryAsync(async () => _fields = await Api.GetAsync<List<CustomFieldDto>>(
            "api/custom-fields/catalog.product"));
        await LoadAsync();
    }

    /// <summary>
    /// Shared reload used after each image action; _product is only replaced once GetAsync has
    /// returned, so a failed request leaves the previous value in place.
    /// </summary>
    private Task LoadAsync() => TryAsync(async () =>
        _product = await Api.GetAsync<ProductDetailDto>($"api/catalog/products/{Id}"));

    /// <summary>
    /// True while an upload batch runs; the render disables the file input and swaps its caption to
    /// the loading text.
    /// </summary>
    private bool _uploading;
    /// <summary>
    /// Equals 15,728,640 bytes; used both to reject files up front and as the read limit for the
    /// browser stream.
    /// </summary>
    private const int MaxUploadBytes = 15 * 1024 * 1024;

    /// <summary>
    /// Handles the file input's change event, posting each accepted file on its own request and
    /// reloading the product once at the end.
    /// </summary>
    private async Task UploadAsync(InputFileChangeEventArgs args)
    {
        // Set before the loop and cleared in finally, so the input is re-enabled even if reading a
        // file throws.
        _uploading = true;
        try
        {
            // Only the first 20 picked files are taken; any beyond that are skipped.
            foreach (var file in args.GetMultipleFiles(args.FileCount).Take(20))
            {
                // Checked from the reported size before any bytes are read, so an oversized file
                // costs no transfer; it is reported and the loop moves on to the next file.
                if (file.Size > MaxUploadBytes)
                {
                    // Notifier.Error receives the localized message with 15 passed alongside the
                    // key.
                    Notifier.Error(L["Error.image_invalid", 15]);
                    continue;
                }

                // The whole file is buffered in memory because the request body needs the complete
                // base64 text.
                using var memory = new MemoryStream();
                // Passing MaxUploadBytes as the stream limit keeps the read capped even if the
                // reported size differs from the real one.
                await using (var stream = file.OpenReadStream(MaxUploadBytes))
                    await stream.CopyToAsync(memory);
                // Builds a data URL from the browser-reported content type plus the base64 bytes;
                // base64 grows the payload by about a third, so a 15 MB file becomes roughly 20 MB
                // of text.
                var dataUrl = $"data:{file.ContentType};base64,{Convert.ToBase64String(memory.ToArray())}";

                // Each file is wrapped in its own TryAsync, so one failed post does not stop the
                // remaining files in the batch.
                await TryAsync(() => Api.PostAsync<ProductImageDto>(
                    $"api/catalog/products/{Id}/images", new UploadImageRequest(dataUrl)));
            }
        }
        finally { _uploading = false; }
        // Runs after the finally block, once per batch rather than once per file, so new images
        // appear together.
        await LoadAsync();
    }

    /// <summary>
    /// Wired to the alt-text box's ValueChanged; text may be null or empty and is sent as is.
    /// </summary>
    private async Task SetAltAsync(ProductImageDto image, string? text)
    {
        // TryAsync returns whether the call succeeded and takes "Common.Saved" as a message key;
        // the product is reloaded only on success.
        if (await TryAsync(() => Api.PutAsync(
                $"api/catalog/products/{Id}/images/{image.Id}", new ProductImageAltRequest(text)),
            "Common.Saved"))
            await LoadAsync();
    }

    /// <summary>
    /// Called only from gallery buttons, which exist only when _product is set, hence the
    /// null-forgiving operator.
    /// </summary>
    private async Task MoveAsync(int from, int to)
    {
        // Builds the full new order as a list of image ids and sends it whole, instead of sending
        // a single move.
        var ids = _product!.Images.Select(i => i.Id).ToList();
        var id = ids[from];
        ids.RemoveAt(from);
        // Example: ids [A, B, C] with from 2 and to 0: removing index 2 leaves [A, B], inserting C
        // at 0 gives [C, A, B], and C becomes the main image.
        ids.Insert(to, id);

        // On success the product is reloaded, so the gallery indexes used by the buttons are
        // rebuilt from the server's order.
        if (await TryAsync(() => Api.PutAsync(
            $"api/catalog/products/{Id}/images/order", new ReorderImagesRequest(ids))))
            await LoadAsync();
    }

    /// <summary>
    /// Deletes a single image by its id and reloads on success, reporting with the "Common.Deleted"
    /// key.
    /// </summary>
    private async Task RemoveAsync(ProductImageDto image)
    {
        if (await TryAsync(() => Api.DeleteAsync(
            $"api/catalog/products/{Id}/images/{image.Id}"), "Common.Deleted"))
            await LoadAsync();
    }

    /// <summary>
    /// The sequence numbers passed to the builder are fixed constants; Blazor diffs renders by
    /// them, so each one must stay unique and unchanged for its place in the markup.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<CardHeader>(0);
        // Before the product loads, the header shows the generic entity label; afterwards it shows
        // "Code – Name", for example "P-100 – Chair".
        __builder.AddComponentParameter(1, "Title", (object?)((_product == null ? (string)base.L["Entity.catalog.product"]! : _product.Product.Code + " – " + _product.Product.Name)));
        __builder.AddComponentParameter(2, "FallbackHref", (object?)"catalog/products");
        __builder.AddComponentParameter(3, "FallbackText", (object?)((string)base.L["Catalog.Products"]!));
        // The header's child content holds the copy button, shown only to managers and only once
        // the product exists.
        __builder.AddAttribute(4, "ChildContent", (RenderFragment)((global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder2) => {
            if (this._canManage && (this._product != null))
            {
                __builder2.OpenComponent<global::Syncfusion.Blazor.Buttons.SfButton>(5);
                __builder2.AddComponentParameter(6, "CssClass", (object?)("e-flat"));
                __builder2.AddComponentParameter(7, "IconCss", (object?)("e-icons e-copy"));
                // Opens the new-product page with copyFrom set to this Id, passing the source
                // product through the query string.
                __builder2.AddComponentParameter(8, "OnClick", (object?)(EventCallback.Factory.Create<MouseEventArgs>((object)this, () => this.Navigation.NavigateTo($"catalog/products/new?copyFrom={Id}"))));
                __builder2.AddAttribute(9, "ChildContent", (RenderFragment)((global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder3) => {
                    __builder3.AddContent(10, (string)(base.L["Catalog.Product.Copy"]));
                    ;
                }));
                __builder2.CloseComponent();
            }
            ;
        }));
        __builder.CloseComponent();
        // Pattern match doubles as the null check and gives the loaded detail a local name d for
        // the rest of the render.
        if (this._product is { } d)
        {
            // p holds the core product fields, while d carries detail-only data such as
            // categories, barcodes, images and visibility.
            PrileNix.Catalog.Contracts.ProductDto p = d.Product;
            __builder.OpenElement(11, "div");
            __builder.AddAttribute(12, "class", "app-summary");
            __builder.OpenElement(13, "div");
            __builder.OpenElement(14, "span");
            __builder.AddAttribute(15, "class", "app-label");
            __builder.AddContent(16, (string)(base.L["Common.Code"]));
            __builder.CloseElement();
            __builder.OpenElement(17, "strong");
            __builder.AddContent(18, p.Code);
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(19, "\n        ");
            __builder.OpenElement(20, "div");
            __builder.OpenElement(21, "span");
            __builder.AddAttribute(22, "class", "app-label");
            __builder.AddContent(23, (string)(base.L["Common.Name"]));
            __builder.CloseElement();
            __builder.AddContent(24, p.Name);
            __builder.CloseElement();
            __builder.AddMarkupContent(25, "\n        ");
            __builder.OpenElement(26, "div");
            __builder.OpenElement(27, "span");
            __builder.AddAttribute(28, "class", "app-label");
            __builder.AddContent(29, (string)(base.L["Catalog.Product.Unit"]));
            __builder.CloseElement();
            __builder.AddContent(30, p.UnitCode);
            __builder.CloseElement();
            __builder.AddMarkupContent(31, "\n        ");
            __builder.OpenElement(32, "div");
            __builder.OpenElement(33, "span");
            __builder.AddAttribute(34, "class", "app-label");
            __builder.AddContent(35, (string)(base.L["Catalog.Product.NetPrice"]));
            __builder.CloseElement();
            // "N2" gives two decimals with group separators in the current culture, for example
            // 1234.5 as 1,234.50 in an English culture.
            __builder.AddContent(36, p.NetPrice.ToString("N2"));
            __builder.CloseElement();
            // One extra price row per currency entry, each labelled with the net-price text
            // followed by the dictionary key.
            foreach (KeyValuePair<string, decimal> c in p.CurrencyPrices)
            {
                __builder.OpenElement(37, "div");
                __builder.OpenElement(38, "span");
                __builder.AddAttribute(39, "class", "app-label");
                __builder.AddContent(40, (string)(base.L["Catalog.Product.NetPrice"]));
                __builder.AddContent(41, " ");
                __builder.AddContent(42, c.Key);
                __builder.CloseElement();
                __builder.AddContent(43, c.Value.ToString("N2"));
                __builder.CloseElement();
            }
            __builder.OpenElement(44, "div");
            __builder.OpenElement(45, "span");
            __builder.AddAttribute(46, "class", "app-label");
            __builder.AddContent(47, (string)(base.L["Catalog.Product.VatRate"]));
            __builder.CloseElement();
            // "0.##" drops trailing zeros, so 23 shows as 23 and 8.5 as 8.5.
            __builder.AddContent(48, p.VatRate.ToString("0.##"));
            __builder.CloseElement();
            // The purchase VAT row is rendered only when a code is present, and the code text is
            // shown as is.
            if (p.PurchaseVatCode is { } pos)
            {
                __builder.OpenElement(49, "div");
                __builder.OpenElement(50, "span");
                __builder.AddAttribute(51, "class", "app-label");
                __builder.AddContent(52, (string)(base.L["Catalog.Product.PurchaseVatRate"]));
                __builder.CloseElement();
                __builder.AddContent(53, pos);
                __builder.CloseElement();
            }
            // The codes row appears if any one of the three values is set.
            if (p.Gtu is not null || p.Cn is not null || p.Pkwiu is not null)
            {
                __builder.OpenElement(54, "div");
                __builder.OpenElement(55, "span");
                __builder.AddAttribute(56, "class", "app-label");
                __builder.AddContent(57, (string)(base.L["Catalog.Codes.Section"]));
                __builder.CloseElement();
                __builder.AddMarkupContent(58, "\n                ");
                // Null entries are filtered out before joining; for example Gtu "X", no Cn and
                // Pkwiu "1" render as "X · PKWiU 1".
                __builder.AddContent(59, string.Join(" · ", new[] { p.Gtu, p.Cn is { } cn ? "CN " + cn : null, p.Pkwiu is { } pkwiu ? "PKWiU " + pkwiu : null }.Where(x => x is not null)));
                __builder.CloseElement();
            }
            // Only a true flag adds a row, so false shows nothing instead of a "no" badge.
            if (p.Annex15)
            {
                __builder.OpenElement(60, "div");
                __builder.OpenElement(61, "span");
                __builder.AddAttribute(62, "class", "app-label");
                __builder.AddContent(63, (string)(base.L["Catalog.Codes.Annex15"]));
                __builder.CloseElement();
                __builder.OpenComponent<global::PrileNix.Contracts.Client.Lists.YesNoBadge>(64);
                __builder.AddComponentParameter(65, "Value", (object?)(true));
                __builder.CloseComponent();
                __builder.CloseElement();
            }
            __builder.OpenElement(66, "div");
            __builder.OpenElement(67, "span");
            __builder.AddAttribute(68, "class", "app-label");
            __builder.AddContent(69, (string)(base.L["Common.Active"]));
            __builder.CloseElement();
            __builder.OpenComponent<global::PrileNix.Contracts.Client.Lists.YesNoBadge>(70);
            __builder.AddComponentParameter(71, "Value", (object?)(p.IsActive));
            __builder.CloseComponent();
            __builder.CloseElement();
            __builder.AddMarkupContent(72, "\n        ");
            __builder.OpenElement(73, "div");
            __builder.OpenElement(74, "span");
            __builder.AddAttribute(75, "class", "app-label");
            __builder.AddContent(76, (string)(base.L["Catalog.Product.External"]));
            __builder.CloseElement();
            // Visible takes precedence; an External product that is not visible gets the warning
            // badge whose tooltip carries the longer text, and anything else shows "No".
            if (d.Visible)
            {
                __builder.OpenElement(77, "span");
                __builder.AddAttribute(78, "class", "app-badge app-badge-success");
                __builder.AddContent(79, (string)(base.L["Catalog.Product.VisibleYes"]));
                __builder.CloseElement();
            }
            else if (d.External)
            {
                __builder.OpenElement(80, "span");
                __builder.AddAttribute(81, "class", "app-badge app-badge-warning");
                __builder.AddAttribute(82, "title", (string)(base.L["Catalog.Product.VisibleNoCategory"]));
                __builder.AddContent(83, (string)(base.L["Catalog.Product.VisibleNoCategoryShort"]));
                __builder.CloseElement();
            }
            else
            {
                __builder.OpenElement(84, "span");
                __builder.AddAttribute(85, "class", "app-badge");
                __builder.AddContent(86, (string)(base.L["Common.No"]));
                __builder.CloseElement();
            }
            __builder.CloseElement();
            // Only fields with a non-empty value on this product get a row; the null-conditional
            // lookup also covers a product with no CustomFields at all.
            foreach (CustomFieldDto f in _fields.Where(f => !string.IsNullOrEmpty(p.CustomFields?.GetValueOrDefault(f.Key))))
            {
                __builder.OpenElement(87, "div");
                __builder.OpenElement(88, "span");
                __builder.AddAttribute(89, "class", "app-label");
                // Trailing spaces and asterisks are trimmed from the input label, so a label like
                // "Color *" reads "Color" on this read-only card.
                __builder.AddContent(90, CustomFieldInput.Label(L, f).TrimEnd(' ', '*'));
                __builder.CloseElement();
                // The null-forgiving operator rests on the filter above, which only passes fields
                // whose key has a non-empty value.
                __builder.AddContent(91, p.CustomFields![f.Key]);
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.OpenElement(92, "fieldset");
            __builder.AddAttribute(93, "class", "app-fieldset");
            __builder.OpenElement(94, "legend");
            __builder.AddContent(95, (string)(base.L["Catalog.Product.Categories"]));
            __builder.CloseElement();
            // Category names are listed in the order the detail provides, one per line; with none,
            // only the legend is shown.
            foreach (var name_ in d.CategoryNames)
            {
                __builder.OpenElement(96, "div");
                __builder.AddContent(97, name_);
                __builder.CloseElement();
            }
            __builder.CloseElement();
            // The barcodes section is omitted entirely when the product has none.
            if (d.Barcodes.Count > 0)
            {
                __builder.OpenElement(98, "fieldset");
                __builder.AddAttribute(99, "class", "app-fieldset");
                __builder.OpenElement(100, "legend");
                __builder.AddContent(101, (string)(base.L["Catalog.Product.Barcodes"]));
                __builder.CloseElement();
                foreach (var b in d.Barcodes)
                {
                    __builder.OpenElement(102, "div");
                    __builder.OpenElement(103, "strong");
                    __builder.AddContent(104, b.Code);
                    __builder.CloseElement();
                    __builder.AddContent(105, " ");
                    __builder.OpenElement(106, "span");
                    __builder.AddAttribute(107, "class", "app-badge");
                    __builder.AddContent(108, base.L.Enum(b.Kind));
                    __builder.CloseElement();
                    // A quantity of 1 is implied and not shown; other values use "0.####", so 2.5
                    // shows as "× 2.5" and 12 as "× 12".
                    if (b.Quantity != 1m)
                    {
                        __builder.OpenElement(109, "span");
                        __builder.AddMarkupContent(110, " × ");
                        __builder.AddContent(111, b.Quantity.ToString("0.####"));
                        __builder.CloseElement();
                    }
                    __builder.CloseElement();
                }
                __builder.CloseElement();
            }
            // Lets other plugins render content registered under this slot name, handing them the
            // product id.
            __builder.OpenComponent<global::PrileNix.Contracts.Client.ExtensionSlot>(112);
            __builder.AddComponentParameter(113, "Name", (object?)("catalog.product.card"));
            __builder.AddComponentParameter(114, "Parameters", (object?)(new Dictionary<string, object?> { ["ProductId"] = p.Id }));
            __builder.CloseComponent();
            __builder.OpenElement(115, "fieldset");
            __builder.AddAttribute(116, "class", "app-fieldset");
            __builder.OpenElement(117, "legend");
            __builder.AddContent(118, (string)(base.L["Catalog.Product.Images"]));
            __builder.CloseElement();
            // The empty message is shown alongside the gallery container, which still renders with
            // no items.
            if (d.Images.Count == 0)
            {
                __builder.OpenElement(119, "p");
                __builder.AddAttribute(120, "class", "app-message");
                __builder.AddContent(121, (string)(base.L["Catalog.Product.NoImages"]));
                __builder.CloseElement();
            }
            __builder.OpenElement(122, "div");
            __builder.AddAttribute(123, "class", "app-gallery");
            // The position in d.Images is the display order, and position 0 is treated as the main
            // image throughout.
            for (int position = 0; position < d.Images.Count; position++)
            {
                var image = d.Images[position];
                // Copying the loop variable and the image into per-iteration locals gives each
                // click lambda its own values; capturing position itself would leave every button
                // seeing its final value.
                var index = position;
                __builder.OpenElement(124, "div");
                				// The first item also gets the main-image class for styling.
                				__builder.AddAttribute(125, "class", "app-gallery-item " + (index == 0 ? "app-gallery-main" : ""));
                __builder.OpenElement(126, "a");
                // The thumbnail shows the medium rendition and links to the large one in a new
                // tab; both paths go through PublicFiles.Url.
                __builder.AddAttribute(127, "href", PublicFiles.Url(image.Large));
                __builder.AddAttribute(128, "target", "_blank");
                __builder.AddAttribute(129, "rel", "noopener");
                __builder.OpenElement(130, "img");
                __builder.AddAttribute(131, "src", PublicFiles.Url(image.Medium));
                __builder.AddAttribute(132, "alt", image.AltText);
                __builder.AddAttribute(133, "loading", "lazy");
                __builder.CloseElement();
                __builder.CloseElement();
                if (index == 0)
                {
                    __builder.OpenElement(134, "span");
                    __builder.AddAttribute(135, "class", "app-badge app-badge-success");
                    __builder.AddContent(136, (string)(base.L["Catalog.Product.MainImage"]));
                    __builder.CloseElement();
                }
                // Managers get editing controls per image; other users only see the alt text, and
                // only when it is non-empty.
                if (this._canManage)
                {
                    __builder.OpenComponent<global::Syncfusion.Blazor.Inputs.SfTextBox>(137);
                    __builder.AddComponentParameter(138, "Value", (object?)(image.AltText));
                    __builder.AddComponentParameter(139, "Placeholder", (object?)(this.L["Catalog.Product.ImageAlt"].Value));
                    // Each committed change of the text box triggers SetAltAsync for the image
                    // captured in this iteration.
                    __builder.AddComponentParameter(140, "ValueChanged", (object?)(EventCallback.Factory.Create<string>((object)this, (string? v) => this.SetAltAsync(image, v))));
                    __builder.CloseComponent();
                    __builder.AddMarkupContent(141, "\n                        ");
                    __builder.OpenElement(142, "div");
                    __builder.AddAttribute(143, "class", "app-toolbar");
                    __builder.OpenComponent<global::Syncfusion.Blazor.Buttons.SfButton>(144);
                    __builder.AddComponentParameter(145, "type", (object?)("button"));
                    __builder.AddComponentParameter(146, "CssClass", (object?)("e-flat e-small"));
                    __builder.AddComponentParameter(147, "IconCss", (object?)("e-icons e-chevron-left"));
                    // Disabled on the first image, so MoveAsync never receives a target of -1.
                    __builder.AddComponentParameter(148, "Disabled", (object?)(index == 0));
                    __builder.AddComponentParameter(149, "title", (object?)(base.L["Catalog.Product.ImageEarlier"]));
                    __builder.AddComponentParameter(150, "OnClick", (object?)(EventCallback.Factory.Create<MouseEventArgs>((object)this, () => this.MoveAsync(index, index - 1))));
                    __builder.CloseComponent();
                    __builder.AddMarkupContent(151, "\n                            ");
                    __builder.OpenComponent<global::Syncfusion.Blazor.Buttons.SfButton>(152);
                    __builder.AddComponentParameter(153, "type", (object?)("button"));
                    __builder.AddComponentParameter(154, "CssClass", (object?)("e-flat e-small"));
                    __builder.AddComponentParameter(155, "IconCss", (object?)("e-icons e-chevron-right"));
                    // Disabled on the last image, so the target index never passes the end of the
                    // list.
                    __builder.AddComponentParameter(156, "Disabled", (object?)(index == d.Images.Count - 1));
                    __builder.AddComponentParameter(157, "title", (object?)(base.L["Catalog.Product.ImageLater"]));
                    __builder.AddComponentParameter(158, "OnClick", (object?)(EventCallback.Factory.Create<MouseEventArgs>((object)this, () => this.MoveAsync(index, index + 1))));
                    __builder.CloseComponent();
                    // The set-main button is only offered on images that are not already first,
                    // and it moves the image to index 0.
                    if (index > 0)
                    {
                        __builder.OpenComponent<global::Syncfusion.Blazor.Buttons.SfButton>(159);
                        __builder.AddComponentParameter(160, "type", (object?)("button"));
                        __builder.AddComponentParameter(161, "CssClass", (object?)("e-flat e-small"));
                        __builder.AddComponentParameter(162, "OnClick", (object?)(EventCallback.Factory.Create<MouseEventArgs>((object)this, () => this.MoveAsync(index, 0))));
                        __builder.AddAttribute(163, "ChildContent", (RenderFragment)((global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder2) => {
                            __builder2.AddContent(164, (string)(base.L["Catalog.Product.SetMainImage"]));
                            ;
                        }));
                        __builder.CloseComponent();
                    }
                    __builder.OpenComponent<global::Syncfusion.Blazor.Buttons.SfButton>(165);
                    __builder.AddComponentParameter(166, "type", (object?)("button"));
                    __builder.AddComponentParameter(167, "CssClass", (object?)("e-flat e-small"));
                    __builder.AddComponentParameter(168, "IconCss", (object?)("e-icons e-trash"));
                    __builder.AddComponentParameter(169, "title", (object?)(base.L["Common.Delete"]));
                    // Delete runs at once on click, with no confirmation step in this component.
                    __builder.AddComponentParameter(170, "OnClick", (object?)(EventCallback.Factory.Create<MouseEventArgs>((object)this, () => this.RemoveAsync(image))));
                    __builder.CloseComponent();
                    __builder.CloseElement();
                }
                else if (!string.IsNullOrEmpty(image.AltText))
                {
                    __builder.OpenElement(171, "span");
                    __builder.AddAttribute(172, "class", "app-message");
                    __builder.AddContent(173, image.AltText);
                    __builder.CloseElement();
                }
                __builder.CloseElement();
            }
            __builder.CloseElement();
            // The upload control is hidden once the product has 20 or more images.
            if (this._canManage && d.Images.Count < 20)
            {
                __builder.OpenElement(174, "div");
                __builder.AddAttribute(175, "class", "app-toolbar");
                __builder.OpenElement(176, "label");
                __builder.AddAttribute(177, "class", "e-btn app-file-button");
                __builder.OpenComponent<global::Microsoft.AspNetCore.Components.Forms.InputFile>(178);
                // The browser picker is limited to JPEG, PNG and WebP and allows several files at
                // once.
                __builder.AddComponentParameter(179, "accept", (object?)("image/jpeg,image/png,image/webp"));
                __builder.AddComponentParameter(180, "multiple", (object?)(true));
                __builder.AddComponentParameter(181, "OnChange", (object?)(EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Forms.InputFileChangeEventArgs>((object)this, UploadAsync)));
                __builder.AddComponentParameter(182, "disabled", (object?)(_uploading));
                __builder.CloseComponent();
                __builder.AddMarkupContent(183, "\n                    ");
                // The caption switches to the loading text while a batch is uploading, matching
                // the disabled input.
                __builder.AddContent(184, (string)(_uploading ? base.L["Common.Loading"] : base.L["Catalog.Product.AddImages"]));
                __builder.CloseElement();
                __builder.CloseElement();
            }
            __builder.CloseElement();
            // The customer-facing section appears when either description is non-empty, and each
            // part is then shown only if it has text.
            if (!string.IsNullOrEmpty(d.ShortDescription) || !string.IsNullOrEmpty(d.Description))
            {
                __builder.OpenElement(185, "fieldset");
                __builder.AddAttribute(186, "class", "app-fieldset");
                __builder.OpenElement(187, "legend");
                __builder.AddContent(188, (string)(base.L["Catalog.Product.Section.Customers"]));
                __builder.CloseElement();
                if (!string.IsNullOrEmpty(d.ShortDescription))
                {
                    __builder.OpenElement(189, "p");
                    // The prewrap class is applied to both description blocks, presumably so their
                    // line breaks show.
                    __builder.AddAttribute(190, "class", "app-prewrap");
                    __builder.OpenElement(191, "strong");
                    __builder.AddContent(192, d.ShortDescription);
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
                if (!string.IsNullOrEmpty(d.Description))
                {
                    __builder.OpenElement(193, "div");
                    __builder.AddAttribute(194, "class", "app-prewrap");
                    __builder.AddContent(195, d.Description);
                    __builder.CloseElement();
                }
                __builder.CloseElement();
            }
            // Translations are shown with the shared editor in read-only mode, using the catalog's
            // product field list to choose which fields appear.
            if (d.Translations.Count > 0)
            {
                __builder.OpenElement(196, "fieldset");
                __builder.AddAttribute(197, "class", "app-fieldset");
                __builder.OpenElement(198, "legend");
                __builder.AddContent(199, (string)(base.L["Catalog.Product.Translations"]));
                __builder.CloseElement();
                __builder.AddMarkupContent(200, "\n            ");
                __builder.OpenComponent<global::PrileNix.Contracts.Client.Forms.TranslationsEditor>(201);
                __builder.AddComponentParameter(202, "Value", (object?)(d.Translations));
                __builder.AddComponentParameter(203, "Fields", (object?)(global::PrileNix.Catalog.Contracts.CatalogRules.ProductFields));
                __builder.AddComponentParameter(204, "ReadOnly", (object?)(true));
                __builder.CloseComponent();
                __builder.CloseElement();
            }
        }
        else
        {
            // Shown whenever _product is null, which is the case until the first product request
            // has returned.
            __builder.OpenElement(205, "p");
            __builder.AddAttribute(206, "class", "app-message");
            __builder.AddContent(207, (string)(base.L["Common.Loading"]));
            __builder.CloseElement();
        }
    }
}
