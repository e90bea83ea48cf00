/*
 * Carries one sales order status together with an integer count.
 */
namespace PrileNix.Sales.Contracts;

public sealed record OrderStatusCountDto(SalesOrderStatus Status, int Count);
