/*
 * Builds the order page's render tree by hand: a PageTitle and an h1 header both show the text L
 * returns for "Sales.Orders", then OrderList is placed with no parameters.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace PrileNix.Sales.Client.Pages;

/// <summary>
/// <c>/sales/orders</c>: the menu's order list, hosting <see cref="OrderList"/> without a customer filter.
/// </summary>
[Authorize(Policy = "Permission:sales.orders.view")]
[Route("/sales/orders")]
public class Orders : PrileNix.Contracts.Client.PluginComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers 0 to 6 stay fixed per call site so the renderer can match frames
        // between renders; the title's child fragment counts its own from 0.
        builder.OpenComponent<PageTitle>(0);
        builder.AddComponentParameter(1, "ChildContent",
            (RenderFragment)(content => content.AddContent(0, (string)L["Sales.Orders"])));
        builder.CloseComponent();

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "app-page-header");
        builder.OpenElement(4, "h1");
        builder.AddContent(5, (string)L["Sales.Orders"]);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenComponent<OrderList>(6);
        builder.CloseComponent();
    }
}
