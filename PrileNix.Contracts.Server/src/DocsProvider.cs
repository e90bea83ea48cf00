using PrileNix.Contracts.Documents;

namespace PrileNix.Contracts.Server;

/// <summary>
/// Each source reports the document keys for a single numbering scope, given by Scope.
/// </summary>
public interface INumberingScopeSource
{
    NumberingScope Scope { get; }

    /// <summary>Ключи областей нумерации, по которым ведут виды документов, — из реализации, не из базы: до заполнения прав модуля список уже полон.</summary>
    Task<IReadOnlyList<DocumentScope>> GetAsync(CancellationToken cancellationToken = default);
}

/// <summary>Доступ к одному документу — в платформе, не в каждом виде.</summary>
public interface INotificationFileSource
{
    /// <summary>
    /// The result may be null, so callers must handle a missing file for the record.
    /// </summary>
    Task<NotificationFile?> GetAsync(Guid recordId, CancellationToken cancellationToken);
}

/// <summary>Журнал параметров уведомления — в обе: список не должен сходить с картотекой.</summary>
public interface INotificationHistory
{
    /// <summary>
    /// Takes a whole collection of ids, so one call serves an entire list.
    /// </summary>
    Task<IReadOnlyList<NotificationState>> GetAsync(IReadOnlyCollection<Guid> ids, CancellationToken cancellationToken = default);
}
