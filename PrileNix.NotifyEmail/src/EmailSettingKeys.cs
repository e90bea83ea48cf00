using Microsoft.Extensions.DependencyInjection;
using PrileNix.Contracts.Server;

namespace PrileNix.NotifyEmail;

/// <summary>
/// The <c>notify-email</c> plugin's settings keys — passed both to
/// <see cref="PluginSettingsServiceCollectionExtensions.AddPluginSettings(IServiceCollection,string,string?,string?)">AddPluginSettings</see>
/// (to declare the form) and to <see cref="EmailChannel.SettingsAsync">SettingsAsync</see> (to read the values).
/// </summary>
public static class EmailSettingKeys
{
    /// <summary>The plugin key.</summary>
    public const string Key = "notify-email";
    /// <summary>SMTP server host name.</summary>
    public const string Host = "host";
    /// <summary>SMTP server port (587 by default; 465/SMTPS isn't distinguished — use STARTTLS).</summary>
    public const string Port = "port";
    /// <summary>Issue STARTTLS after connect (kept separate so operators on a relay without TLS can turn it off).</summary>
    public const string StartTls = "starttls";
    /// <summary>The <b>From:</b> address.</summary>
    public const string From = "from";
    /// <summary>The optional <b>From:</b> display name.</summary>
    public const string FromName = "from_name";
    /// <summary>The per-send timeout, in seconds.</summary>
    public const string Timeout = "timeout";
    /// <summary>The SMTP user — a <b>secret</b>.</summary>
    public const string UserName = "user";
    /// <summary>The SMTP password — a <b>secret</b>.</summary>
    public const string Password = "password";
}
