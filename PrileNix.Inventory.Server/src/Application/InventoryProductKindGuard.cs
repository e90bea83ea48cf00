/*
 * Refuses to turn a stocked product into a service while inventory data still refers to it. It
 * runs three existence checks in turn and throws a DomainException with the product code at the
 * first match. Returning normally means the change is allowed.
 */
using Microsoft.EntityFrameworkCore;
using PrileNix.Catalog.Contracts;
using PrileNix.Domain;
using PrileNix.Inventory.Contracts;
using PrileNix.Inventory.Server.Domain;
using PrileNix.Inventory.Server.Infrastructure;

namespace PrileNix.Inventory.Server.Application;

/// <summary>
/// Страж смены Товар → Сервис (<see cref="IProductKindGuard"/>): у складируемого товара не должно
/// быть остатка, резерва или движения в черновиках.
/// </summary>
internal sealed class InventoryProductKindGuard : IProductKindGuard
{
	private readonly InventoryDbContext db;

	public InventoryProductKindGuard(InventoryDbContext db)
	{
		this.db = db;
	}

	/// <inheritdoc />
	public async Task EnsureCanBecomeServiceAsync(Guid productId, string productCode, CancellationToken cancellationToken = default)
	{
		// Any nonzero on-hand or reserved quantity counts, negative values included.
		if (await db.StockLevels.AnyAsync(l => l.ProductId == productId && (l.OnHand != 0 || l.Reserved != 0), cancellationToken))
		{
			throw new DomainException("product_has_stock", productCode);
		}

		// Active reservations are checked on their own even when the levels show nothing reserved,
		// and they share the same error code.
		if (await db.StockReservations.AnyAsync(r => r.ProductId == productId && r.Status == ReservationStatus.Active, cancellationToken))
		{
			throw new DomainException("product_has_stock", productCode);
		}

		// Only draft movements block the change; posted movements holding the product do not.
		if (await db.StockMovements.AnyAsync(
			m => m.Status == StockMovementStatus.Draft && m.Lines.Any(l => l.ProductId == productId), cancellationToken))
		{
			throw new DomainException("product_in_draft_movement", productCode);
		}
	}
}
