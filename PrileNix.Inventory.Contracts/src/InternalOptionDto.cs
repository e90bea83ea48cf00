/*
 * Immutable pair of an id and a display name for one selectable option.
 */
namespace PrileNix.Inventory.Contracts;

public sealed record InternalOptionDto(Guid Id, string Name);
