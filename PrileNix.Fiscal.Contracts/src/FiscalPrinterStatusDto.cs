/*
 * Printer readiness with optional message, nullable VAT rate entries and optional last receipt
 * number.
 */
namespace PrileNix.Fiscal.Contracts;

public sealed record FiscalPrinterStatusDto(
    bool Ready,
    string? Message,
    IReadOnlyList<decimal?> VatRates,
    long? LastReceiptNumber);
