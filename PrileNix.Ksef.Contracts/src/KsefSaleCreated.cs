namespace PrileNix.Ksef.Contracts;

/// <param name="Kind">Literal <c>"Category"</c> or <c>"PointOfSale"</c> — which rule dimension was
/// created.</param>
public sealed record KsefSaleCreated(string Kind, Guid Id, string Name);
