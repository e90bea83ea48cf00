using System.Data.Common;
using Microsoft.EntityFrameworkCore;
using Npgsql;

namespace PrileNix.Contracts.Server;

/// <summary>Design-time DbContext only: no transaction, and a dead-but-valid connection string.</summary>
public sealed class DesignTimeDbSession : IDbSession
{
	public const string DefaultConnectionString =
		"Host=localhost;Port=5439;Database=prilenix;Username=prilenix;Password=prilenix";

	/// <summary>
	/// PRILENIX_DB overrides the default; the connection is created here but never opened.
	/// </summary>
	public DbConnection Connection { get; } = new NpgsqlConnection(
			Environment.GetEnvironmentVariable("PRILENIX_DB") ?? DefaultConnectionString
		);

	/// <summary>
	/// Design time has no session state to track.
	/// </summary>
	public void Enlist(DbContext context) { }

	public ValueTask DisposeAsync() => Connection.DisposeAsync();
}
