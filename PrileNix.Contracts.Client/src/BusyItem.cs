/*
 * Describes one running busy task; a null Cancel means it cannot be cancelled.
 */
namespace PrileNix.Contracts.Client;

public sealed record BusyItem(Guid Id, string Text, DateTimeOffset StartedAt, Action? Cancel);
