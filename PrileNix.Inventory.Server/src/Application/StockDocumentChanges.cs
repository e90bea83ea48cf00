/*
 * Reads the lines of stock documents and passes changes and deletions of those documents to the
 * movement service. Reads query the database context directly without tracking. Changes and
 * deletions run inside the unit of work's ExecuteAsync, which receives a delegate and supplies the
 * cancellation token that delegate uses.
 */
using Microsoft.EntityFrameworkCore;
using PrileNix.Contracts.Server;
using PrileNix.Inventory.Contracts;
using PrileNix.Inventory.Server.Domain;
using PrileNix.Inventory.Server.Infrastructure;

namespace PrileNix.Inventory.Server.Application;

/// <summary>
/// Реализация контракта чтения, изменения и удаления складских документов.
/// Изменение и удаление выполняются в единице работы (<see cref="IUnitOfWork"/>),
/// сама логика — в <see cref="StockMovementService"/>.
/// </summary>
internal sealed class StockDocumentChanges : IStockDocumentChanges
{
    private readonly StockMovementService _movements;
    private readonly InventoryDbContext _db;
    private readonly IUnitOfWork _unitOfWork;

    public StockDocumentChanges(
        StockMovementService movements,
        InventoryDbContext db,
        IUnitOfWork unitOfWork)
    {
        _movements = movements;
        _db = db;
        _unitOfWork = unitOfWork;
    }

    public async Task<IReadOnlyDictionary<Guid, IReadOnlyList<StockQuantity>>> GetLinesAsync(
        IEnumerable<Guid> movementIds,
        CancellationToken cancellationToken = default)
    {
        // Distinct removes repeated ids, so each appears once in the query filter. Ids with no
        // matching document are simply absent from the returned dictionary.
        List<Guid> ids = movementIds.Distinct().ToList();
        // AsNoTracking fits here because the entities are only projected, never modified, and
        // Include loads each document's lines in the same query.
        var movements = await _db.StockMovements.AsNoTracking()
            .Include(m => m.Lines)
            .Where(m => ids.Contains(m.Id))
            .ToListAsync(cancellationToken);

        // A document with no lines maps to an empty list rather than being omitted.
        return movements.ToDictionary(
            m => m.Id,
            m => (IReadOnlyList<StockQuantity>)m.Lines
                .Select(l => new StockQuantity(l.ProductId, l.Quantity))
                .ToList());
    }

    /// <summary>
    /// The service call uses the token the unit of work passes in as ct, not the caller's token
    /// directly.
    /// </summary>
    public Task ChangeAsync(
        Guid movementId,
        IReadOnlyCollection<StockQuantity> lines,
        IReadOnlyDictionary<Guid, decimal> prices,
        string? note,
        CancellationToken cancellationToken = default)
        => _unitOfWork.ExecuteAsync(
            ct => _movements.ChangeDocumentAsync(movementId, lines, prices, note, ct),
            cancellationToken);

    public Task DeleteAsync(Guid movementId, CancellationToken cancellationToken = default)
        => _unitOfWork.ExecuteAsync(
            ct => _movements.DeleteDocumentAsync(movementId, ct),
            cancellationToken);
}
