using System.Runtime.InteropServices;
using PrileNix.Contracts.Server;
using PrileNix.Domain;
using PrileNix.Sales.Contracts;
using PrileNix.Sales.Server.Domain;
using PrileNix.Sales.Server.Infrastructure;
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.Http;

namespace PrileNix.Sales.Server.Application;

public sealed class DocumentPoints : IDocumentPoints
{
	private readonly SalesDbContext db;
	private readonly PointOfSaleService service;
	private readonly IAutomaticPointOfSale automatic;
	private readonly ICurrentUser user;
	private readonly IHttpContextAccessor? http;


	public DocumentPoints(SalesDbContext db, PointOfSaleService points, IAutomaticPointOfSale automatic,
		ICurrentUser user, IHttpContextAccessor? http = null)
	{
		this.db = db;
		service = points;
		this.automatic = automatic;
		this.user = user;
		this.http = http;
	}


	async Task<PointOfSaleSnapshot> IDocumentPoints.RequireAsync(Guid? requested, Guid? warehouseId,
		bool preferWarehouse, CancellationToken cancellationToken)
	{
		var point = await RequireAsync(requested, warehouseId, preferWarehouse, cancellationToken);
		return new PointOfSaleSnapshot(point.Id, point.Code, point.Name, point.IsActive)
			{ WarehouseId = point.WarehouseId };
	}


	/// <summary>
	///   A plugin might run in an operation of a point of sale.
	/// </summary>
	public async Task<PointOfSale> OfPluginAsync(Guid pointOfSaleId, CancellationToken cancellationToken) =>
		await service.ResolveAsync(pointOfSaleId, null, cancellationToken);


	public async Task<PointOfSale> RequireAsync(Guid? requested, Guid? warehouseId, bool preferWarehouse,
		CancellationToken cancellationToken)
	{
		// A requested point of sale is used, checked against the employee's assignment.
		if (requested is { } id)
		{
			// Customers pass a null staff id, so no assignment check applies to them.
			return await service.ResolveAsync(id, StaffId, cancellationToken);
		}

		// No employee - the point of sale is chosen automatically.
		if (StaffId is not { } staff)
		{
			// Without an employee and without an automatic choice no point can be set, so the
			// document is rejected.
			if (await automatic.GetAsync(warehouseId, cancellationToken) is not { } point)
			{
				throw new DomainException("point_of_sale_required");
			}

			return await service.ResolveAsync(point, null, cancellationToken);
		}

		// Backoffice - the user's own points of sale are used.
		var mine = await MineAsync(staff, cancellationToken);

		if (mine.Count == 0)
		{
			throw new DomainException("point_of_sale_none");
		}

		// The point of sale named by the request or the one serving the warehouse, whichever is preferred.
		var named = mine.FirstOrDefault(p => p.Id == CurrentId);
		// Several points may serve the warehouse; the first in MineAsync's order wins, so the
		// default point beats the others.
		var serving = warehouseId is { } warehouse ? mine.FirstOrDefault(p => p.HasWarehouse(warehouse)) : null;

		// With neither a named nor a serving point, mine[0] is taken. That is the user's default
		// point, since MineAsync sorts the default one first.
		return (preferWarehouse ? serving ?? named : named ?? serving) ?? mine[0];
	}


	/// <summary>
	///   Checks whether the document can be corrected at the point in question.
	/// </summary>
	public async Task EnsureWorksAtAsync(Guid pointOfSaleId, Guid? requested = null,
		CancellationToken cancellationToken = default)
	{
		// Customers are never checked here. Without an HTTP context the claim test is not true, so
		// the current user counts as staff.
		if (StaffId is not { } staff)
		{
			return;
		}

		var point = await db.PointsOfSale.AsNoTracking()
			.Include(p => p.Users)
			.SingleOrDefaultAsync(p => p.Id == pointOfSaleId, cancellationToken);

		if (point == null)
		{
			return;
		}

		if (!point.IsAssigned(staff))
		{
			throw new DomainException("correction_other_point", point.Code, point.Name);
		}

		// An inactive point skips the comparison with the current point, so only the assignment
		// matters. A requested id takes precedence over the header.
		if (point.IsActive && (requested ?? CurrentId) is { } current && point.Id != current)
		{
			throw new DomainException("correction_other_point", point.Code, point.Name);
		}
	}


	/// <summary>
	///   The warehouses of the points of sale available to the current employee.
	/// </summary>
	public async Task<IReadOnlySet<Guid>?> WarehousesAsync(CancellationToken cancellationToken)
	{
		if (StaffId is not { } staff)
		{
			return null;
		}

		var mine = await MineAsync(staff, cancellationToken);

		// When the header names one of the user's points, only that point's warehouses count.
		// Otherwise DefaultIfEmpty yields a single null, and the warehouses of all the user's
		// points are joined. A user with no points gets an empty set, while customers get null.
		return mine.Where(p => p.Id == CurrentId).DefaultIfEmpty(null).SelectMany(p => p?.WarehouseIds ?? mine.SelectMany(q => q.WarehouseIds)).ToHashSet();
	}


	/// <summary>
	///   Whether the employee works at the point in question.
	/// </summary>
	public async Task<bool> WorksAtAsync(Guid pointOfSaleId, CancellationToken cancellationToken) =>
		StaffId is not { } staff ||
		await db.PointsOfSale.AnyAsync(p => p.Id == pointOfSaleId && p.IsActive &&
			p.Users.Any(u => u.UserId == staff), cancellationToken);


	/// <summary>
	///   The employee's user for a backoffice token - null for a client contact.
	/// </summary>
	private Guid? StaffId => http?.HttpContext?.User.HasClaim(c => c.Type == "customer") != true ? user.UserId : null;

	/// <summary>
	///   The point of sale named by the backoffice request header.
	/// </summary>
	private Guid? CurrentId => Guid.TryParse(http?.HttpContext?.Request.Headers["X-Point-Of-Sale"].ToString(), out var id) ? id : null;


	/// <summary>
	///   The points of sale of a user - the default one first.
	/// </summary>
	private async Task<IReadOnlyList<PointOfSale>> MineAsync(Guid userId, CancellationToken cancellationToken) =>
		(await db.PointsOfSale.AsNoTracking().Include(p => p.Users).Include(p => p.Warehouses)
			.Where(p => p.IsActive && p.Users.Any(u => u.UserId == userId))
			.ToListAsync(cancellationToken))
			.OrderByDescending(p => p.IsDefaultOf(userId)).ThenBy(p => p.Order).ThenBy(p => p.Code, StringComparer.Ordinal).ToList();
}
