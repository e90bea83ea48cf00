namespace PrileNix.Finance.Contracts;

/// <summary>The data source of the "VAT on costs" report — the issued cost documents of Operational costs, by the date the document was issued.</summary>
public interface ICostVatRegister
{
    /// <summary>The cost documents of Operational costs issued within the given range.</summary>
    Task<IReadOnlyList<CostVatDocument>> ListAsync(DateOnly from, DateOnly to, CancellationToken cancellationToken = default);
}
