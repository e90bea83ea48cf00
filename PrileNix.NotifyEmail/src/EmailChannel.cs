/*
 * Sends notification messages by SMTP through System.Net.Mail. Plugin settings and the
 * user/password secrets are read on the first SettingsAsync call and kept in one cached record,
 * which both IsAvailableAsync and SendAsync go through. SendAsync checks that record, builds a
 * MailMessage with a plain-text body, an HTML alternative and any attachments, then sends it with
 * an SmtpClient set up from the same record. AddressOf turns a recipient's e-mail into a parsed
 * address, or null when there is none.
 */
using System.Net;
using System.Net.Mail;
using System.Text;
using Microsoft.Extensions.Logging;
using PrileNix.Contracts.Server;

namespace PrileNix.NotifyEmail;

/// <summary>
/// The built-in <c>email</c> notification channel — <c>System.Net.Mail.SmtpClient</c> over the settings
/// stored at <c>notify-email</c>. Sends multipart/alternative + attachments. The settings lookups are
/// cached per instance.
/// </summary>
public sealed class EmailChannel : INotificationChannel
{
    private readonly IPluginSettings _pluginSettings;
    private readonly IPluginSecrets _secrets;
    private readonly ILogger<EmailChannel> _logger;
    /// <summary>
    /// Null until the first SettingsAsync call and only ever set there, so later changes to the
    /// stored settings or secrets are not seen by this instance.
    /// </summary>
    private EmailSettings? _settings;

    /// <summary>Builds the channel around the root plugin settings (<c>notify-email/*</c>) + secrets (<c>user</c>/<c>password</c>) stores.</summary>
    public EmailChannel(IPluginSettings settings, IPluginSecrets secrets, ILogger<EmailChannel> logger)
    {
        _pluginSettings = settings;
        _secrets = secrets;
        _logger = logger;
    }

    /// <inheritdoc />
    public string Name => "email";

    /// <inheritdoc />
    public string? AddressOf(NotificationRecipient recipient)
    {
        string? email = recipient.Email;
        return email is not null && MailAddress.TryCreate(email.Trim(), out MailAddress? address)
            ? address.Address
            : null;
    }

    /// <summary>
    /// Available when SMTP is configured (host + from).
    /// </summary>
    public async Task<bool> IsAvailableAsync(CancellationToken cancellationToken) =>
        (await SettingsAsync(cancellationToken)).IsConfigured;

    /// <summary>The read + cached operator settings (host/port/TLS/from + the SMTP user/password secrets).</summary>
    public async Task<EmailSettings> SettingsAsync(CancellationToken cancellationToken)
    {
        if (_settings is not null) { return _settings; }
        PluginSettingsValues raw = await _pluginSettings.GetAsync(EmailSettingKeys.Key, cancellationToken);
        string? user = await _secrets.GetAsync(EmailSettingKeys.Key, EmailSettingKeys.UserName, cancellationToken);
        string? password = await _secrets.GetAsync(EmailSettingKeys.Key, EmailSettingKeys.Password, cancellationToken);
        // 587, true and 30 are passed as the fallbacks for port, STARTTLS and timeout in seconds.
        return _settings = new EmailSettings(
            raw.Text(EmailSettingKeys.Host),
            raw.Int(EmailSettingKeys.Port, 587),
            raw.Flag(EmailSettingKeys.StartTls, true),
            raw.Text(EmailSettingKeys.From),
            raw.Text(EmailSettingKeys.FromName),
            raw.Int(EmailSettingKeys.Timeout, 30),
            user,
            password);
    }

    /// <inheritdoc />
    public async Task SendAsync(NotificationMessage message, CancellationToken cancellationToken)
    {
        EmailSettings settings = await SettingsAsync(cancellationToken);
        // IsConfigured needs both Host and From to be non-blank.
        if (!settings.IsConfigured)
        {
            throw new InvalidOperationException(
                "The e-mail channel is not configured (Administration → Plugin settings → E-mail).");
        }

        using MailMessage mail = new()
        {
            From = new MailAddress(settings.From, settings.FromName, Encoding.UTF8),
            Subject = message.Subject,
            SubjectEncoding = Encoding.UTF8,
            // Plain-text body (the rendered Body) + an HTML alternative where line breaks survive.
            Body = message.Body,
            BodyEncoding = Encoding.UTF8,
            IsBodyHtml = false
        };
        mail.To.Add(new MailAddress(message.Address, message.RecipientName, Encoding.UTF8));

        // The body is HTML-encoded before line breaks are swapped, so any markup in the text shows
        // as literal text. CRLF is folded to LF first, so "a\r\nb" becomes "a<br>b" rather than
        // keeping a stray carriage return.
        string htmlBody = "<html><body style=\"font-family:sans-serif\">"
            + WebUtility.HtmlEncode(message.Body).Replace("\r\n", "\n", StringComparison.Ordinal)
                .Replace("\n", "<br>", StringComparison.Ordinal)
            + "</body></html>";
        mail.AlternateViews.Add(AlternateView.CreateAlternateViewFromString(htmlBody, Encoding.UTF8, "text/html"));

        foreach (NotificationFile attachment in message.Attachments)
        {
            // Each attachment's bytes are wrapped in a MemoryStream that is released when the
            // using MailMessage is disposed.
            mail.Attachments.Add(new Attachment(
                new MemoryStream(attachment.Content), attachment.FileName, attachment.ContentType));
        }

        using SmtpClient client = new(settings.Host, settings.Port)
        {
            EnableSsl = settings.UseStartTls,
            DeliveryMethod = SmtpDeliveryMethod.Network,
            Timeout = settings.TimeoutSeconds * 1000
        };
        // Credentials are set only when a user name is stored; otherwise the send is
        // unauthenticated.
        if (!string.IsNullOrEmpty(settings.UserName))
        {
            client.Credentials = new NetworkCredential(settings.UserName, settings.Password);
        }

        await client.SendMailAsync(mail, cancellationToken);
        // Runs only after SendMailAsync completes, because SMTP failures and cancellation
        // propagate to the caller as exceptions.
        _logger.LogInformation("E-mail \"{Subject}\" sent to {Address}.", message.Subject, message.Address);
    }
}
