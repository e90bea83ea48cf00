using System.Collections.Generic;

namespace PrileNix.Fiscal.Server.Posnet;

/// <summary>Linia sprzedanego produktu w pamięci symulatora.</summary>
public sealed record SimulatedLine(string Name, int Vat, long Price, decimal Quantity, long Total)
{
    /// <summary>
    /// Defaults to 0 when not set, so a line built from the constructor alone carries no discount.
    /// </summary>
    public long Discount { get; init; }
}

/// <summary>Paragon fiskalny w pamięci symulatora.</summary>
public sealed record SimulatedReceipt(long Number, IReadOnlyList<SimulatedLine> Lines, long Total, string Nip)
{
    /// <summary>
    /// Unless set, a receipt has an empty advance list rather than null.
    /// </summary>
    public IReadOnlyList<SimulatedAdvance> Advances { get; init; } = [];
}

/// <summary>Formularz tekstowy w pamięci symulatora.</summary>
public sealed record SimulatedForm(string Title, IReadOnlyList<string> Lines, string Code);

/// <summary>Zaliczka powiązana z paragonem symulatora (<see cref="SimulatedReceipt.Advances"/>).</summary>
public sealed record SimulatedAdvance(int Vat, long Amount);
