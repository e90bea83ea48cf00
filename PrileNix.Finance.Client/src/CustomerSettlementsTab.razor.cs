using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using PrileNix.Contracts.Client;

namespace PrileNix.Finance.Client;

/// <summary>
/// Вкладка «Расчёты» карточки клиента: общий список расчётов
/// <see cref="SettlementList"/>, ограниченный одним покупателем.
/// </summary>
public class CustomerSettlementsTab : PluginComponentBase
{
    [Parameter]
    public Guid CustomerId { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SettlementList>(0);
        // The id is cast to Guid? because the list takes a nullable customer filter. This tab
        // always supplies one customer.
        builder.AddComponentParameter(1, "CustomerId", (Guid?)CustomerId);
        builder.CloseComponent();
    }
}
