using System.Collections.Generic;

namespace PrileNix.Contracts.Search
{
    /// <summary>
    /// Jedna grupa wyników przeszukiwania globalnego – wszystkie dopasowania z tej samej
    /// encji (np. wszyscy klienci albo wszystkie faktury z bieżącego roku).
    /// <para>
    /// Blazor dostaje tu <b>gotowe dane do wyrenderowania</b>: źródło odpowiada za
    /// tłumaczenie nagłówka grupy i za samą treść każdego dopasowania, żeby frontend nie
    /// musiał wiedzieć nic o strukturze poszczególnych encji.
    /// </para>
    /// </summary>
    /// <param name="Key">
    /// Stabilny identyfikator źródła (<c>Customers</c>, <c>Invoices</c>, ...).
    /// </param>
    /// <param name="LabelKey">Klucz lokalizacji nazwy grupy.</param>
    /// <param name="Hits">
    /// Dopasowania znalezione przez źródło tej grupy.
    /// </param>
    /// <param name="Failed">
    /// <c>true</c>, gdy źródło tej grupy nie odpowiedziało.
    /// </param>
    public sealed record SearchGroupDto(
        string Key,
        string LabelKey,
        IReadOnlyList<SearchHitDto> Hits,
        bool Failed = false);
}
