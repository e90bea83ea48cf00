/*
 * Raises an automation event after an internal stock document has been posted. It reloads the
 * movement with its lines without tracking, then reads the warehouse code and the reason name. It
 * builds a payload of string fields plus a link back to the movement and passes it to the
 * automation service. Movements of other types, and movement ids that are not found, end the
 * handler quietly with no event.
 */
using Microsoft.EntityFrameworkCore;
using PrileNix.Contracts.Server;
using PrileNix.Inventory.Contracts;
using PrileNix.Inventory.Server.Infrastructure;

namespace PrileNix.Inventory.Server.Application;

/// <summary>
/// Событие автоматики «внутренний складской документ проведён» (<c>inventory.internal.posted</c>),
/// поднимаемое после фиксации проведения.
/// </summary>
internal sealed class InternalDocumentAutomation : IPostCommitEventHandler<StockMovementPostedEvent>
{
	private readonly InventoryDbContext db;
	private readonly IAutomationEvents automation;

	public InternalDocumentAutomation(InventoryDbContext db, IAutomationEvents automation)
	{
		this.db = db;
		this.automation = automation;
	}

	/// <inheritdoc />
	public async Task HandleAsync(StockMovementPostedEvent posted, CancellationToken cancellationToken)
	{
		// Movement types that are not internal raise no event.
		if (!InternalStockDocuments.IsInternal(posted.Type))
		{
			return;
		}

		// The lines are loaded because the payload's value is computed from the whole movement by
		// InternalDocumentService.Value.
		var movement = await db.StockMovements.AsNoTracking()
			.Include(m => m.Lines)
			.SingleOrDefaultAsync(m => m.Id == posted.MovementId, cancellationToken);
		// A movement that is no longer found is skipped without an exception.
		if (movement is null)
		{
			return;
		}

		// A missing warehouse becomes an empty string, so the payload field is never null.
		var warehouse = await db.Warehouses.AsNoTracking()
			.Where(w => w.Id == movement.WarehouseId)
			.Select(w => w.Code)
			.FirstOrDefaultAsync(cancellationToken) ?? "";
		// With no reason code the lookup is skipped, and the subject then uses the movement type's
		// name.
		var reason = movement.ReasonCode is null
			? null
			: await db.MovementReasons.AsNoTracking()
				.Where(r => r.Code == movement.ReasonCode)
				.Select(r => r.Name)
				.FirstOrDefaultAsync(cancellationToken);

		// The value uses two decimals and the invariant culture, so the separator is always a dot
		// whatever the server locale.
		await automation.RaiseAsync(new AutomationEvent(
			"inventory.internal.posted",
			posted.OccurredAt,
			new Dictionary<string, string>
			{
				["subject"] = $"{movement.Number} – {reason ?? movement.Type.ToString()}",
				["type"] = movement.Type.ToString(),
				["number"] = movement.Number,
				["reason"] = reason ?? "",
				["warehouse"] = warehouse,
				["value"] = InternalDocumentService.Value(movement).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
				["employee"] = movement.EmployeeName ?? "",
			},
			[new AutomationLink("inventory.movement", movement.Id, movement.Number)]), cancellationToken);
	}
}
