/*
 * Identifies one movement photo and holds three size-named string variants of it.
 */
namespace PrileNix.Inventory.Contracts;

public sealed record MovementPhotoDto(
    Guid Id,
    string Large,
    string Medium,
    string Small);
