namespace PrileNix.Inventory.Contracts;

using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

/// <summary>Lookups used by internal inventory documents.</summary>
public interface IInternalDocumentLinks
{
    /// <summary>Searches sales orders by identification number.</summary>
    Task<InternalLinkOption> FindOrderAsync(string number, CancellationToken cancellationToken = default);

    /// <summary>Returns cost-center names by identifier.</summary>
    Task<string> CostCenterNameAsync(System.Guid id, CancellationToken cancellationToken = default);

    /// <summary>Returns active cost centers for reporting projections.</summary>
    Task<IReadOnlyList<InternalLinkOption>> CostCentersAsync(CancellationToken cancellationToken = default);
}
