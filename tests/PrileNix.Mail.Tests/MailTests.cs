/*
 * Exercises the Mail plugin over HTTP against local IMAP and SMTP servers, with the host shared by
 * the collection. Each test makes a random token and puts it in its subjects, so it can find its
 * own messages among mail left by earlier runs. Letters are delivered straight to a mailbox with
 * DeliverAsync or sent through the plugin's send endpoint, then looked up through ArrivedAsync and
 * the query endpoint. Several tests run a sync and then open the IMAP server directly with
 * MailKit, to check that flags and moves made in the plugin reached it. Rules, notifications and
 * the sync job are driven through the tasks, admin and jobs endpoints in the same way.
 */
using System.Net.Http.Json;
using System.Text;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Search;
using MimeKit;
using PrileNix.Contracts.Api;
using PrileNix.Contracts.Jobs;
using PrileNix.Contracts.Notifications;
using PrileNix.Contracts.Operations;
using PrileNix.Contracts.Settings;
using PrileNix.Mail.Contracts;
using PrileNix.Tasks.Contracts;
using static PrileNix.Mail.Tests.MailHost;

namespace PrileNix.Mail.Tests;

/// <summary>The jobs of the Mail plugin, through HTTP against dovecot and postfix on 127.0.0.1.</summary>
[Collection(MailCollection.Name)]
public sealed class MailTests(MailHost host)
{
    /// <summary>A word no earlier run left in the mailboxes, to find this test's messages.</summary>
    private static string Token() => "t" + Guid.NewGuid().ToString("N")[..12];

    /// <summary>
    /// Builds a one-recipient message with a text body. When a name and content pair is given, it
    /// also adds a text/plain attachment whose content is encoded as UTF-8.
    /// </summary>
    private static MimeMessage Letter(string from, string to, string subject, string text, (string Name, string Content)? attachment = null)
    {
        var body = new BodyBuilder { TextBody = text };
        if (attachment is { } file) body.Attachments.Add(file.Name, Encoding.UTF8.GetBytes(file.Content), new ContentType("text", "plain"));
        return new MimeMessage([MailboxAddress.Parse(from)], [MailboxAddress.Parse(to)], subject, body.ToMessageBody());
    }

    /// <summary>
    /// Posts a query to the plugin's message search and reads back a MailPage.
    /// </summary>
    private static Task<MailPage> QueryAsync(HttpClient client, MailMessageQuery query) =>
        SendAsync<MailPage>(client.PostAsJsonAsync("/api/mail/messages/query", query, ApiJson.Options));

    [Fact]
    public async Task An_account_on_the_local_servers_is_tested_synced_and_shows_its_folders_and_a_delivered_message()
    {
        var admin = await host.AdminAsync();
        var account = await host.AccountAsync(admin, Anna);
        Assert.Contains(await GetAsync<List<MailAccountDto>>(admin, "/api/mail/accounts"),
            a => a.Id == account && a.HasCredentials && a.CanSend && a.CanEdit && a.ImapSecurity == MailSecurity.None);

        // The saved account's test: the password left out of the form is the stored one.
        var form = Account(Anna);
        // Leaving the password out while passing the saved account's id makes the test use the
        // stored password. Both the IMAP and SMTP checks must then pass with no error.
        form.Password = null!;
        var test = await SendAsync<MailConnectionTest>(admin.PostAsJsonAsync($"/api/mail/accounts/test?id={account}", form, ApiJson.Options));
        Assert.Equal((true, null, true, null), (test.Imap, test.ImapError, test.Smtp, test.SmtpError));

        var token = Token();
        await DeliverAsync(Letter("Klient <klient@firma.test>", Anna, $"Zapytanie {token}", "Prosimy o ofertę.", ("oferta.txt", "10 sztuk")));
        // The message must be unseen on arrival, be marked as having attachments and not be
        // outgoing.
        var message = Assert.Single(await ArrivedAsync(admin, account, token));
        Assert.Equal(("klient@firma.test", false, true, false), (message.FromAddress, message.Seen, message.HasAttachments, message.Outgoing));

        var folders = await GetAsync<List<MailFolderDto>>(admin, $"/api/mail/accounts/{account}/folders");
        // The inbox is expected first in the folder list, and it is where the delivered message
        // landed.
        Assert.Equal(MailFolderKind.Inbox, folders[0].Kind);
        Assert.Equal(message.FolderId, folders[0].Id);
        Assert.True(folders[0].Unread >= 1);
        // The paths are sorted, so the check doesn't depend on the order of the folder list.
        Assert.Equal(["Drafts", "Sent", "Trash"], folders.Where(f => f.Kind is MailFolderKind.Sent or MailFolderKind.Drafts or MailFolderKind.Trash).Select(f => f.Path).Order());

        // Opening the message reads it; its attachment downloads as it was sent.
        var detail = await GetAsync<MailMessageDto>(admin, $"/api/mail/messages/{message.Id}");
        Assert.Contains("Prosimy o ofertę.", detail.TextBody);
        var attachment = Assert.Single(detail.Attachments);
        Assert.Equal("oferta.txt", attachment.FileName);
        Assert.Equal("10 sztuk", await admin.GetStringAsync($"/api/mail/attachments/{attachment.Id}"));
        // Fetching the detail above marked the message read, so the search now reports it as Seen.
        Assert.True(Assert.Single((await QueryAsync(admin, new MailMessageQuery { AccountId = account, Search = token })).Items).Seen);
    }

    [Fact]
    public async Task Flags_and_colour_categories_mark_a_message_filter_the_list_and_reach_the_server()
    {
        var admin = await host.AdminAsync();
        var account = await host.AccountAsync(admin, Anna);
        var token = Token();
        await DeliverAsync(Letter("dostawca@firma.test", Anna, $"Faktura {token}", "W załączeniu."));
        var id = Assert.Single(await ArrivedAsync(admin, account, token)).Id;

        await SendAsync<object>(admin.PutAsJsonAsync($"/api/mail/messages/{id}/flags", new UpdateMailFlagsRequest { Flagged = true }, ApiJson.Options));
        // The next sync sends the flag to dovecot rather than taking dovecot's state back.
        Assert.Equal(OperationState.Done, (await SyncAsync(admin, account)).State);
        // The message is flagged but not yet opened, so it matches both the flagged-only and the
        // unread-only filters.
        Assert.Contains((await QueryAsync(admin, new MailMessageQuery { AccountId = account, FlaggedOnly = true, UnreadOnly = true })).Items, m => m.Id == id);

        var category = await PostAsync(admin, "/api/mail/categories", new SaveMailCategoryRequest { Name = "Pilne " + token, Color = "#dc2626" });
        var add = new MailBulkRequest { Action = MailBulkAction.AddCategory, CategoryId = category, Ids = [id] };
        // Adding the same category a second time changes nothing, as the 0 in the next line shows.
        Assert.Equal(1, (await SendAsync<MailBulkResult>(admin.PostAsJsonAsync("/api/mail/messages/bulk", add, ApiJson.Options))).Changed);
        Assert.Equal(0, (await SendAsync<MailBulkResult>(admin.PostAsJsonAsync("/api/mail/messages/bulk", add, ApiJson.Options))).Changed);
        Assert.Equal([id], (await QueryAsync(admin, new MailMessageQuery { CategoryId = category })).Items.Select(m => m.Id));
        Assert.Contains(await GetAsync<List<MailCategoryDto>>(admin, "/api/mail/categories"), c => c.Id == category && c.Messages == 1);
        Assert.Equal([category], (await GetAsync<MailMessageDto>(admin, $"/api/mail/messages/{id}")).CategoryIds);

        // The read (opening it) and flagged state go to dovecot with the next sync.
        Assert.Equal(OperationState.Done, (await SyncAsync(admin, account)).State);
        // Plain IMAP on port 143 without TLS, opened read-only so the check itself sets no flags.
        using var imap = new ImapClient();
        await imap.ConnectAsync("127.0.0.1", 143, MailKit.Security.SecureSocketOptions.None);
        await imap.AuthenticateAsync(Anna, Passwords[Anna]);
        await imap.Inbox.OpenAsync(FolderAccess.ReadOnly);
        var uid = Assert.Single(await imap.Inbox.SearchAsync(SearchQuery.SubjectContains(token)));
        var flags = (await imap.Inbox.FetchAsync([uid], MessageSummaryItems.Flags)).Single().Flags!.Value;
        // The flags' text is passed as the failure message, so a failed check shows what the
        // server actually holds.
        Assert.True(flags.HasFlag(MessageFlags.Flagged) && flags.HasFlag(MessageFlags.Seen), flags.ToString());

        var remove = new MailBulkRequest { Action = MailBulkAction.RemoveCategory, CategoryId = category, Ids = [id] };
        // Removing the category counts one change and empties the category's list.
        Assert.Equal(1, (await SendAsync<MailBulkResult>(admin.PostAsJsonAsync("/api/mail/messages/bulk", remove, ApiJson.Options))).Changed);
        Assert.Empty((await QueryAsync(admin, new MailMessageQuery { CategoryId = category })).Items);
    }

    [Fact]
    public async Task A_message_moved_to_Trash_by_hand_or_by_a_rule_is_moved_on_the_server_and_stays_there_after_a_sync()
    {
        var admin = await host.AdminAsync();
        var account = await host.AccountAsync(admin, Anna);
        var token = Token();
        // The Trash folder must be known before the rule looks it up by name.
        Assert.Equal(OperationState.Done, (await SyncAsync(admin, account)).State);
        await PostAsync(admin, "/api/tasks/rules", new SaveTaskRuleRequest
        {
            Name = "Kosz " + token, Source = "mail.received", SubjectContains = "Spam " + token, TitleTemplate = "{subject}",
            AssigneeUserId = (await GetAsync<UserInfo>(admin, "/api/auth/me")).Id,
            Actions = [new TaskRuleAction("mail.move_to", "Trash", null)],
        });
        await Task.Delay(1100); // the rule takes mail dated (in whole seconds) from its creation on
        await DeliverAsync(Letter("sklep@firma.test", Anna, $"Oferta {token}", "Rabat."));
        await DeliverAsync(Letter("loteria@firma.test", Anna, $"Spam {token}", "Wygrana."));
        // Both letters carry the token. The offer is moved by hand below, and the spam letter is
        // left to the rule.
        var offer = (await ArrivedAsync(admin, account, token, 2)).Single(m => m.Subject.StartsWith("Oferta")).Id;
        var trash = (await GetAsync<List<MailFolderDto>>(admin, $"/api/mail/accounts/{account}/folders")).Single(f => f.Path == "Trash").Id;
        var move = new MailBulkRequest { Action = MailBulkAction.Move, TargetFolderId = trash, Ids = [offer] };
        Assert.Equal(1, (await SendAsync<MailBulkResult>(admin.PostAsJsonAsync("/api/mail/messages/bulk", move, ApiJson.Options))).Changed);

        // The sync moves both on dovecot; neither comes back into the inbox.
        Assert.Equal(OperationState.Done, (await SyncAsync(admin, account)).State);
        // After the sync both messages are in Trash: the offer from the manual move and the spam
        // letter from the rule.
        Assert.Equal([trash, trash], (await QueryAsync(admin, new MailMessageQuery { AccountId = account, Search = token })).Items.Select(m => m.FolderId));
        using var imap = new ImapClient();
        await imap.ConnectAsync("127.0.0.1", 143, MailKit.Security.SecureSocketOptions.None);
        await imap.AuthenticateAsync(Anna, Passwords[Anna]);
        await imap.Inbox.OpenAsync(FolderAccess.ReadOnly);
        Assert.Empty(await imap.Inbox.SearchAsync(SearchQuery.SubjectContains(token)));
        var trashFolder = await imap.GetFolderAsync("Trash");
        await trashFolder.OpenAsync(FolderAccess.ReadOnly);
        // The server's Trash holds both token messages and its inbox holds none, so neither move
        // was undone by the sync.
        Assert.Equal(2, (await trashFolder.SearchAsync(SearchQuery.SubjectContains(token))).Count);
    }

    [Fact]
    public async Task A_message_is_linked_to_a_customer_by_its_address_or_by_hand_and_shows_in_the_customers_mail()
    {
        var admin = await host.AdminAsync();
        var account = await host.AccountAsync(admin, Anna);
        var token = Token();
        // The customer's email uses the token, so only this test's letter from that address can
        // match it.
        var customer = await host.CustomerAsync(admin, "Hurtownia " + token, $"{token}@hurtownia.test");
        await DeliverAsync(Letter($"{token}@hurtownia.test", Anna, $"Zamówienie {token}", "Proszę o 5 palet."));
        await DeliverAsync(Letter("kurier@przesylki.test", Anna, $"Awizo {token}", "Paczka dla Hurtowni."));
        var arrived = await ArrivedAsync(admin, account, token, 2);

        var order = arrived.Single(m => m.Subject.StartsWith("Zamówienie"));
        // The order letter is linked automatically by its sender address, so the link isn't marked
        // Manual.
        Assert.Contains(order.Links, l => l.Kind == "customer" && l.TargetId == customer && l.Title == "Hurtownia " + token && !l.Manual);
        var notice = arrived.Single(m => m.Subject.StartsWith("Awizo"));
        // The courier's address belongs to no customer, so that letter gets no link.
        Assert.Empty(notice.Links);

        await SendAsync<object>(admin.PostAsJsonAsync($"/api/mail/messages/{notice.Id}/links", new MailLinkRequest { Kind = "customer", TargetId = customer }, ApiJson.Options));
        var linked = await GetAsync<List<MailMessageSummaryDto>>(admin, $"/api/mail/linked/customer/{customer}");
        // Both sides are sorted, so the comparison ignores the order in which the linked list is
        // returned.
        Assert.Equal(new[] { notice.Id, order.Id }.Order(), linked.Select(m => m.Id).Order());

        // Unlinking takes the message out of the customer's mail, and a later sync keeps it out.
        await SendAsync<object>(admin.DeleteAsync($"/api/mail/messages/{order.Id}/links/customer/{customer}"));
        Assert.Equal(OperationState.Done, (await SyncAsync(admin, account)).State);
        Assert.Equal([notice.Id], (await GetAsync<List<MailMessageSummaryDto>>(admin, $"/api/mail/linked/customer/{customer}")).Select(m => m.Id));
    }

    [Fact]
    public async Task A_message_with_an_attachment_and_the_signature_arrives_in_the_other_inbox_lands_in_Sent_and_its_reply_keeps_the_customer()
    {
        var admin = await host.AdminAsync();
        var anna = await host.AccountAsync(admin, Anna);
        var bob = await host.AccountAsync(admin, Bob);
        var token = Token();
        var customer = await host.CustomerAsync(admin, "Odbiorca " + token);
        // The signature saved here is appended to the body of the message sent below.
        await SendAsync<object>(admin.PutAsJsonAsync("/api/mail/signature", new SaveMailSignatureRequest { Signature = "Anna Nowak, dział sprzedaży" }, ApiJson.Options));
        Assert.Equal("Anna Nowak, dział sprzedaży", (await GetAsync<SaveMailSignatureRequest>(admin, "/api/mail/signature")).Signature);
        // The file is uploaded first as base64, and the returned descriptor is attached to the
        // send request.
        var file = await SendAsync<MailUploadedFile>(admin.PostAsJsonAsync("/api/mail/files", new UploadMailFileRequest
        {
            FileName = "cennik.txt", ContentType = "text/plain", ContentBase64 = Convert.ToBase64String(Encoding.UTF8.GetBytes("cena 12,50")),
        }, ApiJson.Options));
        // The Sent folder must be known before sending, so the copy goes there on the server.
        Assert.Equal(OperationState.Done, (await SyncAsync(admin, anna)).State);

        // The customer link is given at send time and must appear on the stored copy.
        var sent = await PostAsync(admin, "/api/mail/send", new SendMailRequest
        {
            AccountId = anna, To = Bob, Subject = $"Cennik {token}", Body = "W załączeniu cennik.",
            Files = [file], Links = [new MailLinkRequest { Kind = "customer", TargetId = customer }],
        });

        var received = Assert.Single(await ArrivedAsync(admin, bob, token));
        var letter = await GetAsync<MailMessageDto>(admin, $"/api/mail/messages/{received.Id}");
        Assert.Equal((Anna, "cennik.txt"), (letter.FromAddress, Assert.Single(letter.Attachments).FileName));
        // The signature follows the body after a blank line and a "-- " separator line. Line
        // endings are normalized to \n, because the received text may carry CRLF.
        Assert.Contains("W załączeniu cennik.\n\n-- \nAnna Nowak, dział sprzedaży", letter.TextBody!.ReplaceLineEndings("\n"));

        // The copy is in the server's Sent folder, so the next sync does not store it twice.
        var folders = await GetAsync<List<MailFolderDto>>(admin, $"/api/mail/accounts/{anna}/folders");
        var sentFolder = folders.Single(f => f.Kind == MailFolderKind.Sent && f.Path == "Sent");
        var copy = await GetAsync<MailMessageDto>(admin, $"/api/mail/messages/{sent}");
        Assert.Equal((sentFolder.Id, true), (copy.FolderId, copy.Outgoing));
        Assert.Contains(copy.Links, l => l.Kind == "customer" && l.TargetId == customer);
        // Only the sent copy matches the token in the sender's account, so the sync didn't store
        // the server's Sent copy a second time.
        Assert.Equal([sent], (await ArrivedAsync(admin, anna, token)).Select(m => m.Id));

        // Bob's reply with an attachment arrives in Anna's inbox and keeps the customer of the thread.
        await SendAsync<CreatedResponse>(admin.PostAsJsonAsync("/api/mail/send", new SendMailRequest
        {
            AccountId = bob, To = Anna, Subject = $"Re: Cennik {token}", Body = "Dziękuję, zamawiam.", ReplyToMessageId = received.Id,
            Files = [await SendAsync<MailUploadedFile>(admin.PostAsJsonAsync("/api/mail/files", new UploadMailFileRequest
            {
                FileName = "zamowienie.txt", ContentBase64 = Convert.ToBase64String(Encoding.UTF8.GetBytes("5 x cennik")),
            }, ApiJson.Options))],
        }, ApiJson.Options));
        // The sender's account now holds its outgoing copy and the reply, and the reply is the one
        // that isn't outgoing.
        var reply = (await ArrivedAsync(admin, anna, token, 2)).Single(m => !m.Outgoing);
        Assert.True(reply.HasAttachments);
        Assert.Contains(reply.Links, l => l.Kind == "customer" && l.TargetId == customer);
    }

    [Fact]
    public async Task A_draft_is_saved_reopened_changed_and_goes_away_when_it_is_sent()
    {
        var admin = await host.AdminAsync();
        var anna = await host.AccountAsync(admin, Anna);
        var token = Token();
        var draft = new SendMailRequest { AccountId = anna, To = Bob, Subject = $"Szkic {token}", Body = "Pierwsza wersja" };
        var id = await PostAsync(admin, "/api/mail/drafts", draft);
        Assert.Contains(await GetAsync<List<MailDraftDto>>(admin, "/api/mail/drafts"), d => d.Id == id && d.Body == "Pierwsza wersja");

        draft.Body = "Druga wersja";
        await SendAsync<object>(admin.PutAsJsonAsync($"/api/mail/drafts/{id}", draft, ApiJson.Options));
        // The is var pattern binds the fetched draft, so that its body and account can be compared
        // as one tuple.
        Assert.Equal(("Druga wersja", (Guid?)anna), await GetAsync<MailDraftDto>(admin, $"/api/mail/drafts/{id}") is var d ? (d.Body, d.AccountId) : default);

        // Setting DraftId makes the send consume the draft, so it disappears from the draft list
        // once the message has gone.
        draft.DraftId = id;
        await PostAsync(admin, "/api/mail/send", draft);
        Assert.DoesNotContain(await GetAsync<List<MailDraftDto>>(admin, "/api/mail/drafts"), x => x.Id == id);
        Assert.Contains("Druga wersja", Assert.Single(await ArrivedAsync(admin, await host.AccountAsync(admin, Bob), token)).Snippet);
    }

    [Fact]
    public async Task The_sync_job_brings_in_the_mail_of_every_active_account()
    {
        var admin = await host.AdminAsync();
        var anna = await host.AccountAsync(admin, Anna);
        var token = Token();
        await DeliverAsync(Letter("biuro@firma.test", Anna, $"Przypomnienie {token}", "Termin mija jutro."));
        await Task.Delay(1000);

        var run = await RunJobAsync(admin, "mail.sync");
        // Status, summary and log go into the failure message, so a failed run explains itself.
        Assert.True(run.Status == JobRunStatus.Succeeded, $"{run.Status}: {run.Summary} {run.Log}");
        Assert.Single((await QueryAsync(admin, new MailMessageQuery { AccountId = anna, Search = token })).Items);
    }

    [Fact]
    public async Task The_sync_job_takes_the_notification_settings_over_once_and_a_deleted_account_stays_deleted()
    {
        var admin = await host.AdminAsync();
        var settings = await GetAsync<PluginSettingsDto>(admin, "/api/plugin-settings/notify-email");
        // The Version just read is sent back with the new values. The from address is the one the
        // sync job is expected to take over as an account.
        await SendAsync<object>(admin.PutAsJsonAsync("/api/plugin-settings/notify-email", new SavePluginSettingsRequest
        {
            Values = new() { ["host"] = "127.0.0.1", ["port"] = "587", ["starttls"] = "false", ["from"] = "erp@prilenix.test" },
            Version = settings.Version,
        }, ApiJson.Options));

        await RunJobAsync(admin, "mail.sync");
        // The taken-over account is marked ForNotifications.
        var taken = Assert.Single(await GetAsync<List<MailAccountDto>>(admin, "/api/mail/accounts"), a => a.Email == "erp@prilenix.test");
        Assert.True(taken.ForNotifications);
        await SendAsync<object>(admin.DeleteAsync($"/api/mail/accounts/{taken.Id}"));
        // A second run after deletion must not bring the account back. This is the once in the
        // test name.
        await RunJobAsync(admin, "mail.sync");
        Assert.DoesNotContain(await GetAsync<List<MailAccountDto>>(admin, "/api/mail/accounts"), a => a.Email == "erp@prilenix.test");
    }

    [Fact]
    public async Task A_rule_on_received_mail_makes_a_task_and_hands_the_message_to_its_assignee()
    {
        var admin = await host.AdminAsync();
        var anna = await host.AccountAsync(admin, Anna);
        // This host's UserAsync returns both the new user's id and a client signed in as that
        // user.
        var (dora, doraClient) = await host.UserAsync("dora", TasksPermissions.View);
        var token = Token();
        // The rule source must offer the subject field, which the rule's condition and title
        // template use.
        Assert.Contains(await GetAsync<List<TaskRuleSourceDto>>(admin, "/api/tasks/rules/sources"), s => s.Key == "mail.received" && s.FieldKeys.Contains("subject"));
        await PostAsync(admin, "/api/tasks/rules", new SaveTaskRuleRequest
        {
            Name = "Reklamacje " + token, Source = "mail.received", SubjectContains = token, TitleTemplate = "Odpowiedz: {subject}",
            AssigneeUserId = dora, Actions = [new TaskRuleAction("mail.assign", "", null)],
        });

        // The rule takes events from its creation on; the Date header counts whole seconds.
        await Task.Delay(1100);
        await DeliverAsync(Letter("klient@firma.test", Anna, $"Reklamacja {token}", "Towar uszkodzony."));
        var message = Assert.Single(await ArrivedAsync(admin, anna, token));
        Assert.Equal(dora, message.AssignedUserId);
        // The task title is the template with {subject} filled in from the letter's subject.
        Assert.Contains(await GetAsync<List<TaskSummaryDto>>(doraClient, "/api/tasks/mine"), t => t.Title == $"Odpowiedz: Reklamacja {token}");
    }

    [Fact]
    public async Task A_notification_goes_out_through_the_account_marked_for_notifications_and_lands_in_its_Sent()
    {
        var admin = await host.AdminAsync();
        var token = Token();
        var form = Account(Anna);
        (form.Kind, form.Name, form.ForNotifications) = (MailAccountKind.Company, "Powiadomienia", true);
        // A company account is read by those it is shared with; the manager shares it with himself.
        form.Access = [new MailAccountAccessDto((await GetAsync<UserInfo>(admin, "/api/auth/me")).Id, null, "", true)];
        var account = await PostAsync(admin, "/api/mail/accounts", form);
        Assert.Equal(OperationState.Done, (await SyncAsync(admin, account)).State);

        // The Polish template of core.company_address is overwritten so that its subject carries
        // the token and the delivered letter can be found by it.
        await SendAsync<object>(admin.PutAsJsonAsync("/api/admin/notifications/templates/core.company_address/pl",
            new SaveNotificationTemplateRequest { Subject = $"Adres firmy {token}", Body = "Nasz adres: {address}" }, ApiJson.Options));
        var id = await PostAsync(admin, "/api/admin/notifications/test", new TestNotificationRequest { Email = Bob, Template = "core.company_address" });
        // The test notification is only queued. The send job delivers it through the account
        // marked for notifications.
        await RunJobAsync(admin, "core.send-notifications");

        var letter = Assert.Single(await ArrivedAsync(admin, await host.AccountAsync(admin, Bob), token));
        Assert.Equal(Anna, letter.FromAddress);
        var entry = (await GetAsync<NotificationPageDto>(admin, $"/api/admin/notifications?search={Bob}&take=200")).Items.Single(n => n.Id == id);
        // The entry is looked up by its id in a search for the recipient, and must be Sent through
        // the email channel.
        Assert.Equal((NotificationStatus.Sent, "email"), (entry.Status, entry.Channel));
        var sent = (await GetAsync<List<MailFolderDto>>(admin, $"/api/mail/accounts/{account}/folders")).Single(f => f.Path == "Sent");
        Assert.Contains((await QueryAsync(admin, new MailMessageQuery { FolderId = sent.Id, Search = token })).Items, m => m.Outgoing);
        // The account is deleted at the end, so it isn't left marked for notifications in the
        // shared host.
        await SendAsync<object>(admin.DeleteAsync($"/api/mail/accounts/{account}"));
    }
}
