using Microsoft.Extensions.DependencyInjection;
using PrileNix.Contracts.Server;
using PrileNix.Contracts.Settings;

namespace PrileNix.NotifyEmail;

/// <summary>
/// The built-in e-mail notification channel. Registers the <c>notify-email</c> plugin's settings (host,
/// port, TLS, from address, …) and the SMTP sender; <c>user</c> / <c>password</c> are <b>secrets</b>.
/// Messages go out as multipart/alternative (the plain-text rendered body, plus an HTML part where line
/// breaks are kept) with any attachments attached.
/// </summary>
public sealed class NotifyEmailPlugin : IServerPlugin
{
    /// <inheritdoc />
    public void ConfigureServices(PluginServiceContext context)
    {
        // Registers the sender, which reads the settings declared below, so both sides take their
        // keys from EmailSettingKeys.
        context.Services.AddNotificationChannel<EmailChannel>();

        // Port defaults to 587 within 1–65535, and timeout is in seconds, 30 by default within
        // 5–300. An empty From passes the rule because an unset sender only turns the channel off.
        // A non-empty one must parse as a mail address, or the form reports
        // notify_email_from_invalid.
        context.Services.AddPluginSettings(EmailSettingKeys.Key, "NotifyEmail.Settings")
            .Field(EmailSettingKeys.Host, "NotifyEmail.Settings.Host")                         // required to send
            .Number(EmailSettingKeys.Port, "NotifyEmail.Settings.Port", 587, 1, 65535)
            .Field(EmailSettingKeys.StartTls, "NotifyEmail.Settings.StartTls",
                ParameterType.Boolean, defaultValue: "true")
            .Field(EmailSettingKeys.From, "NotifyEmail.Settings.From")                         // required to send
            .Field(EmailSettingKeys.FromName, "NotifyEmail.Settings.FromName")
            .Number(EmailSettingKeys.Timeout, "NotifyEmail.Settings.Timeout", 30, 5, 300)
            .Secret(EmailSettingKeys.UserName, "NotifyEmail.Settings.UserName")
            .Secret(EmailSettingKeys.Password, "NotifyEmail.Settings.Password")
            .Rule(values => !string.IsNullOrEmpty(values.Text(EmailSettingKeys.From))
                && !System.Net.Mail.MailAddress.TryCreate(values.Text(EmailSettingKeys.From), out _)
                    ? "notify_email_from_invalid"
                    : null);
    }
}

/// <summary>The e-mail channel's operator settings (public ones from the settings record, secrets from the store).</summary>
public sealed record EmailSettings(
    string Host, int Port, bool UseStartTls, string From, string FromName,
    int TimeoutSeconds, string? UserName, string? Password)
{
    /// <summary>Host and from address are present — half-configured (one without the other) counts as off.</summary>
    public bool IsConfigured => !string.IsNullOrWhiteSpace(Host) && !string.IsNullOrWhiteSpace(From);
}
