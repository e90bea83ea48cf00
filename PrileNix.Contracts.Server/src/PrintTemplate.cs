namespace PrileNix.Contracts.Server;

/// <summary>Шаблон печати.</summary>
/// <param name="Id">Идентификатор шаблона печати.</param>
/// <param name="DefinitionKey">Ключ определения шаблона печати.</param>
/// <param name="Engine">Имя движка печати.</param>
/// <param name="Name">Название шаблона печати.</param>
/// <param name="Content">Содержимое шаблона печати.</param>
/// <param name="Version">Версия шаблона печати.</param>
public sealed record PrintTemplate(
    Guid Id,
    string DefinitionKey,
    string Engine,
    string Name,
    string Content,
    int Version);

/// <summary>Опции печати HTML-PDF.</summary>
/// <param name="Watermark">Водяной знак.</param>
/// <param name="PageNumbers">Выводить ли номера страниц.</param>
/// <param name="Margins">Использовать ли поля страницы.</param>
public sealed record HtmlPdfOptions(
    string? Watermark = null,
    bool PageNumbers = true,
    bool Margins = true);
