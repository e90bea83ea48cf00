namespace PrileNix.Contracts.Server;

/// <summary>Движок печати.</summary>
public interface IPrintEngine
{
    /// <summary>Имя движка печати.</summary>
    string Name { get; }

    /// <summary>Признак того, что движок использует шаблоны печати.</summary>
    bool UsesTemplates { get; }

    /// <summary>Пример шаблона печати.</summary>
    string? SampleTemplate => null;

    /// <summary>Рендерит документ.</summary>
    /// <param name="document">Документ для печати.</param>
    /// <param name="context">Контекст печати.</param>
    /// <param name="template">Шаблон печати.</param>
    /// <param name="format">Формат печати.</param>
    /// <param name="cancellationToken">Токен отмены.</param>
    Task<byte[]> RenderAsync(
        PrintDocument document,
        PrintContext context,
        PrintTemplate? template,
        PrintFormat format,
        CancellationToken cancellationToken);
}
