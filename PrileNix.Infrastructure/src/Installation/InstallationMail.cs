/*
 * Keeps the mail settings of the installation and sends mail with them. The settings live in the
 * single installation row of the system database, or in a field of this instance when no
 * SystemDatabase is given. SaveAsync checks and trims the request. It keeps the stored password
 * when none is given, protects the user name and password with the data protection provider,
 * writes the settings and returns them through GetAsync. SendAsync refuses to run until a host and
 * a sender are set. It builds a plain and an HTML body, then gives the message to Outbox when that
 * is set, and otherwise to an SmtpClient.
 */
using System.Net;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using PrileNix.Contracts.Api;
using PrileNix.Domain;

namespace PrileNix.Infrastructure.Installation;

/// <summary>Mail identity of the whole installation: the server, the sender, the credentials.
/// The user name and the password are stored protected.</summary>
public sealed class InstallationMail
{
    /// <summary>
    /// Protect and Unprotect both create their protector with this purpose, so a stored value
    /// unprotects only under this same string; any other value makes Unprotect yield null.
    /// </summary>
    private const string Purpose = "PrileNix.Installation.Mail";

    private readonly IDataProtectionProvider protection;
    private readonly ILogger<InstallationMail> logger;
    /// <summary>
    /// Null means standalone use: ReadAsync and WriteAsync then use the memory field instead of
    /// opening a database context.
    /// </summary>
    private readonly SystemDatabase? system;

    /// <summary>The account when there is no database – standalone use.</summary>
    private Settings memory;

    public InstallationMail(
        IDataProtectionProvider protection, ILogger<InstallationMail> logger, SystemDatabase? system = null)
    {
        this.protection = protection;
        this.logger = logger;
        this.system = system;
        // Starts with no host and no sender, port 587 and StartTls on, the same defaults as the
        // mail columns of InstallationRecord, so Configured is false until SaveAsync sets a host
        // and a sender.
        memory = new Settings(null, 587, true, null, null, null, null);
    }

    /// <summary>When set, takes the finished message instead of the e-mail server.</summary>
    internal Func<MailMessage, Task>? Outbox { get; set; }

    /// <summary>
    /// The password is never returned; the last field only tells whether one is stored. The user
    /// name is unprotected and comes back as null when the protector rejects it.
    /// </summary>
    public async Task<InstallationMailDto> GetAsync(CancellationToken cancellationToken)
    {
        var settings = await ReadAsync(cancellationToken);
        return new InstallationMailDto(
            settings.Host, settings.Port, settings.StartTls, settings.From, settings.FromName,
            settings.UserName is null ? null : Unprotect(settings.UserName),
            settings.Password is not null);
    }

    public async Task<bool> IsConfiguredAsync(CancellationToken cancellationToken) =>
        (await ReadAsync(cancellationToken)).Configured;

    public async Task<InstallationMailDto> SaveAsync(
        SaveInstallationMailRequest request, CancellationToken cancellationToken)
    {
        // Trim turns blank values into null, so an empty host switches outgoing mail off.
        var host = Trim(request.Host, 256);
        var from = Trim(request.From, 256);
        // A host needs a sender. A sender without a host is accepted and stored, but Configured
        // stays false.
        if (host is not null && from is null)
            throw new DomainException("installation_mail_from_required");
        if (from is not null && !MailAddress.TryCreate(from, out _))
            throw new DomainException("installation_mail_from_invalid", from);
        if (request.Port is < 1 or > 65535)
            throw new DomainException("installation_mail_port");

        var current = await ReadAsync(cancellationToken);
        var userName = Trim(request.UserName, 256);
        // ClearPassword removes the password and wins over a new one. An empty Password keeps the
        // stored value, which is already protected, as it is. Any other value is protected anew.
        var password = request.ClearPassword
            ? null
            : string.IsNullOrEmpty(request.Password) ? current.Password : Protect(request.Password);

        // The user name is protected again on each save. The password is dropped whenever the host
        // is null, so switching mail off also clears it.
        await WriteAsync(new Settings(
            host, request.Port, request.StartTls, from, Trim(request.FromName, 200),
            userName is null ? null : Protect(userName),
            host is null ? null : password), cancellationToken);
        // Reads back from the store, so the reply shows what was written rather than the request.
        return await GetAsync(cancellationToken);
    }

    public async Task SendAsync(
        string to, string? toName, string subject, string body, CancellationToken cancellationToken)
    {
        var settings = await ReadAsync(cancellationToken);
        if (!settings.Configured)
            throw new DomainException("installation_mail_missing");

        // From cannot be blank here because Configured was checked above; the display name may be
        // null.
        using var mail = new MailMessage
        {
            From = new MailAddress(settings.From!, settings.FromName, Encoding.UTF8),
            Subject = subject,
            SubjectEncoding = Encoding.UTF8,
            Body = body,
            BodyEncoding = Encoding.UTF8
        };
        mail.To.Add(new MailAddress(to, toName, Encoding.UTF8));

        // The HTML view is the HTML-encoded body with line breaks turned into br tags. For
        // example, "a<b\r\nc" becomes "a&lt;b<br>c". The plain text stays in Body.
        var html = "<html><body style=\"font-family:sans-serif\">"
            + WebUtility.HtmlEncode(body)
                .Replace("\r\n", "\n", StringComparison.Ordinal)
                .Replace("\n", "<br>", StringComparison.Ordinal)
            + "</body></html>";
        mail.AlternateViews.Add(AlternateView.CreateAlternateViewFromString(html, Encoding.UTF8, "text/html"));

        // With an Outbox set, the finished message goes there and nothing else happens: no SMTP
        // connection and no log entry. The message is disposed only after the outbox task
        // completes.
        if (Outbox is { } outbox)
        {
            await outbox(mail);
            return;
        }

        // EnableSsl follows StartTls, and the timeout is given in milliseconds, here 30 seconds.
        using var client = new SmtpClient(settings.Host, settings.Port)
        {
            EnableSsl = settings.StartTls,
            DeliveryMethod = SmtpDeliveryMethod.Network,
            Timeout = 30000
        };
        // Credentials are set only when a user name is stored. A password that is missing or that
        // cannot be unprotected is passed as null.
        if (settings.UserName is not null)
            client.Credentials = new NetworkCredential(
                Unprotect(settings.UserName),
                settings.Password is null ? null : Unprotect(settings.Password));

        try
        {
            await client.SendMailAsync(mail, cancellationToken);
        }
        catch (SmtpException exception)
        {
            // Only an SmtpException is logged and turned into a DomainException carrying the
            // server's message; other exceptions pass through unchanged.
            logger.LogWarning(exception, "The e-mail server of the installation {Host} refused a message", settings.Host);
            throw new DomainException("installation_mail_failed", exception.Message);
        }

        logger.LogInformation("E-mail of the installation \"{Subject}\" sent.", subject);
    }

    /// <summary>
    /// Returns null for null or blank input, otherwise the trimmed text cut to max characters. For
    /// example, "  abcd " with max 2 gives "ab".
    /// </summary>
    private static string? Trim(string? value, int max)
    {
        var trimmed = value?.Trim();
        if (string.IsNullOrEmpty(trimmed))
            return null;
        return trimmed.Length > max ? trimmed.Substring(0, max) : trimmed;
    }

    private string Protect(string value) => protection.CreateProtector(Purpose).Protect(value);

    /// <summary>
    /// Returns null instead of throwing when the protector rejects the value.
    /// </summary>
    private string? Unprotect(string value)
    {
        try
        {
            return protection.CreateProtector(Purpose).Unprotect(value);
        }
        catch (CryptographicException)
        {
            return null;
        }
    }

    /// <summary>
    /// Opens a fresh context on each call and disposes it in finally. With a database but no
    /// installation row yet, the in-memory defaults are returned.
    /// </summary>
    private async Task<Settings> ReadAsync(CancellationToken cancellationToken)
    {
        if (system is null)
            return memory;

        var db = system.CreateContext();
        try
        {
            var record = await db.Installation.AsNoTracking()
                .SingleOrDefaultAsync(r => r.Id == InstallationRecord.SingleId, cancellationToken);
            return record is null ? memory : new Settings(
                record.MailHost, record.MailPort, record.MailStartTls, record.MailFrom,
                record.MailFromName, record.MailUserName, record.MailPassword);
        }
        finally
        {
            await db.DisposeAsync();
        }
    }

    /// <summary>
    /// Needs the installation row to exist: SingleAsync throws when it is missing, whereas
    /// ReadAsync falls back to memory.
    /// </summary>
    private async Task WriteAsync(Settings settings, CancellationToken cancellationToken)
    {
        if (system is null)
        {
            memory = settings;
            return;
        }

        var db = system.CreateContext();
        try
        {
            var row = await db.Installation.SingleAsync(
                r => r.Id == InstallationRecord.SingleId, cancellationToken);
            row.MailHost = settings.Host;
            row.MailPort = settings.Port;
            row.MailStartTls = settings.StartTls;
            row.MailFrom = settings.From;
            row.MailFromName = settings.FromName;
            row.MailUserName = settings.UserName;
            row.MailPassword = settings.Password;
            await db.SaveChangesAsync(cancellationToken);
        }
        finally
        {
            await db.DisposeAsync();
        }
    }

    /// <summary>
    /// UserName and Password hold the protected form exactly as it is stored, never clear text.
    /// </summary>
    private sealed record Settings(
        string? Host, int Port, bool StartTls, string? From, string? FromName,
        string? UserName, string? Password)
    {
        /// <summary>The server and the sender alone make an account; without them outgoing
        /// mail stays off.</summary>
        public bool Configured => !string.IsNullOrWhiteSpace(Host) && !string.IsNullOrWhiteSpace(From);
    }
}
