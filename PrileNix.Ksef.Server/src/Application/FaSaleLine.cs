/*
 * Immutable sale line with quantity, net price, VAT rate and amounts; FromInvoice is true unless a
 * caller passes false.
 */
namespace PrileNix.Ksef.Server.Application;

public sealed record FaSaleLine(int Number, string Name, string Index, string? Gtin, string? Gtu,
    string? Cn, string? Pkwiu, string? Unit, decimal Quantity, decimal NetPrice,
    decimal VatRate, string? VatCode, decimal Net, decimal Vat, bool FromInvoice = true);
