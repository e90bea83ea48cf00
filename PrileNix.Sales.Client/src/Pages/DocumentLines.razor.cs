/*
 * Renders the flat list of sales document lines. It sets the browser page title and an h1 heading
 * from the same localized "Sales.DocumentLines" text, then hosts a ConfigurableGrid. The page
 * keeps no state of its own, so what the grid shows depends only on the ListKey it receives.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using PrileNix.Contracts.Client.Lists;

namespace PrileNix.Sales.Client.Pages;

/// <summary>
/// Płaska lista pozycji dokumentów sprzedaży w konfigurowalnej siatce.
/// </summary>
[Authorize(Policy = "Permission:sales.orders.view")]
[Route("/sales/document-lines")]
public class DocumentLines : PrileNix.Contracts.Client.PluginComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddComponentParameter(1, "ChildContent",
            (RenderFragment)(content => content.AddContent(0, (string)L["Sales.DocumentLines"])));
        builder.CloseComponent();

        builder.OpenElement(2, "h1");
        builder.AddContent(3, (string)L["Sales.DocumentLines"]);
        builder.CloseElement();

        builder.OpenComponent<ConfigurableGrid>(4);
        // This key is the grid's only parameter.
        builder.AddComponentParameter(5, "ListKey", "sales.document-lines");
        builder.CloseComponent();
    }
}
