namespace PrileNix.Contracts.Client;

/// <summary>
/// Индикатор пункта меню, отображаемый поверх пункта меню.
/// </summary>
/// <param name="Href">Ссылка пункта меню.</param>
/// <param name="Endpoint">Адрес источника счётчика/индикатора.</param>
/// <param name="Permission">Право доступа, разрешающее запрос индикатора.</param>
/// <param name="NoticeSource">Источник уведомления.</param>
public sealed record MenuBadgeDefinition(string Href, string Endpoint, string? Permission = null, string? NoticeSource = null);
