/*
 * Two plain records that carry optional supplier identity and an optional point-of-sale and
 * category allocation.
 */
namespace PrileNix.Finance.Server.Domain;

public sealed record CostSupplier(Guid? Id, string? Name, string? TaxId);

public sealed record CostAllocation(Guid? PointOfSaleId, string? PointOfSaleName, Guid? CategoryId, string? CategoryName);
