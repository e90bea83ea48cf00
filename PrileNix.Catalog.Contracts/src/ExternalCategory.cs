/*
 * Immutable category record whose nullable ParentId lets categories reference a parent.
 */
namespace PrileNix.Catalog.Contracts;
public sealed record ExternalCategory(Guid Id, Guid? ParentId, string Name, int SortOrder, string? ImageSmall);
