/*
 * Lists what stops a document type from being disabled. For "inventory.stocktaking" it counts
 * stocktakings that are Open or Counted. For any other key it finds each movement type whose
 * document key matches and counts draft movements of those types. Each nonzero count becomes one
 * localized message, and an empty list means nothing blocks.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using PrileNix.Contracts.Server;
using PrileNix.Inventory.Contracts;
using PrileNix.Inventory.Server.Domain;
using PrileNix.Inventory.Server.Infrastructure;

namespace PrileNix.Inventory.Server.Application;

/// <summary>
/// Использование типов движений и инвентаризации. Активные инвентаризации блокируют
/// отключение <c>inventory.stocktaking</c>; черновики движений блокируют отключение своего типа.
/// </summary>
internal sealed class InventoryDocumentTypeUsage : IDocumentTypeUsage
{
	private readonly InventoryDbContext db;
	private readonly IStringLocalizer localizer;

	public InventoryDocumentTypeUsage(InventoryDbContext db, IStringLocalizer localizer)
	{
		this.db = db;
		this.localizer = localizer;
	}

	/// <inheritdoc />
	public async Task<IReadOnlyList<string>> BlockersAsync(string documentType, CancellationToken cancellationToken = default)
	{
		var result = new List<string>();
		// Stocktaking returns early, so movement drafts are never counted for it.
		if (documentType == "inventory.stocktaking")
		{
			var active = await db.Stocktakings.CountAsync(
				s => s.Status == StocktakingStatus.Open || s.Status == StocktakingStatus.Counted, cancellationToken);
			if (active > 0)
			{
				result.Add(localizer["Inventory.TypeUsage.Stocktakings", active].Value);
			}

			return result;
		}

		// Several movement types may share one key, so all of them are collected. A type with no
		// key maps to null and never matches.
		var types = Enum.GetValues<StockMovementType>()
			.Where(t => Key(t) == documentType)
			.ToList();
		if (types.Count > 0)
		{
			var drafts = await db.StockMovements.CountAsync(
				m => types.Contains(m.Type) && m.Status == StockMovementStatus.Draft, cancellationToken);
			if (drafts > 0)
			{
				result.Add(localizer["Inventory.TypeUsage.Drafts", drafts].Value);
			}
		}

		return result;
	}

	/// <summary>
	/// An exception from DocumentType becomes null, so a type without a document key is skipped
	/// instead of failing the whole check.
	/// </summary>
	private static string? Key(StockMovementType type)
	{
		try
		{
			return StockMovementService.DocumentType(type);
		}
		catch (Exception)
		{
			return null;
		}
	}
}
