using System.Text.Json.Serialization;
using PrileNix.Contracts.Events;
using PrileNix.Contracts.Operations;

namespace PrileNix.Contracts.Server;

/// <summary>
/// Окно продолжительной операции с ходом: запись, журнал, сообщения хода.
/// Заводит и закрывает его вызывающий код — обычно служба очереди, обходящая обработчик задания.
/// </summary>
public interface IOperationHandle : IOperationProgress
{
    /// <summary>
    /// The operation record as it stands now, updated as steps and counts are reported.
    /// </summary>
    OperationDto Current { get; }

    /// <summary>Завершает: задание переходит в журнал с сообщениями хода.</summary>
    void Finish(OperationResult result);
}

/// <summary>Ход работы — то же самое снаружи задания и внутри его.</summary>
public interface IOperationProgress
{
    /// <summary>Одна строка хода; срабатывания одного ключа схлапываются в одну строку со счётчиком.</summary>
    void Step(string key, params object[] arguments);

    /// <summary>
    /// Total is optional: Count(40) reports 40 done with no known total, while Count(40, 100)
    /// reports 40 of 100.
    /// </summary>
    void Count(int done, int? total = null);
}
