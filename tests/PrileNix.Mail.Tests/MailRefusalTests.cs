/*
 * Exercises the Mail plugin's refusals over HTTP on the shared MailHost. It covers a wrong
 * password against the local mail servers, calls from users without the right permission, and
 * malformed accounts, messages, files, categories and bulk actions. RefusedAsync reads each
 * refusal as a status plus the body's code, so every assertion names the rule the server applied.
 * Anna's account comes from AccountAsync, which adds it once for the whole collection; an account
 * made for one test is deleted at its end.
 */
using System.Net.Http.Json;
using PrileNix.Contracts.Api;
using PrileNix.Contracts.Operations;
using PrileNix.Mail.Contracts;
using static PrileNix.Mail.Tests.MailHost;

namespace PrileNix.Mail.Tests;

/// <summary>The error paths, refusals and permissions the Mail jobs rest on.</summary>
[Collection(MailCollection.Name)]
public sealed class MailRefusalTests(MailHost host)
{
    [Fact]
    public async Task A_wrong_password_is_reported_by_the_account_test_and_by_the_sync()
    {
        var admin = await host.AdminAsync();
        // The connection test takes unsaved settings and reports IMAP and SMTP separately, each
        // with its own error text.
        var test = await SendAsync<MailConnectionTest>(admin.PostAsJsonAsync("/api/mail/accounts/test", Account(Anna, "Wrong-1"), ApiJson.Options));
        Assert.False(test.Imap);
        Assert.False(test.Smtp);
        Assert.False(string.IsNullOrWhiteSpace(test.ImapError));
        Assert.False(string.IsNullOrWhiteSpace(test.SmtpError));

        var request = Account(Anna, "Wrong-1");
        // The name differs from Anna's shared account, whose Name is her address.
        request.Name = "Anna (old password)";
        var account = await PostAsync(admin, "/api/mail/accounts", request);
        // Saving does not check the password; the sync then fails, and the saved account records
        // both the error and the time of the attempt.
        Assert.Equal(OperationState.Failed, (await SyncAsync(admin, account)).State);
        var saved = (await GetAsync<List<MailAccountDto>>(admin, "/api/mail/accounts")).Single(a => a.Id == account);
        Assert.False(string.IsNullOrWhiteSpace(saved.LastError));
        Assert.NotNull(saved.LastSyncAt);
        // The failing account is removed so it does not stay in the shared host.
        await SendAsync<object>(admin.DeleteAsync($"/api/mail/accounts/{account}"));
    }

    [Fact]
    public async Task Accounts_messages_and_categories_are_refused_to_those_without_the_right()
    {
        var admin = await host.AdminAsync();
        var anna = await host.AccountAsync(admin, Anna);
        // Take = 1 fetches at most one of Anna's messages; the list may be empty before any sync,
        // hence the null check below.
        var message = (await SendAsync<MailPage>(admin.PostAsJsonAsync("/api/mail/messages/query", new MailMessageQuery { AccountId = anna, Take = 1 }, ApiJson.Options))).Items.FirstOrDefault();
        // ewa gets a role with no permissions at all; filip gets only the mail use permission.
        var (_, stranger) = await host.UserAsync("ewa");
        var (_, user) = await host.UserAsync("filip", MailPermissions.Use);

        Assert.Equal(403, (await RefusedAsync(stranger.GetAsync("/api/mail/accounts"))).Status);
        // Another user's personal account is neither listed, synced, edited nor read.
        Assert.DoesNotContain(await GetAsync<List<MailAccountDto>>(user, "/api/mail/accounts"), a => a.Id == anna);
        // The use permission is not enough: every call on another user's personal account is
        // refused with 403.
        Assert.Equal(403, (await RefusedAsync(user.GetAsync($"/api/mail/accounts/{anna}/folders"))).Status);
        Assert.Equal(403, (await RefusedAsync(user.PostAsync($"/api/mail/accounts/{anna}/sync", null))).Status);
        Assert.Equal(403, (await RefusedAsync(user.DeleteAsync($"/api/mail/accounts/{anna}"))).Status);
        Assert.Equal(403, (await RefusedAsync(user.PostAsJsonAsync("/api/mail/send", new SendMailRequest { AccountId = anna, To = Bob, Subject = "x" }, ApiJson.Options))).Status);
        if (message is not null)
            Assert.Equal(403, (await RefusedAsync(user.GetAsync($"/api/mail/messages/{message.Id}"))).Status);
        // A company account and the category set are for mail.accounts.manage.
        var company = Account(Bob);
        company.Kind = MailAccountKind.Company;
        Assert.Equal(403, (await RefusedAsync(user.PostAsJsonAsync("/api/mail/accounts", company, ApiJson.Options))).Status);
        Assert.Equal(403, (await RefusedAsync(user.PostAsJsonAsync("/api/mail/categories", new SaveMailCategoryRequest { Name = "Moje" }, ApiJson.Options))).Status);
        // Drafts are the author's own.
        var draft = await PostAsync(admin, "/api/mail/drafts", new SendMailRequest { AccountId = anna, To = Bob, Subject = "Tylko mój" });
        // Another user asking for the admin's draft is answered 404, not 403.
        Assert.Equal(404, (await RefusedAsync(user.GetAsync($"/api/mail/drafts/{draft}"))).Status);
    }

    [Fact]
    public async Task Invalid_accounts_messages_and_categories_are_refused_with_their_codes()
    {
        var admin = await host.AdminAsync();
        var anna = await host.AccountAsync(admin, Anna);

        // Each broken request starts from Anna's valid settings and spoils one field, so the code
        // tells which check fired.
        var noServer = Account(Anna);
        (noServer.ImapHost, noServer.SmtpHost) = (null!, null!);
        var badAddress = Account(Anna);
        badAddress.Email = "anna-at-prilenix";
        Assert.Equal((422, "mail_account_no_server"), await RefusedAsync(admin.PostAsJsonAsync("/api/mail/accounts", noServer, ApiJson.Options)));
        Assert.Equal((422, "mail_account_invalid"), await RefusedAsync(admin.PostAsJsonAsync("/api/mail/accounts", badAddress, ApiJson.Options)));

        Assert.Equal((422, "mail_no_recipient"), await RefusedAsync(admin.PostAsJsonAsync("/api/mail/send", new SendMailRequest { AccountId = anna, Subject = "Bez adresata" }, ApiJson.Options)));
        Assert.Equal((422, "mail_address_invalid"), await RefusedAsync(admin.PostAsJsonAsync("/api/mail/send", new SendMailRequest { AccountId = anna, To = "bob(at)prilenix", Subject = "Zły adres" }, ApiJson.Options)));
        // An upload with empty content is refused with the attachment size code.
        Assert.Equal((422, "mail_attachment_too_big"), await RefusedAsync(admin.PostAsJsonAsync("/api/mail/files", new UploadMailFileRequest { FileName = "pusty.txt", ContentBase64 = "" }, ApiJson.Options)));

        // The colour "red" is not accepted, so the category is refused as invalid.
        Assert.Equal((422, "mail_category_invalid"), await RefusedAsync(admin.PostAsJsonAsync("/api/mail/categories", new SaveMailCategoryRequest { Name = "Czerwony", Color = "red" }, ApiJson.Options)));
        // A bulk Flag with no ids is refused before any message is looked at.
        Assert.Equal((422, "mail_bulk_empty"), await RefusedAsync(admin.PostAsJsonAsync("/api/mail/messages/bulk", new MailBulkRequest { Action = MailBulkAction.Flag }, ApiJson.Options)));
        // Move with one random id is refused for lacking a target folder, even though that id
        // matches no message.
        Assert.Equal((422, "mail_bulk_no_folder"), await RefusedAsync(admin.PostAsJsonAsync("/api/mail/messages/bulk", new MailBulkRequest { Action = MailBulkAction.Move, Ids = [Guid.NewGuid()] }, ApiJson.Options)));
    }
}
