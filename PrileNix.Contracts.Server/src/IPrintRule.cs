using PrileNix.Domain;

namespace PrileNix.Contracts.Server;

/// <summary>Блокировка печати записи.</summary>
/// <param name="Code">Код блокировки печати.</param>
/// <param name="Arguments">Аргументы блокировки печати.</param>
public sealed record PrintBlock(string Code, params object[] Arguments);

/// <summary>Попытка печати заблокированной записи.</summary>
public sealed class PrintBlockedException : DomainException
{
    /// <summary>Причина блокировки.</summary>
    public PrintBlock Block { get; }

    public PrintBlockedException(PrintBlock block) : base(block.Code, block.Arguments) => Block = block;
}

/// <summary>Правило печати: блокировка печати записи и дополнение документа.</summary>
public interface IPrintRule
{
    /// <summary>Возвращает блокировку печати записи или null, если печать разрешена.</summary>
    /// <param name="definition">Определение печатной формы.</param>
    /// <param name="recordId">Идентификатор записи.</param>
    /// <param name="cancellationToken">Токен отмены.</param>
    Task<PrintBlock?> BlockAsync(string definition, Guid recordId, CancellationToken cancellationToken);

    /// <summary>Дополняет документ печати.</summary>
    /// <param name="definition">Определение печатной формы.</param>
    /// <param name="recordId">Идентификатор записи.</param>
    /// <param name="document">Документ для печати.</param>
    /// <param name="context">Контекст печати.</param>
    /// <param name="cancellationToken">Токен отмены.</param>
    Task AugmentAsync(string definition, Guid recordId, PrintDocument document, PrintContext context, CancellationToken cancellationToken)
        => Task.CompletedTask;
}
