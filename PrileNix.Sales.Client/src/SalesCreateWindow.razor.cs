/*
 * A single creation window handles sales documents, orders and customers, and its Action string
 * selects which one. BuildRenderTree renders only the dialog for that action and captures a
 * reference to it, and OpenWindowAsync later opens that same dialog through the captured field.
 * Each dialog's save or issue callback hands a page route, and where shown a number, to the base
 * class's CreatedAsync or CreatedFromAsync.
 */
using Microsoft.AspNetCore.Components;
using Syncfusion.Blazor.Buttons;
using Syncfusion.Blazor.Calendars;
using Syncfusion.Blazor.Inputs;
using Syncfusion.Blazor.Navigations;
using PrileNix.Contracts.Client;
using PrileNix.Sales.Client.Pages;
using PrileNix.Sales.Contracts;

namespace PrileNix.Sales.Client;

/// <summary>Universal creation window for sales: sales documents, orders and customers.</summary>
public class SalesCreateWindow : CreateWindowBase
{
    public const string ReceiptAction = "sales.document.receipt";
    public const string InvoiceAction = "sales.document.invoice";
    public const string OrderAction = "sales.order.new";
    public const string CustomerAction = "sales.customer.new";

    private OrderDialog? _order;
    private CustomerEditDialog? _customer;
    private DirectSaleDialog? _sale;

    /// <inheritdoc />
    protected override Task OpenWindowAsync()
    {
        // The dialog fields are filled only by reference capture during rendering, so this switch
        // must match BuildRenderTree's and run after the first render.
        switch (Action)
        {
            case OrderAction:
                return _order!.OpenAsync();
            case CustomerAction:
                _customer!.Open(null);
                return Task.CompletedTask;
            // Any action other than order or customer opens a direct sale, and only ReceiptAction
            // gives a receipt, so an unknown action opens an invoice.
            default:
                return _sale!.OpenAsync(Action == ReceiptAction ? SalesDocumentType.Receipt : SalesDocumentType.Invoice);
        }
    }

    private async Task OnIssuedAsync((Guid Id, string Number, bool Print) document)
    {
        // The notice appears only when the dialog returns Print set to true.
        if (document.Print) Notifier.Success(L["Sales.Document.PrintAfterKsef", document.Number]);
        await CreatedAsync($"sales/documents/{document.Id}", document.Number);
    }

    private Task OnDraftAsync() => CreatedAsync("sales/documents?tab=open");

    private Task OnOrderSavedAsync(Guid id) => CreatedFromAsync($"sales/orders/{id}", $"api/sales/orders/{id}", "number");

    /// <inheritdoc />
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        // The sequence numbers 0 to 9 are distinct across branches, so each branch's frames never
        // share a number with another's.
        switch (Action)
        {
            case OrderAction:
                __builder.OpenComponent<OrderDialog>(0);
                __builder.AddComponentParameter(1, "OnSaved", EventCallback.Factory.Create<Guid>(this, OnOrderSavedAsync));
                __builder.AddComponentReferenceCapture(2, component => _order = (OrderDialog)component);
                __builder.CloseComponent();
                break;
            case CustomerAction:
                __builder.OpenComponent<CustomerEditDialog>(3);
                // Only the first two tuple items are used, as the customer id in the route and the
                // label.
                __builder.AddComponentParameter(4, "OnSaved", EventCallback.Factory.Create<(Guid, string, bool)>(this,
                    saved => CreatedAsync($"sales/customers/{saved.Item1}", saved.Item2)));
                __builder.AddComponentReferenceCapture(5, component => _customer = (CustomerEditDialog)component);
                __builder.CloseComponent();
                break;
            default:
                __builder.OpenComponent<DirectSaleDialog>(6);
                __builder.AddComponentParameter(7, "OnIssued", EventCallback.Factory.Create<(Guid Id, string Number, bool Print)>(this, OnIssuedAsync));
                __builder.AddComponentParameter(8, "OnDraftChanged", EventCallback.Factory.Create(this, OnDraftAsync));
                __builder.AddComponentReferenceCapture(9, component => _sale = (DirectSaleDialog)component);
                __builder.CloseComponent();
                break;
        }
    }
}
