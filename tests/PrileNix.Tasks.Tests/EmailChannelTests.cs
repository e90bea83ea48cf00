/*
 * Checks the e-mail notification channel end to end. SmtpSink listens on a loopback port and turns
 * each DATA section it receives into a MimeMessage on an unbounded channel. The test points the
 * notify-email plugin settings at that port and queues a test notification for a fixed template.
 * It then runs the sending job and waits for the message at the sink. Afterwards it polls the
 * notifications list until the row leaves Pending, and checks sender, subject and body.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text;
using System.Threading.Channels;
using MimeKit;
using PrileNix.Contracts.Api;
using PrileNix.Contracts.Notifications;
using PrileNix.Contracts.Settings;
using static PrileNix.Tasks.Tests.TasksHost;

namespace PrileNix.Tasks.Tests;

/// <summary>
/// An SMTP server on a free loopback port that speaks the few commands System.Net.Mail sends
/// (no TLS, no login) and keeps every message it is given.
/// </summary>
public sealed class SmtpSink : IDisposable
{
    /// <summary>
    /// Port 0 lets the operating system choose a free port, which Port reads after Start.
    /// </summary>
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    /// <summary>
    /// Unbounded, so TryWrite in ServeAsync does not fail for lack of room while no reader is
    /// waiting.
    /// </summary>
    private readonly Channel<MimeMessage> _messages = Channel.CreateUnbounded<MimeMessage>();

    public SmtpSink()
    {
        _listener.Start();
        // The accept loop runs in the background without being awaited; it ends when Dispose stops
        // the listener and the pending accept throws.
        _ = AcceptAsync();
    }

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    /// <summary>The first message to <paramref name="address"/>, waiting up to a minute.</summary>
    public async Task<MimeMessage> MessageToAsync(string address)
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        while (true)
        {
            // Messages to other addresses are read and dropped. After 60 seconds without a match,
            // ReadAsync throws OperationCanceledException.
            var message = await _messages.Reader.ReadAsync(timeout.Token);
            if (message.To.Mailboxes.Any(m => m.Address == address)) return message;
        }
    }

    private async Task AcceptAsync()
    {
        try
        {
            while (true) _ = ServeAsync(await _listener.AcceptTcpClientAsync());
        }
        catch (Exception e) when (e is ObjectDisposedException or SocketException) { }
    }

    private async Task ServeAsync(TcpClient client)
    {
        using var _ = client;
        var stream = client.GetStream();
        // Latin-1 maps every byte to one character and back, so the message bytes reach MimeKit
        // unchanged.
        var reader = new StreamReader(stream, Encoding.Latin1);
        var writer = new StreamWriter(stream, Encoding.Latin1) { NewLine = "\r\n", AutoFlush = true };
        await writer.WriteLineAsync("220 sink");
        while (await reader.ReadLineAsync() is { } line)
        {
            // Every command other than QUIT and DATA, such as EHLO, MAIL FROM or RCPT TO, gets
            // 250.
            var verb = line.Split(' ')[0].ToUpperInvariant();
            if (verb == "QUIT") { await writer.WriteLineAsync("221 bye"); return; }
            if (verb != "DATA") { await writer.WriteLineAsync("250 ok"); continue; }
            await writer.WriteLineAsync("354 end with .");
            var data = new StringBuilder();
            // Reads until the line holding a single dot; a leading dot on other lines is removed,
            // so "..x" becomes ".x".
            while (await reader.ReadLineAsync() is { } text && text != ".")
                data.Append(text.StartsWith('.') ? text[1..] : text).Append("\r\n");
            _messages.Writer.TryWrite(MimeMessage.Load(new MemoryStream(Encoding.Latin1.GetBytes(data.ToString()))));
            await writer.WriteLineAsync("250 queued");
        }
    }

    public void Dispose() => _listener.Stop();
}

/// <summary>The <c>email</c> notification channel of the notify-email plugin, over SMTP.</summary>
[Collection(TasksCollection.Name)]
public sealed class EmailChannelTests(TasksHost host)
{
    [Fact]
    public async Task A_queued_notification_goes_out_by_email_through_the_configured_smtp_server()
    {
        using var smtp = new SmtpSink();
        var admin = await host.AdminAsync();
        // The settings' Version is read once: the refused save changes nothing, so the same
        // Version is valid for the second save.
        var settings = await GetAsync<PluginSettingsDto>(admin, "/api/plugin-settings/notify-email");
        var values = new Dictionary<string, string>
        {
            ["host"] = "127.0.0.1", ["port"] = $"{smtp.Port}", ["starttls"] = "false", ["from"] = "not an address",
        };

        var refused = await admin.PutAsJsonAsync("/api/plugin-settings/notify-email", new SavePluginSettingsRequest { Values = values, Version = settings.Version }, ApiJson.Options);
        // The address check in the sender field refuses the save with 422 before anything is
        // stored.
        Assert.Equal((HttpStatusCode.UnprocessableEntity, "notify_email_from_invalid"), (refused.StatusCode, await CodeAsync(refused)));

        values["from"] = "erp@example.com";
        var saved = await admin.PutAsJsonAsync("/api/plugin-settings/notify-email", new SavePluginSettingsRequest { Values = values, Version = settings.Version }, ApiJson.Options);
        Assert.True(saved.IsSuccessStatusCode, await saved.Content.ReadAsStringAsync());

        // The template's text as the administrator writes it on the notifications page.
        (await admin.PutAsJsonAsync("/api/admin/notifications/templates/core.company_address/pl", new SaveNotificationTemplateRequest
        {
            Subject = "Address of {company}", Body = "Dear {name},\nour address: {address}",
        }, ApiJson.Options)).EnsureSuccessStatusCode();
        // Keeps the queued notification's id, to find its row in the list below.
        var id = (await (await admin.PostAsJsonAsync("/api/admin/notifications/test",
            new TestNotificationRequest { Email = "jan@example.com", Template = "core.company_address", Language = "pl" }, ApiJson.Options))
            .Content.ReadFromJsonAsync<CreatedResponse>(ApiJson.Options))!.Id;
        await RunJobAsync(admin, "core.send-notifications");

        var message = await smtp.MessageToAsync("jan@example.com");
        // The scheduled run may have taken the message first: its row is written once the send returns.
        NotificationDto entry;
        // Polls at most 40 times, 250 ms apart (about ten seconds), while the row is still
        // Pending.
        for (var tries = 0; (entry = (await GetAsync<NotificationPageDto>(admin, "/api/admin/notifications?search=jan@example.com")).Items.Single(n => n.Id == id))
             .Status == NotificationStatus.Pending && tries < 40; tries++)
            await Task.Delay(250);
        Assert.Equal((NotificationStatus.Sent, "email"), (entry.Status, entry.Channel));
        Assert.Equal("erp@example.com", message.From.Mailboxes.Single().Address);
        // A test notification fills the template's placeholders with bracketed names: {company}
        // becomes [company].
        Assert.Equal("Address of [company]", message.Subject);
        Assert.Contains("our address: [address]", message.TextBody);
    }
}
