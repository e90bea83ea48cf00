using System.Data.Common;
using Microsoft.EntityFrameworkCore;

namespace PrileNix.Contracts.Server;

/// <summary>The database session of a scope: one connection that every plugin context shares.</summary>
public interface IDbSession : IAsyncDisposable
{
	/// <summary>The session's connection; contexts use it and never open one of their own.</summary>
	DbConnection Connection { get; }

	/// <summary>Joins a context to the session (and to its transaction, when one is open).</summary>
	void Enlist(DbContext context);
}
