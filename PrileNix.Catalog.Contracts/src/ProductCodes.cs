/*
 * Optional classification codes plus an init-only Annex15 flag, with None as a shared all-null
 * instance.
 */
namespace PrileNix.Catalog.Contracts;

public sealed record ProductCodes(string? Gtu, string? Cn, string? Pkwiu)
{
    public static readonly ProductCodes None = new(null, null, null);

    public bool Annex15 { get; init; }

    /// <summary>
    /// True only when all three codes are null and Annex15 is false, so None is empty.
    /// </summary>
    public bool IsEmpty => this.Gtu is null && this.Cn is null && this.Pkwiu is null && !this.Annex15;
}
