using System.Collections.Generic;

namespace PrileNix.Contracts.Search
{
    /// <summary>
    /// Odpowiedź na zapytanie „szukaj wszędzie" – grupy trafień, każda z nich źródłem osobno.
    /// </summary>
    /// <param name="Query">Echo frazy użytkownika.</param>
    /// <param name="Groups">
    /// Grupy trafień, po jednej na źródło wyszukiwania.
    /// </param>
    public sealed record SearchResponse(
        string Query,
        IReadOnlyList<SearchGroupDto> Groups);
}
