/*
 * Holds a list of settlement ids together with a OneSupplier flag.
 */
namespace PrileNix.Finance.Contracts;

public sealed record CostSettlementsDto(
    IReadOnlyList<Guid> SettlementIds,
    bool OneSupplier);
