/*
 * Describes a cost centre by id, code and name, with an active flag.
 */
namespace PrileNix.Finance.Contracts;

public sealed record CostCentreDto(
    Guid Id,
    string Code,
    string Name,
    bool IsActive);
