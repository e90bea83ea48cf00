namespace PrileNix.Contracts.Server;

/// <summary>
/// Печать табличного представления экранной формы: одно табличное описание дают и экранная таблица, и печатный табличный документ,
/// и табличный отчёт.
/// </summary>
public interface ITablePrintEngine
{
    Task<byte[]> RenderAsync(PrintTable table, PrintContext context, CancellationToken cancellationToken);
}

/// <summary>Форматы печати.</summary>
public enum PrintFormat
{
    /// <summary>
    /// The only format; rendering in any other format requires a new member here.
    /// </summary>
    Pdf,
}

/// <summary>Выравнивание графы: от него зависит раскладка колонок бумаги.</summary>
public enum PrintAlign
{
    Left,
    Center,
    Right,
}
