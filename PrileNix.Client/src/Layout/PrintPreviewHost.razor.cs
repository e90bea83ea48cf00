/*
 * Shows a modal dialog with a PDF in an iframe whenever PrintService raises Changed with a URL,
 * and hides it when that URL is null. The component stores only the URL and title from the last
 * event; dialog visibility is derived from the URL on each render. The footer offers a variant
 * picker when PrintService lists variants, plus download and close buttons. Every close path,
 * whether the dialog's own icon or the footer button, ends in PrintService.CloseAsync. New state
 * then arrives back through the Changed event rather than being set here.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Syncfusion.Blazor.Buttons;
using Syncfusion.Blazor.Popups;
using PrileNix.Client.Services;
using PrileNix.Contracts.Printing;

namespace PrileNix.Client.Layout;

/// <summary>
/// The print preview window: the generated PDF inside a browser iframe — the user's own PDF viewer takes over from there. Lives in the
/// layout, fills in whenever PrintService.PreviewAsync is called.
/// </summary>
public class PrintPreviewHost : ComponentBase, IDisposable
{
    [Inject]
    private IStringLocalizer L { get; set; } = null!;

    [Inject]
    private PrintService Print { get; set; } = null!;

    /// <summary>
    /// Null means no preview; the dialog's Visible parameter is derived from it.
    /// </summary>
    string? _url;
    /// <summary>
    /// Used as the dialog header and iframe title, and passed to DownloadAsync and
    /// ChooseVariantAsync so the service keeps the same title.
    /// </summary>
    string _title = "";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SfDialog>(0);
        builder.AddComponentParameter(1, "Visible", _url != null);
        // Fires when the dialog changes its own visibility, e.g. through the close icon, and is
        // routed to OnVisibleChanged.
        builder.AddComponentParameter(2, "VisibleChanged", EventCallback.Factory.Create<bool>(this, OnVisibleChanged));
        builder.AddComponentParameter(3, "IsModal", true);
        builder.AddComponentParameter(4, "Width", "min(1000px, 96vw)");
        builder.AddComponentParameter(5, "Height", "92vh");
        builder.AddComponentParameter(6, "ShowCloseIcon", true);
        builder.AddAttribute(7, "ChildContent", (RenderFragment)(dialog =>
        {
            dialog.OpenComponent<DialogAnimationSettings>(8);
            // DialogEffect.None turns off the open and close animation.
            dialog.AddComponentParameter(9, "Effect", DialogEffect.None);
            dialog.CloseComponent();
            dialog.AddMarkupContent(10, " ");
            dialog.OpenComponent<DialogTemplates>(11);
            dialog.AddAttribute(12, "Header", (RenderFragment)(header => header.AddContent(13, _title)));
            dialog.AddAttribute(14, "Content", (RenderFragment)(content =>
            {
                // The iframe is emitted only while a URL is set, so closing drops it from the
                // dialog content.
                if (_url != null)
                {
                    content.OpenElement(15, "iframe");
                    content.AddAttribute(16, "class", "app-pdf");
                    content.AddAttribute(17, "src", _url);
                    content.AddAttribute(18, "title", _title);
                    content.CloseElement();
                }
            }));
            dialog.AddAttribute(19, "FooterTemplate", (RenderFragment)(footer =>
            {
                if (Print.Variants.Count > 0)
                {
                    footer.OpenElement(20, "span");
                    footer.AddAttribute(21, "class", "app-print-variant");
                    footer.OpenElement(22, "label");
                    footer.AddAttribute(23, "class", "app-label");
                    footer.AddContent(24, (string)L["Print.Variant"]);
                    footer.CloseElement();
                    footer.AddMarkupContent(25, " ");
                    footer.OpenElement(26, "select");
                    footer.AddAttribute(27, "class", "e-input");
                    // A null Variant maps to "", which matches the default option's empty value,
                    // so that option is shown as selected.
                    footer.AddAttribute(28, "value", Print.Variant?.ToString() ?? "");
                    footer.AddAttribute(29, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, VariantChangedAsync));
                    footer.OpenElement(30, "option");
                    // An attribute added without a value renders as a bare value attribute, which
                    // the browser reads as an empty value.
                    footer.AddAttribute(31, "value");
                    footer.AddContent(32, (string)L["Print.VariantDefault"]);
                    footer.CloseElement();
                    foreach (PrintVariantOptionDto variant in Print.Variants)
                    {
                        footer.OpenElement(33, "option");
                        // The variant Id is written as its string form, which VariantChangedAsync
                        // parses back with Guid.TryParse.
                        footer.AddAttribute(34, "value", variant.Id);
                        footer.AddContent(35, variant.Name);
                        // A language, when present, is appended in parentheses, e.g. a variant
                        // named Standard with language en reads "Standard (en)".
                        footer.AddContent(36, variant.Language is { } language ? " (" + language + ")" : "");
                        footer.CloseElement();
                    }

                    footer.CloseElement();
                    footer.CloseElement();
                }

                footer.OpenComponent<SfButton>(37);
                footer.AddComponentParameter(38, "CssClass", "e-primary");
                footer.AddComponentParameter(39, "OnClick",
                    EventCallback.Factory.Create<MouseEventArgs>(this, () => Print.DownloadAsync(_title)));
                footer.AddAttribute(40, "ChildContent",
                    (RenderFragment)(button => button.AddContent(41, (string)L["Print.Download"])));
                footer.CloseComponent();
                footer.AddMarkupContent(42, " ");
                footer.OpenComponent<SfButton>(43);
                footer.AddComponentParameter(44, "OnClick",
                    EventCallback.Factory.Create<MouseEventArgs>(this, Print.CloseAsync));
                footer.AddAttribute(45, "ChildContent",
                    (RenderFragment)(button => button.AddContent(46, (string)L["Common.Close"])));
                footer.CloseComponent();
            }));
            dialog.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// The subscription is removed again in Dispose.
    /// </summary>
    protected override void OnInitialized() => Print.Changed += OnChanged;

    void OnChanged(string? url, string title)
    {
        // Both fields are set together inside InvokeAsync before rendering, so the header and the
        // iframe never show values from different events.
        InvokeAsync(() =>
        {
            _url = url;
            _title = title;
            StateHasChanged();
        });
    }

    async Task OnVisibleChanged(bool visible)
    {
        // Only hiding is handled here. Showing is driven solely by the Changed event, so a true
        // value is ignored.
        if (!visible)
        {
            await Print.CloseAsync();
        }
    }

    /// <summary>
    /// Picks the variant; a dialog template has no two-way binding, hence onchange.
    /// </summary>
    Task VariantChangedAsync(ChangeEventArgs e)
        => Print.ChooseVariantAsync(Guid.TryParse(e.Value?.ToString(), out var id) ? id : null, _title);

    /// <summary>
    /// Unsubscribing keeps PrintService from holding a reference to a disposed component.
    /// </summary>
    public void Dispose() => Print.Changed -= OnChanged;
}
