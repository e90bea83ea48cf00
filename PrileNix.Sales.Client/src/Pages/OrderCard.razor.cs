/*
 * Renders the page for one sales order: a header titled with the order number, the order detail
 * component, an optional delete button and a delete dialog. On each parameter set it checks the
 * delete permission and loads the order to get its number. The button opens the dialog with the
 * order's Id, and after a deletion the page navigates back to the order list.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Syncfusion.Blazor.Buttons;
using PrileNix.Contracts.Client;
using PrileNix.Contracts.Client.Navigation;
using PrileNix.Sales.Contracts;

namespace PrileNix.Sales.Client.Pages;

[Authorize(Policy = "Permission:sales.orders.view")]
[Route("/sales/orders/{Id:guid}")]
public class OrderCard : PluginComponentBase {
  private string _number = "";
  private bool _canDelete;

  [Parameter] public Guid Id { get; set; }
  [Inject] private NavigationManager Navigation { get; set; } = default!;

  private DeleteDialog? _delete;

  /// <summary>
  /// Trim removes the trailing space while _number is still empty, so until the order loads the
  /// title is just the localized label.
  /// </summary>
  private string Title => $"{L["Sales.Order"]} {_number}".Trim();

  protected override void BuildRenderTree(RenderTreeBuilder builder) {
    builder.OpenComponent<CardHeader>(0);
    builder.AddComponentParameter(1, "Title", Title);
    builder.AddComponentParameter(2, "FallbackHref", "sales/orders");
    builder.AddComponentParameter(3, "FallbackText", (string)L["Sales.Orders"]);
    builder.CloseComponent();
    builder.AddMarkupContent(4, "\n\n");

    builder.OpenComponent<OrderDetail>(5);
    builder.AddComponentParameter(6, "OrderId", Id);
    builder.CloseComponent();

    // The dialog below is rendered whether or not this toolbar is, so the reference capture still
    // sets _delete.
    if (_canDelete) {
      builder.OpenElement(7, "div");
      builder.AddAttribute(8, "class", "app-toolbar");
      builder.OpenComponent<SfButton>(9);
      builder.AddComponentParameter(10, "CssClass", "e-danger e-outline");
      builder.AddComponentParameter(11, "IconCss", "e-icons e-trash");
      builder.AddComponentParameter(12, "OnClick",
        EventCallback.Factory.Create<MouseEventArgs>(this, () => _delete!.OpenAsync([Id])));
      builder.AddAttribute(13, "ChildContent", (RenderFragment)(content =>
        content.AddContent(14, (string)L["Sales.Order.Delete"])));
      builder.CloseComponent();
      builder.CloseElement();
    }

    builder.OpenComponent<DeleteDialog>(15);
    builder.AddComponentParameter(16, "Url", "api/sales/orders");
    builder.AddComponentParameter(17, "OnDeleted", EventCallback.Factory.Create(this, BackToList));
    builder.AddComponentReferenceCapture(18, value => _delete = (DeleteDialog)value);
    builder.CloseComponent();
  }

  protected override async Task OnParametersSetAsync() {
    // Both the permission and the order number are refreshed whenever Id changes, so moving to
    // another order updates the header and the button.
    _canDelete = await HasPermissionAsync("sales.orders.delete");
    await TryAsync(async () => {
      var order = await Api.GetAsync<SalesOrderDto>($"api/sales/orders/{Id}");
      _number = order.Number;
    });
  }

  private void BackToList() => Navigation.NavigateTo("sales/orders");
}
