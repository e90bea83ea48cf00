namespace PrileNix.Inventory.Contracts;

using System.Threading;
using System.Threading.Tasks;

/// <summary>Application service for internal warehouse movements.</summary>
public interface IInternalStockDocuments
{
    /// <summary>Creates and posts an internal receipt or issue.</summary>
    Task<InternalStockDocumentResult> CreateAsync(InternalStockDocument document,
        CancellationToken cancellationToken = default);
}
