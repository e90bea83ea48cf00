/*
 * Component code holding only the customer id parameter.
 */
using Microsoft.AspNetCore.Components;
using PrileNix.Contracts.Client;

namespace PrileNix.Finance.Client;

public partial class CustomerCompensations : PluginComponentBase
{
    [Parameter] public Guid CustomerId { get; set; }
}
