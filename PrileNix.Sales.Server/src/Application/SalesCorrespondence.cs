/*
 * Resolves sales document and order numbers to targets carrying a kind tag, Id, number and
 * customer Id, and resolves email addresses to customer Ids, reading the Sales context without
 * change tracking. Each method trims and deduplicates its input and returns an empty result when
 * nothing remains. Otherwise it runs two separate queries and merges their results in memory.
 */
using Microsoft.EntityFrameworkCore;

using PrileNix.Sales.Contracts;
using PrileNix.Sales.Server.Infrastructure;

namespace PrileNix.Sales.Server.Application;

/// <summary>
/// Корреспондентская отдача для других сервисов: по номерам документов и заказов Продаж отдаём идентификатор,
/// номер и Id контрагента, по email — Id контрагентов (по email самого контрагента и его контактов).
/// Без кросс-схемных EF-навигаций: Продажи только читают своё Sales.
/// </summary>
internal sealed class SalesCorrespondence : ISalesCorrespondence {
	private readonly SalesDbContext db;
	public SalesCorrespondence(SalesDbContext db) => this.db = db;

	public async Task<IReadOnlyList<CorrespondenceTarget>> ByNumbersAsync(IReadOnlyCollection<string> numbers, CancellationToken cancellationToken = default) {
		// Blank entries are dropped, so [" A1 ", "A1", " "] becomes ["A1"]. If nothing survives,
		// no query runs.
		var wanted = numbers.Select(n => n.Trim()).Where(n => n.Length > 0).Distinct().ToList();
		if (wanted.Count == 0) return Array.Empty<CorrespondenceTarget>();

		var docs = await this.db.Documents.AsNoTracking()
			.Where(d => wanted.Contains(d.Number))
			.Select(d => new CorrespondenceTarget("sales.document", d.Id, d.Number, d.CustomerId))
			.ToListAsync(cancellationToken);
		var orders = await this.db.Orders.AsNoTracking()
			.Where(o => wanted.Contains(o.Number))
			.Select(o => new CorrespondenceTarget("sales.order", o.Id, o.Number, o.CustomerId))
			.ToListAsync(cancellationToken);
		// Documents come before orders. A number used by both yields two targets, and an unmatched
		// number yields none.
		return [.. docs, .. orders];
	}

	public async Task<IReadOnlyDictionary<string, IReadOnlyList<Guid>>> CustomersByEmailAsync(IReadOnlyCollection<string> emails, CancellationToken cancellationToken = default) {
		// Lowering here and lowering stored emails in the queries below makes matching
		// case-insensitive.
		var wanted = emails.Select(e => e.Trim().ToLowerInvariant()).Where(e => e.Length > 0).Distinct().ToList();
		if (wanted.Count == 0) return new Dictionary<string, IReadOnlyList<Guid>>();

		var byCustomerEmail = await this.db.Customers.AsNoTracking()
			.Where(c => c.Email != null && wanted.Contains(c.Email.ToLower()))
			.Select(c => new { Email = c.Email!.ToLower(), c.Id })
			.ToListAsync(cancellationToken);

		// A contact match reports its owning customer's Id.
		var byContactEmail = await this.db.Customers.AsNoTracking().SelectMany(c => c.Contacts)
			.Where(k => k.Email != null && wanted.Contains(k.Email.ToLower()))
			.Select(k => new { Email = k.Email!.ToLower(), Id = k.CustomerId })
			.ToListAsync(cancellationToken);

		// Grouping by the lowered email merges both sources. Distinct collapses a customer found
		// through its own email and a contact with the same address. Unmatched emails get no key.
		return byCustomerEmail.Concat(byContactEmail)
			.GroupBy(x => x.Email)
			.ToDictionary(g => g.Key, g => (IReadOnlyList<Guid>)g.Select(x => x.Id).Distinct().ToList());
	}
}
