using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Npgsql;
using PrileNix.Contracts.Events;
using PrileNix.Contracts.Server;
using PrileNix.Infrastructure.Events;

namespace PrileNix.Infrastructure.Persistence;

/// <summary>
/// Wraps work in a database transaction, saving any change and dispatching
/// the domain events raised by the aggregates involved. Serializable
/// conflicts are retried a few times.
/// </summary>
public sealed class UnitOfWork : IUnitOfWork
{
	/// <summary>
	/// Serializable conflicts usually succeed when retried; if the same transaction keeps
	/// failing it will fail again, so three attempts are enough.
	/// </summary>
	private const int MaxAttempts = 3;
	/// <summary>
	/// A loop of events that keep producing events must stop somewhere.
	/// </summary>
	private const int MaxEventRounds = 10;

	private DbSession session;
	private DomainEventDispatcher dispatcher;
	private ILogger<UnitOfWork> logger;

	public UnitOfWork(DbSession session, DomainEventDispatcher dispatcher, ILogger<UnitOfWork> logger)
	{
		this.session = session;
		this.dispatcher = dispatcher;
		this.logger = logger;
	}

	public bool IsActive { get; private set; }

	public async Task<T> ExecuteAsync<T>(Func<CancellationToken, Task<T>> work, CancellationToken cancellationToken = default)
	{
		// Nested calls join the outer transaction. Saving, events and retries are left to the
		// outermost call.
		if (this.IsActive)
		{
			return await work(cancellationToken);
		}
		var attempt = 1;
		while (true)
		{
			// Fresh per attempt, so events from a rolled-back attempt are never dispatched
			// post-commit.
			var events = new List<IDomainEvent>();
			await this.session.BeginTransactionAsync(cancellationToken);
			this.IsActive = true;
			T result;
			try
			{
				result = await work(cancellationToken);
				await this.SaveAndDispatchAsync(events, cancellationToken);
				await this.session.CommitAsync(cancellationToken);
			}
			catch (Exception exception)
			{
				// No token here, so a cancelled request still rolls back.
				await this.session.RollbackAsync();
				if (IsTransient(exception) && attempt < MaxAttempts)
				{
					this.logger.LogWarning(exception, "Concurrency conflict, retrying the unit of work (attempt {Attempt})", attempt);
					attempt++;
					continue;
				}
				throw;
			}
			finally
			{
				// Cleared on every exit, including a retry, so a failed call does not make later
				// calls run as nested.
				this.IsActive = false;
			}
			/// <summary>
			/// Post-commit handlers run only once the transaction has
			/// been committed.
			/// </summary>
			foreach (var domainEvent in events)
			{
				// Runs after commit and outside the retry, so a failing handler here cannot undo
				// the saved work.
				await this.dispatcher.DispatchPostCommitAsync(domainEvent, cancellationToken);
			}
			return result;
		}
	}

	private async Task SaveAndDispatchAsync(List<IDomainEvent> dispatched, CancellationToken cancellationToken)
	{
		/// <summary>
		/// Handlers often change state that triggers more events, so
		/// save and dispatch in rounds until nothing new is raised.
		/// </summary>
		for (int round = 0; round < MaxEventRounds; round++)
		{
			// Events are taken before saving and dispatched after every context is saved, so
			// handlers see this round's changes inside the transaction.
			var events = this.session.Contexts
				.SelectMany(c => c.ChangeTracker.Entries<PrileNix.Domain.AggregateRoot>())
				.SelectMany(e => e.Entity.DequeueDomainEvents())
				.ToList();
			foreach (var context in this.session.Contexts)
			{
				if (context.ChangeTracker.HasChanges())
				{
					await context.SaveChangesAsync(cancellationToken);
				}
			}
			// The last round's changes were already saved above before returning.
			if (events.Count == 0)
			{
				return;
			}
			foreach (var domainEvent in events)
			{
				await this.dispatcher.DispatchAsync(domainEvent, cancellationToken);
				dispatched.Add(domainEvent);
			}
		}
		throw new InvalidOperationException($"Domain events did not settle after {MaxEventRounds} rounds; handlers probably trigger each other in a loop.");
	}

	private static bool IsTransient(Exception exception)
	{
		if (exception is DbUpdateConcurrencyException)
		{
			return true;
		}
		if (exception is PostgresException postgres)
		{
			/// <summary>
			/// 40001 serialization failure, 40P01 deadlock.
			/// </summary>
			return postgres.SqlState is "40001" or "40P01";
		}
		return exception is DbUpdateException update
			&& update.InnerException is PostgresException inner
			&& inner.SqlState is "40001" or "40P01";
	}
}
