/*
 * Reports how many documents were changed and which lines were skipped.
 */
namespace PrileNix.Finance.Contracts;

public sealed record ChangeCostsResultDto(
    int Changed,
    IReadOnlyList<ChangeCostsLineDto> Skipped);
