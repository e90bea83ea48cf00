namespace PrileNix.Contracts.Server;

/// <summary>Обработчик механизма заданий: шаблоны и загружаемые плагины. Выполняется только внутри блокировки.</summary>
public interface IScheduledJob
{
    /// <summary>
    /// Runs only under the scheduler lock; the token has no default and must be passed.
    /// </summary>
    Task<JobResult> ExecuteAsync(JobContext context, CancellationToken cancellationToken);
}
