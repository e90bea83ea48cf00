/*
 * Data records for a fiscal printer: its host and port, and a receipt of VAT-rated lines, payment
 * type, optional buyer tax ID and advances.
 */
using System.Net.Sockets;


namespace PrileNix.Fiscal.Server.Posnet;

public sealed record FiscalEndpoint(string Host, int Port);


public sealed record FiscalLine(string Name, decimal Quantity, decimal Price, decimal Total, int Vat)
{
    public decimal Discount { get; init; }
}


public sealed record FiscalReceipt(IReadOnlyList<FiscalLine> Lines, decimal Total, int PaymentType, string? BuyerTaxId)
{
    public IReadOnlyList<FiscalAdvance> Advances { get; init; } = [];
}


public sealed record FiscalAdvance(int Vat, decimal Amount, decimal Base);
