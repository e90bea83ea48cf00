namespace PrileNix.Finance.Contracts;

/// <summary>
/// Wynik rozliczania przesyłek w serii:
///
///  • Operations — liczba przetworzonych pozycji.
///  • Settled    — ile z nich faktycznie rozliczono.
///  • Amount     — łączna kwota rozliczonych pozycji.
///  • Skipped    — pozycje pominięte.
/// </summary>
public sealed record SettleManyResultDto(
    int Operations,
    int Settled,
    decimal Amount,
    IReadOnlyList<SettleManyLineDto> Skipped);
