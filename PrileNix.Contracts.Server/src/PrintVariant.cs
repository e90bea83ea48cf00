namespace PrileNix.Contracts.Server;

/// <summary>Одна форма печати записи.</summary>
/// <param name="Id">Идентификатор формы печати.</param>
/// <param name="Name">Название формы печати.</param>
/// <param name="Language">Язык формы печати.</param>
/// <param name="IsDefault">Признак того, что форма печати выбрана по умолчанию.</param>
public sealed record PrintVariantSummary(
    Guid Id,
    string Name,
    string Language,
    bool IsDefault);

/// <summary>Форма печати вместе с шаблоном для выбранного движка.</summary>
/// <param name="Id">Идентификатор формы печати.</param>
/// <param name="Name">Название формы печати.</param>
/// <param name="Engine">Имя движка печати.</param>
/// <param name="Language">Язык формы печати.</param>
/// <param name="Options">Опции печати.</param>
/// <param name="Template">Шаблон печати.</param>
public sealed record PrintVariantChoice(
    Guid Id,
    string Name,
    string Engine,
    string Language,
    PrintOptions Options,
    PrintTemplate Template);
