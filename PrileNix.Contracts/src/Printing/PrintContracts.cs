using System;

namespace PrileNix.Contracts.Printing;

/// <summary>Редактируемый шаблон печатной формы.</summary>
public sealed record PrintTemplateDto(Guid Id, string Engine, string Name, int Version, bool IsActive, DateTimeOffset CreatedAt);

/// <summary>Сохранить новую версию шаблона: тот же Engine+Name, версия +1, становится активной, прежняя —
/// архив.</summary>
public sealed record SavePrintTemplateRequest(string Engine, string Name, string Content);

/// <summary>Вариант печатной формы с пометкой «по умолчанию».</summary>
public sealed record PrintVariantOptionDto(Guid Id, string Name, string Language, bool IsDefault);

/// <summary>Можно ли печатать. Клиент показывает <paramref name="Reason"/> как есть.</summary>
public sealed record PrintCheckDto(bool Allowed, string? Code, string? Reason);
