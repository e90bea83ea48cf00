/*
 * The outcome of a print, where all four values may be null.
 */
namespace PrileNix.Fiscal.Server.Posnet;

public sealed record FiscalPrintResult(long? Number, long? Counter, string? FiscalNumber = null, string? UniqueNumber = null);
