/*
 * Describes one order history entry: time, action, user and note.
 */
namespace PrileNix.Sales.Contracts;

public sealed record OrderHistoryDto(DateTimeOffset At, OrderHistoryAction Action, string UserName, string Note);
