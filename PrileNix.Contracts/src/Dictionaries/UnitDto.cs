/*
 * Carries one unit's code, names by key, precision, active flag and order.
 */
namespace PrileNix.Contracts.Dictionaries;

public sealed record UnitDto(
    string Code,
    IReadOnlyDictionary<string, string> Names,
    int Precision,
    bool IsActive,
    int Order);
