namespace PrileNix.Mail.Server.Application;

public static partial class MailText
{
    /// <summary>
    /// The HTML body made safe to show (scripts, handlers and foreign schemes removed by
    /// <see cref="MailHtml.Clean"/>); images were already dealt with by the caller. Null stays null.
    /// </summary>
    public static string? Sanitize(string? html) =>
        html is null ? null : MailHtml.Clean(html, new Dictionary<string, string>(), showImages: true).Html;
}
