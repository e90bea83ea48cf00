using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Query.SqlExpressions;
using Npgsql.EntityFrameworkCore.PostgreSQL.Storage.Internal.Mapping;

namespace PrileNix.Contracts.Server;

/// <summary>
/// Time-zone aware date conversion, usable only inside EF queries. It translates to
/// `date(timezone(zone, value))` — the calendar day of the instant in that zone.
/// </summary>
public static class DbTime
{
	/// <summary>Server-side only; never call directly.</summary>
	public static DateOnly LocalDate(DateTimeOffset value, string timeZone) =>
		throw new InvalidOperationException("DbTime.LocalDate can only be used in database queries.");

	internal static void Register(ModelBuilder modelBuilder)
	{
		// Looked up by name only; adding an overload of LocalDate would make this lookup
		// ambiguous.
		var method = typeof(DbTime).GetMethod(nameof(LocalDate))!;
		// PostgreSQL's timezone takes the zone first, so the arguments are swapped: LocalDate(v,
		// "Europe/Paris") becomes date(timezone('Europe/Paris', v)). A null value or zone yields a
		// null date.
		modelBuilder
			.HasDbFunction(method)
			.HasStoreType("date")
			.HasTranslation(args =>
				new SqlFunctionExpression(
					"date",
					[
						new SqlFunctionExpression(
							"timezone",
							[args[1], args[0]],
							nullable: true,
							argumentsPropagateNullability: [true, true],
							typeof(DateTime),
							NpgsqlTimestampTypeMapping.Default
						),
					],
					nullable: true,
					argumentsPropagateNullability: [true],
					typeof(DateOnly),
					null
				)
			);
	}
}
