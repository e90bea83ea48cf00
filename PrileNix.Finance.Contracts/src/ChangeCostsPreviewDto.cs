/*
 * Lists the lines a bulk cost change covers, alongside a separate Count value.
 */
namespace PrileNix.Finance.Contracts;

public sealed record ChangeCostsPreviewDto(
    IReadOnlyList<ChangeCostsLineDto> Lines,
    int Count);
