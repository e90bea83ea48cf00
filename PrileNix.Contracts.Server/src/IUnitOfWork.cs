namespace PrileNix.Contracts.Server;

/// <summary>Транзакционная граница: изменение учётного состава и регистрация сохранения
/// не расходятся по процессам и не теряются при сбое. DbContext, инфраструктура записи и шины сообщений не «знают»
/// об открытой транзакции — она живёт на соединении AsyncLocal.
/// Здесь — только примитив; границы конкретных сценариев задаются не здесь.</summary>
public interface IUnitOfWork
{
    /// <summary>
    /// Reflects the transaction held in AsyncLocal, so it is true only within the async flow that
    /// opened it.
    /// </summary>
    bool IsActive { get; }

    Task<T> ExecuteAsync<T>(Func<CancellationToken, Task<T>> work, CancellationToken cancellationToken = default);
}

/// <summary>Пост-коммитный диспетчер: публикация событий доменной модели после фиксации транзакции.</summary>
public interface IPostCommitEventHandler<in TEvent> where TEvent : PrileNix.Contracts.Events.IDomainEvent
{
    /// <summary>
    /// Runs after commit, so the event reflects stored state; a failure here cannot undo the
    /// committed transaction.
    /// </summary>
    Task HandleAsync(TEvent domainEvent, CancellationToken cancellationToken);
}
