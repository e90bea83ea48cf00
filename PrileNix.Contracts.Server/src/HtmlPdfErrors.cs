namespace PrileNix.Contracts.Server;

/// <summary>Ошибки печати HTML-PDF.</summary>
public static class HtmlPdfErrors
{
    /// <summary>Браузер не найден.</summary>
    public const string BrowserMissing = "print_chromium_missing";

    /// <summary>Генерация PDF завершилась ошибкой браузера.</summary>
    public const string BrowserFailed = "print_chromium_failed";

    /// <summary>Проверяет, что код — ошибка браузера.</summary>
    /// <param name="code">Код ошибки.</param>
    public static bool IsNoBrowser(string? code) =>
        string.Equals(code, BrowserMissing, StringComparison.Ordinal)
        || string.Equals(code, BrowserFailed, StringComparison.Ordinal);
}
