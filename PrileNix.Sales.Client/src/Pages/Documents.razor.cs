/*
 * Renders the sales documents list page. It sets the browser page title and a header block with
 * the localized heading, then hosts DocumentList with Routed set to true. The tab and draft query
 * values are bound to Tab and Draft and forwarded to DocumentList unchanged.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace PrileNix.Sales.Client.Pages;

/// <summary>
/// <c>/sales/documents</c>: lista dokumentów sprzedaży.
/// </summary>
[Authorize(Policy = "Permission:sales.orders.view")]
[Route("/sales/documents")]
public class Documents : PrileNix.Contracts.Client.PluginComponentBase
{
    /// <summary>Wybrana zakładka listy.</summary>
    [SupplyParameterFromQuery(Name = "tab")]
    public string? Tab { get; set; }

    /// <summary>Parametr <c>draft</c> przekazywany do listy dokumentów.</summary>
    [SupplyParameterFromQuery(Name = "draft")]
    public Guid? Draft { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddComponentParameter(1, "ChildContent",
            (RenderFragment)(content => content.AddContent(0, (string)L["Sales.Documents"])));
        builder.CloseComponent();

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "app-page-header");
        builder.OpenElement(4, "h1");
        builder.AddContent(5, (string)L["Sales.Documents"]);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenComponent<DocumentList>(6);
        builder.AddComponentParameter(7, "Routed", true);
        // Both values are null when the query omits them. For example, ?tab=x passes "x" as Tab
        // and a null Draft.
        builder.AddComponentParameter(8, "Tab", Tab);
        builder.AddComponentParameter(9, "Draft", Draft);
        builder.CloseComponent();
    }
}
