/*
 * Connection flag, optional error, unique number and read-only list of info items for a printer.
 */
namespace PrileNix.Fiscal.Contracts;

public sealed record FiscalPrinterInfoDto(
    bool Connected,
    string? Error,
    string UniqueNumber,
    IReadOnlyList<FiscalInfoItem> Items);
