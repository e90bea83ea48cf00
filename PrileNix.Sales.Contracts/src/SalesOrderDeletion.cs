/*
 * Positional record pairing a sales order's id with its number for deletion.
 */
namespace PrileNix.Sales.Contracts;

public sealed record SalesOrderDeletion(Guid OrderId, string Number);
