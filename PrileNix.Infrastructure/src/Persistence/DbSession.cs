/*
 * Shares one Npgsql connection per scope among enlisted EF contexts. The connection is created
 * lazily from the data source for the current database key. BeginTransactionAsync opens it and
 * attaches one transaction to every enlisted context, and contexts enlisted later join that
 * transaction in Enlist. CommitAsync or RollbackAsync detach and dispose the transaction and close
 * the connection, and rollback also clears tracked changes.
 */
using System.Data.Common;
using Microsoft.EntityFrameworkCore;
using Npgsql;
using PrileNix.Contracts.Server;
using PrileNix.Infrastructure.Licensing;

namespace PrileNix.Infrastructure.Persistence;

/// <summary>The per-request database session, bound to the database the user picked at sign-in.</summary>
/// <remarks>
/// The database key is resolved when the connection is used. A request that never opens the company database
/// never asks for the picked one.
/// </remarks>
public sealed class DbSession(
    DatabaseCatalog databases,
    ICurrentDatabase current,
    WriteGuard? guard = null) : IDbSession
{
    private readonly List<DbContext> _contexts = [];
    private NpgsqlConnection? _connection;
    private NpgsqlTransaction? _transaction;
    private string? _database;

    public DbConnection Connection
    {
        get
        {
            // The key is read on every access, so if it changes after the connection exists, this
            // throws rather than serving another database.
            var key = current.Key;
            if (_connection is null)
            {
                _connection = databases.DataSource(key).CreateConnection();
                _database = key;
            }
            else if (_database != key)
            {
                throw new InvalidOperationException($"The scope uses database '{_database}', not '{key}'.");
            }
            return _connection;
        }
    }
    /// <summary>
    /// Returns a copy, so a caller iterating it is unaffected by later Enlist calls.
    /// </summary>
    public IReadOnlyList<DbContext> Contexts => _contexts.ToArray();

    public void Enlist(DbContext context)
    {
        _contexts.Add(context);
        if (guard is not null)
        {
            // Runs before each save on this context, so the guard can stop writes.
            context.SavingChanges += (_, _) => guard.EnsureWritable();
        }

        if (_transaction is not null)
        {
            context.Database.UseTransaction(_transaction);
        }
    }

    public async Task BeginTransactionAsync(CancellationToken cancellationToken)
    {
        var connection = (NpgsqlConnection)Connection;
        if (connection.State != System.Data.ConnectionState.Open)
        {
            await connection.OpenAsync(cancellationToken);
        }

        _transaction = await connection.BeginTransactionAsync(cancellationToken);
        foreach (var context in _contexts)
        {
            await context.Database.UseTransactionAsync((DbTransaction)_transaction, cancellationToken);
        }
    }

    public async Task CommitAsync(CancellationToken cancellationToken)
    {
        // BeginTransactionAsync must have run first; otherwise _transaction is null and this
        // throws.
        await _transaction!.CommitAsync(cancellationToken);
        await EndTransactionAsync();
    }

    public async Task RollbackAsync()
    {
        if (_transaction is null)
        {
            return;
        }

        try
        {
            await _transaction.RollbackAsync();
        }
        finally
        {
            await EndTransactionAsync();
            // Clearing stops entities changed inside the rolled-back transaction from being saved
            // later.
            foreach (var context in _contexts)
            {
                context.ChangeTracker.Clear();
            }
        }
    }

    private async Task EndTransactionAsync()
    {
        foreach (var context in _contexts)
        {
            // Detaches first so no context keeps the transaction that is disposed next.
            await context.Database.UseTransactionAsync(null);
        }

        await _transaction!.DisposeAsync();
        _transaction = null;
        // The next BeginTransactionAsync sees the closed state and reopens the connection.
        await _connection!.CloseAsync();
    }

    public async ValueTask DisposeAsync()
    {
        if (_transaction is not null)
        {
            await _transaction.DisposeAsync();
        }

        if (_connection is not null)
        {
            await _connection.DisposeAsync();
        }
    }
}
