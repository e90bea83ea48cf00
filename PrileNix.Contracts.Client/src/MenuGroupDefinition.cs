namespace PrileNix.Contracts.Client;

/// <summary>
/// Группа сайдбара (контейнер раскрывашки) с ключом локализации заголовка,
/// порядком и необязательной CSS-иконкой.
/// </summary>
/// <param name="Key">Ключ группы, на который ссылаются пункты.</param>
/// <param name="TitleKey">Ключ локализации заголовка.</param>
/// <param name="Order">Порядок группы в сайдбаре.</param>
/// <param name="IconCss">CSS-класс иконки (необязательно).</param>
public sealed record MenuGroupDefinition(string Key, string TitleKey, int Order, string? IconCss = null);

/// <summary>
/// Пункт сайдбара портала.
/// </summary>
/// <param name="GroupKey">Группа, в которую вложен пункт.</param>
/// <param name="TitleKey">Ключ локализации заголовка.</param>
/// <param name="Href">Адрес навигации.</param>
/// <param name="Order">Порядок пункта внутри группы.</param>
/// <param name="Permission">Необходимое право.</param>
/// <param name="IconCss">CSS-класс иконки пункта (необязательно).</param>
public sealed record MenuItemDefinition(
    string GroupKey,
    string TitleKey,
    string Href,
    int Order = 0,
    string? Permission = null,
    string? IconCss = null);
