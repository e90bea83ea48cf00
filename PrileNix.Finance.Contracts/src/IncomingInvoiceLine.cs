namespace PrileNix.Finance.Contracts;

/// <summary>
/// One converted line of an incoming invoice.
/// <para>
/// <c>NetPrice</c> is nullable because not every invoice line carries a unit net price.
/// </para>
/// </summary>
public sealed record IncomingInvoiceLine(
    int No,
    string Name,
    string? SupplierCode,
    string? Gtin,
    string? Cn,
    string? Pkwiu,
    string? Gtu,
    string Unit,
    decimal Quantity,
    decimal? NetPrice,
    decimal NetValue,
    string VatCode);
