namespace PrileNix.Contracts.Server;

/// <summary>
/// Поиск того, что прикрепить к печатному документу: единственная реализация — поставщик печатных макетов;
/// его обслуживают два потребителя — блок «Вложения» и установка печатного макета.
/// В платформе нет второй реализации под отдельную таблицу вида и нет запасного списка готовых файлов.
/// </summary>
public interface IPrintVariants
{
    /// <summary>Вид одного экземпляра документа: формат и наполнение текстового представления.</summary>
    Task<PrintVariantChoice> ResolveAsync(PrintVariantQuery query, CancellationToken cancellationToken);

    /// <summary>Все установленные виды вида документа, основные — первыми: отдельный источник для окна установки в печать.</summary>
    Task<IReadOnlyList<PrintVariantSummary>> ListAsync(string definitionKey, CancellationToken cancellationToken);
}
