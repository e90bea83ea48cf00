namespace PrileNix.Contracts.Server;

/// <summary>Итог обработчика: журнал настроек занят ходом задания и не передаётся плагину, подключению и сообщению об ошибке.</summary>
public enum JobOutcome
{
    /// <summary>
    /// Only three outcomes; a Warning result is kept distinct from Failed.
    /// </summary>
    Succeeded,
    Warning,
    Failed,
}
