using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using PrileNix.Contracts.Client;

namespace PrileNix.Sales.Client.Pages;

/// <summary>
/// The cancelled documents, shown in the standard <see cref="PrileNix.Contracts.Client.Lists.ConfigurableGrid"/>
/// over the <c>sales.documents-cancelled</c> list.
/// </summary>
[Authorize(Policy = "Permission:sales.orders.view")]
[Route("/sales/cancelled-documents")]
public partial class CancelledDocuments : PluginComponentBase
{
}
