using MailKit;
using MailKit.Net.Imap;
using MailKit.Net.Smtp;
using MailKit.Security;
using PrileNix.Domain;
using PrileNix.Mail.Server.Infrastructure;
using PrileNix.Mail.Contracts;

namespace PrileNix.Mail.Server.Application;

/// <summary>
/// Hesabın IMAP ve SMTP bağlantılarını açan ortak fabrika.
/// </summary>
public static class MailConnector
{
    /// <summary>Sunucunun yanıtsız kalmasına karşı en üst sınır.</summary>
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);

    public static async Task<ImapClient> ImapAsync(
        MailAccount account,
        (string UserName, string Password) login,
        CancellationToken cancellationToken)
    {
        // MailKit takes the timeout in milliseconds, so 30 seconds becomes 30000.
        var client = new ImapClient { Timeout = (int)Timeout.TotalMilliseconds };

        try
        {
            await client.ConnectAsync(
                account.ImapHost ?? throw new DomainException("mail_account_no_server"),
                account.ImapPort,
                Options(account.ImapSecurity),
                cancellationToken);

            // A null or empty user name skips authentication, so servers that allow
            // unauthenticated sessions still connect; a null password is sent as empty.
            if (!string.IsNullOrEmpty(login.UserName))
                await client.AuthenticateAsync(login.UserName, login.Password ?? "", cancellationToken);

            return client;
        }
        catch
        {
            // Any failure, including a missing host, a rejected login or cancellation, disposes
            // the client; the caller owns it only once returned.
            client.Dispose();
            throw;
        }
    }

    public static async Task<SmtpClient> SmtpAsync(
        MailAccount account,
        (string UserName, string Password) login,
        CancellationToken cancellationToken)
    {
        var client = new SmtpClient { Timeout = (int)Timeout.TotalMilliseconds };

        try
        {
            await client.ConnectAsync(
                account.SmtpHost ?? throw new DomainException("mail_account_cannot_send"),
                account.SmtpPort,
                Options(account.SmtpSecurity),
                cancellationToken);

            if (!string.IsNullOrEmpty(login.UserName))
                await client.AuthenticateAsync(login.UserName, login.Password ?? "", cancellationToken);

            return client;
        }
        catch
        {
            client.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Unrecognized security values fall back to Auto, leaving MailKit to choose encryption from
    /// the port.
    /// </summary>
    private static SecureSocketOptions Options(MailSecurity security) => security switch
    {
        MailSecurity.None    => SecureSocketOptions.None,
        MailSecurity.SslOnConnect => SecureSocketOptions.SslOnConnect,
        MailSecurity.StartTls => SecureSocketOptions.StartTls,
        _                    => SecureSocketOptions.Auto
    };
}
