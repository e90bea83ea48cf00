using System.Diagnostics.CodeAnalysis;

namespace PrileNix.Sales.Contracts;

/// <summary>Marker for the sales Shared string bundle <c>Localization/SharedResource.{locale}.json</c>.</summary>
[ExcludeFromCodeCoverage]
public sealed class SharedResource
{
}
