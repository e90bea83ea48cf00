using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace PrileNix.Contracts.Server;

/// <summary>Публичное API.</summary>
public static class PublicApi
{
    /// <summary>Политика ограничения скорости запросов по умолчанию.</summary>
    public const string DefaultPolicy = "public";

    /// <summary>Жёсткая политика ограничения скорости запросов.</summary>
    public const string StrictPolicy = "public-strict";

    /// <summary>Заголовок для переноса CAPTCHA-токена из браузерной формы.</summary>
    public const string CaptchaHeader = "X-Captcha-Token";

    /// <summary>Включает строгое ограничение скорости запросов для конечных точек.</summary>
    /// <param name="builder">Конструктор конечных точек.</param>
    public static TBuilder WithStrictRateLimit<TBuilder>(this TBuilder builder)
        where TBuilder : IEndpointConventionBuilder
        => builder.RequireRateLimiting(StrictPolicy);

    /// <summary>Помечает конечную точку как требующую CAPTCHA-проверку.</summary>
    /// <param name="builder">Конструктор обработчика маршрутов.</param>
    public static RouteHandlerBuilder RequireCaptcha(this RouteHandlerBuilder builder)
        => builder.AddEndpointFilter<CaptchaFilter>();
}
