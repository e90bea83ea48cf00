/*
 * Immutable buyer record with a required name and optional tax ID, address parts, email and phone.
 */
namespace PrileNix.Ksef.Server.Application;

public sealed record FaSaleBuyer(string Name, string? TaxId,
    string? Street, string? PostalCode, string? City, string? Address, string? Email, string? Phone);
