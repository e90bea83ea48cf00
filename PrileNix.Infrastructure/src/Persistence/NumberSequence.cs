using Microsoft.EntityFrameworkCore;
using PrileNix.Contracts.Documents;
using PrileNix.Contracts.Server;
using PrileNix.Domain;

namespace PrileNix.Infrastructure.Persistence;

/// <summary>
/// Issues document numbers from the counters in core.number_sequences.
/// Each counter is keyed by document type, period and, where the type is
/// numbered per scope, by that scope. Numbers are taken with an upsert
/// inside the caller's unit of work.
/// </summary>
public sealed class NumberSequence : INumberSequence
{
	private CoreDbContext db;

	private IUnitOfWork unitOfWork;

	private DocumentTypeService types;

	private IBusinessCalendar calendar;

	private TimeProvider clock;

	public NumberSequence(
		CoreDbContext db,
		IUnitOfWork unitOfWork,
		DocumentTypeService types,
		IBusinessCalendar calendar,
		TimeProvider clock)
	{
		this.db = db;
		this.unitOfWork = unitOfWork;
		this.types = types;
		this.calendar = calendar;
		this.clock = clock;
	}

	public Task<string> NextAsync(
		string documentType,
		DateTimeOffset? date = null,
		CancellationToken cancellationToken = default) =>
		this.NextAsync(documentType, null, null, date, cancellationToken);

	public Task<string> NextAsync(
		string documentType,
		NumberingContext context,
		DateTimeOffset? date = null,
		CancellationToken cancellationToken = default) =>
		this.NextAsync(documentType, null, context, date, cancellationToken);

	/// <summary>Next number within the given scope.</summary>
	public Task<string> NextScopedAsync(
		string documentType,
		string scope,
		DateTimeOffset? date = null,
		CancellationToken cancellationToken = default)
	{
		if (string.IsNullOrWhiteSpace(scope))
		{
			throw new ArgumentException("A scope is required.", nameof(scope));
		}
		// Trimmed so scopes differing only in outer spaces share one counter.
		return this.NextAsync(documentType, scope.Trim(), null, date, cancellationToken);
	}

	public async Task<NumberingScope> ScopeAsync(string documentType, CancellationToken cancellationToken = default)
	{
		var (_, settings) = await this.types.ResolveAsync(documentType, cancellationToken);
		return settings.Scope;
	}

	/// <summary>
	/// Any issued counter for the distinct code, in any year or bucket,
	/// among the document types numbered apart. The
	/// counters record what was issued rather than what exists, so a
	/// number whose document was removed keeps its counter and stays
	/// unavailable.
	/// </summary>
	public async Task<bool> IsCodeUsedAsync(string code, CancellationToken cancellationToken = default)
	{
		// Slashes bound the code so it matches only a whole key segment.
		string part = "/" + code + "/";
		List<string> keys = await this.db.NumberSequences
			.AsNoTracking()
			.Where(s => s.Issued > 0 && s.Key.Contains(part))
			.Select(s => s.Key)
			.ToListAsync(cancellationToken);
		return keys.Any(k => this.types.NumberedApart.Any(t => k.StartsWith(t + part, StringComparison.Ordinal)));
	}

	/// <summary>
	/// Sets a document type's sequence so the next issued number is
	/// lastNumber + 1, without going below the high water mark of numbers
	/// already issued. Types numbered per scope cannot be set that way.
	/// </summary>
	public async Task ContinueAsync(
		string documentType,
		DateTimeOffset date,
		long lastNumber,
		CancellationToken cancellationToken = default)
	{
		var (type, settings) = await this.types.ResolveAsync(documentType, cancellationToken);
		if (type.Scoped)
		{
			throw new InvalidOperationException($"Document type '{documentType}' is numbered per scope.");
		}
		DateOnly day = DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(date, this.calendar.Zone).DateTime);
		string key = DocumentTypeService.CounterKey(type, settings, day, null);
		// GREATEST keeps both columns from moving back. With Value 50, lastNumber 40 leaves it at
		// 50 (next 51), while lastNumber 60 makes the next 61.
		await this.db.Database.ExecuteSqlAsync(
			$@"INSERT INTO core.number_sequences (""Key"", ""Value"", ""Issued"") VALUES ({key}, {lastNumber}, {lastNumber})
ON CONFLICT (""Key"") DO UPDATE SET ""Value"" = GREATEST(core.number_sequences.""Value"", EXCLUDED.""Value""),
    ""Issued"" = GREATEST(core.number_sequences.""Issued"", EXCLUDED.""Issued"")",
			cancellationToken);
	}

	private async Task<string> NextAsync(
		string documentType, string scope, NumberingContext? context, DateTimeOffset? date, CancellationToken cancellationToken)
	{
		// The counter update joins the caller's transaction, so a rollback also undoes the
		// increment.
		if (!this.unitOfWork.IsActive)
		{
			throw new InvalidOperationException("Document numbers must be generated inside a unit of work.");
		}
		var (type, settings) = await this.types.ResolveAsync(documentType, cancellationToken);
		if (!await this.types.IsEnabledAsync(type.Key, cancellationToken))
		{
			throw new DomainException("document_type_disabled", settings.Symbol);
		}
		if (type.Scoped != (scope != null))
		{
			throw new InvalidOperationException(
				$"Document type '{documentType}' is {(type.Scoped ? "" : "not ")}numbered per scope.");
		}
		// A type numbered by point of sale or warehouse takes its scope from the context,
		// replacing any scope passed in. A null context or a blank value is rejected.
		if (settings.Scope != NumberingScope.None)
		{
			scope = settings.Scope == NumberingScope.PointOfSale ? context?.PointOfSale : context?.Warehouse;
			if (string.IsNullOrWhiteSpace(scope))
			{
				throw new DomainException("document_scope_missing", settings.Symbol);
			}
		}
		// The period comes from the local day in the business zone: 22:30 UTC in a UTC+3 zone
		// counts as 01:30 the next day.
		DateOnly day = DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(date ?? this.clock.GetUtcNow(), this.calendar.Zone).DateTime);
		string key = DocumentTypeService.CounterKey(type, settings, day, scope);
		string historical = DocumentTypeService.LegacyCounterKey(type, settings, day) ?? key;
		// Atomic take-and-increment. A new key starts one past the legacy counter's Value, or at 1
		// when there is none or it is this same key; e.g. legacy at 41 gives 42. An existing key
		// goes up by one, e.g. Value 7 returns 8, and Issued follows. The conflicting row stays
		// locked until the caller's transaction ends, so concurrent callers get distinct numbers.
		List<long> numbers = await this.db.Database
			.SqlQuery<long>(
				$@"INSERT INTO core.number_sequences (""Key"", ""Value"", ""Issued"")
SELECT {key}, n, n FROM (SELECT COALESCE((SELECT ""Value"" FROM core.number_sequences WHERE ""Key"" = {historical} AND ""Key"" <> {key}), 0) + 1 AS n) AS first
ON CONFLICT (""Key"") DO UPDATE SET ""Value"" = core.number_sequences.""Value"" + 1, ""Issued"" = core.number_sequences.""Value"" + 1
RETURNING ""Value""")
			.ToListAsync(cancellationToken);
		string formatted = DocumentNumberFormat.Format(settings.Format, settings.Symbol, day, numbers[0], scope);
		/// <summary>
		/// Numbers of documents numbered per scope must not exceed
		/// 32 characters.
		/// </summary>
		return settings.Scope == NumberingScope.None || formatted.Length <= 32
			? formatted
			: throw new DomainException("document_number_too_long", formatted);
	}
}
