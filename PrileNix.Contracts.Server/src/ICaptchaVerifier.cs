namespace PrileNix.Contracts.Server;

/// <summary>Проверка ответа пользователя на CAPTCHA.</summary>
public interface ICaptchaVerifier
{
    /// <summary>Провайдер CAPTCHA.</summary>
    string Provider { get; }

    /// <summary>Публичный ключ сайта для отрисовки CAPTCHA в браузере.</summary>
    string SiteKey { get; }

    /// <summary>Адрес сценария CAPTCHA для браузера.</summary>
    string ScriptUrl { get; }

    /// <summary>Признак того, что CAPTCHA настроена; по умолчанию — true.</summary>
    Task<bool> IsConfiguredAsync(CancellationToken cancellationToken) => Task.FromResult(true);

    /// <summary>Проверяет токен CAPTCHA.</summary>
    /// <param name="token">Токен ответа пользователя на CAPTCHA.</param>
    /// <param name="remoteIp">IP-адрес пользователя.</param>
    /// <param name="cancellationToken">Токен отмены.</param>
    Task<bool> VerifyAsync(string? token, string? remoteIp, CancellationToken cancellationToken);

    /// <summary>Описание подключённой CAPTCHA для публикации на сайте.</summary>
    Task<CaptchaWidgetDto> GetWidgetAsync(CancellationToken cancellationToken)
        => Task.FromResult(new CaptchaWidgetDto(Provider, SiteKey, ScriptUrl));
}
