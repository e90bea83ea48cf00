using System.Collections.Generic;

namespace PrileNix.Fiscal.Server.Posnet;

/// <summary>
/// Struktura wydruku paragonu.
/// </summary>
public sealed record FiscalForm(
    string Title,
    IReadOnlyList<FiscalFormLine> Lines,
    string? QrCode = null);
