/*
 * Plugs the mail module into the host. ConfigureServices registers its database context, scoped
 * services, automation event sources, permissions, notification channel, scheduled sync job and
 * two agent tools. MapEndpoints exposes the HTTP API under one group that requires
 * MailPermissions.Use, and some routes add a stricter permission. Most handlers turn the caller's
 * ClaimsPrincipal into a MailSender through Sender and delegate to MailAccountService,
 * MailboxService, MailSendService or MailCategoryService. Writes without a body answer 204 and
 * creates answer a CreatedResponse with the new id. A manual sync is handed to a background
 * operation, and the agent tools reuse the same MailboxService calls on behalf of the current HTTP
 * user.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using PrileNix.Contracts.Api;
using PrileNix.Contracts.Localization;
using PrileNix.Contracts.Operations;
using PrileNix.Contracts.Server;
using PrileNix.Domain;
using PrileNix.Mail.Contracts;
using PrileNix.Mail.Server.Application;
using PrileNix.Mail.Server.Infrastructure;

namespace PrileNix.Mail.Server;

/// <summary>
/// Mail plugin: e-mail accounts (IMAP inboxes and SMTP senders), an IMAP sync into the
/// shared store, linking messages to other entities of the system.
/// </summary>
public sealed class MailPlugin : IServerPlugin
{
    /// <summary>
    /// Registers everything the mail module needs in the host container; the endpoint handlers and
    /// agent tools below resolve these registrations by type.
    /// </summary>
    public void ConfigureServices(PluginServiceContext context)
    {
        var services = context.Services;

        services.AddPluginDbContext<MailDbContext>();
        services.AddHelpResources(GetType().Assembly);
        services.AddScoped<MailCategoryService>();
        services.AddScoped<ITestCopyCleaner, MailTestCopyCleaner>();
        // Each automation source is registered under an event key and a localization key, with the
        // field names that rules on that event can use.
        services.AddAutomationSource("mail.received", "Automation.mail.received", MailAutomationEvents.Fields);
        services.AddAutomationSource("mail.moved", "Automation.mail.moved", MailAutomationEvents.Fields);
        // The spread builds a new array holding every shared mail field plus "color", so only the
        // colored event exposes that extra field.
        services.AddAutomationSource("mail.colored", "Automation.mail.colored", [.. MailAutomationEvents.Fields, "color"]);
        services.AddScoped<MailAutomationEvents>();
        // IAutomationHistory is resolved through the concrete registration, so within one scope it
        // is the same MailAutomationEvents instance that the mail services use, not a second copy.
        services.AddScoped<IAutomationHistory>(sp => sp.GetRequiredService<MailAutomationEvents>());
        services.AddScoped<IAutomationActions, MailAutomationActions>();
        services.AddScoped<MailAccountService>();
        services.AddMenuBadge<MailMenuBadge>();
        services.AddScoped<MailStore>();
        services.AddScoped<MailLinks>();
        services.AddScoped<MailSendService>();
        services.AddScoped<MailboxService>();
        services.AddScoped<MailSyncService>();
        // A singleton is needed here because a scoped instance would differ between the scheduled
        // job's scope and a request's scope, and the two could not see each other's lock.
        services.AddSingleton<MailSyncLocks>();   // shared per-account lock — manual and scheduled sync mustn't overlap
        services.AddNotificationChannel<MailNotificationChannel>();
        services.AddPermissions(MailPermissions.All);
        services.AddLocalizationResources(typeof(MailPermissions).Assembly);
        // Polling of subscribed inboxes (backend service).
        services.AddScheduledJob<MailSyncJob>("mail.sync", "Job.mail.sync",
            defaultCron: "*/2 * * * *", timeout: TimeSpan.FromMinutes(15));
        // Agent tools are registered last, once the services their handlers resolve at run time
        // are in place.
        AddAgentTools(services);
    }

    /// <summary>
    /// Maps the HTTP API for accounts, mailboxes, categories, links, attachments, drafts and
    /// compose templates.
    /// </summary>
    public void MapEndpoints(IEndpointRouteBuilder endpoints)
    {
        // An account plus its sub-endpoints (mailbox, send); every endpoint needs the
        // ability to use the plugin.
        var group = endpoints.MapGroup("")
            .RequirePermission(MailPermissions.Use);

        // --- Accounts ---
        group.MapGet("/accounts", (ClaimsPrincipal user, MailAccountService accounts, CancellationToken ct) =>
            accounts.ListAsync(Sender(user).UserId, Sender(user).Manager, ct));
        // CreateAsync returns the new account's id, which is wrapped in a CreatedResponse;
        // ownership and manager rights come from the caller through Sender.
        group.MapPost("/accounts", async (SaveMailAccountRequest request, ClaimsPrincipal user, MailAccountService accounts, CancellationToken ct) =>
            new CreatedResponse(await accounts.CreateAsync(request, Sender(user).UserId, Sender(user).Manager, ct)));
        // The route constraint guid makes a non-GUID id fail routing instead of reaching the
        // handler.
        group.MapPut("/accounts/{id:guid}", async (Guid id, SaveMailAccountRequest request, ClaimsPrincipal user, MailAccountService accounts, CancellationToken ct) =>
        {
            await accounts.UpdateAsync(id, request, Sender(user).UserId, Sender(user).Manager, ct);
            return Results.NoContent();
        });
        group.MapDelete("/accounts/{id:guid}", async (Guid id, ClaimsPrincipal user, MailAccountService accounts, CancellationToken ct) =>
        {
            await accounts.DeleteAsync(id, Sender(user).UserId, Sender(user).Manager, ct);
            return Results.NoContent();
        });

        // Test settings not yet saved (id == null) or saved (id != null, where the stored
        // password counts when the form leaves it empty): IMAP + SMTP separately.
        group.MapPost("/accounts/test", (Guid? id, SaveMailAccountRequest request, ClaimsPrincipal user, MailAccountService accounts, CancellationToken ct) =>
            accounts.TestAsync(id, request, Sender(user).UserId, Sender(user).Manager, ct))
            .WithoutTransaction();

        // Rights and existence are checked in the request, and the sync itself runs as a
        // background operation.
        group.MapPost("/accounts/{id:guid}/sync", async (Guid id, ClaimsPrincipal user, MailAccountService accounts, IBackgroundOperations operations, CancellationToken ct) =>
        {
            // Check rights and existence in the request (404 / 403 straight away),
            // move the sync itself to the background — it can last longer than the request.
            await accounts.RequireAsync(id, Sender(user).UserId, Sender(user).Manager, ct);
            // The callback resolves MailSyncService from the provider it is given rather than
            // capturing a request-scoped one, since the work can outlive the request. The last
            // argument combines the operation name with the account id, so its value differs per
            // account.
            return operations.Start("mail.sync", "Mail.Operation.SyncTitle", async (sp, progress, token) =>
            {
                var result = await sp.GetRequiredService<MailSyncService>().SyncAsync(id, token, progress);
                // A non-null Error turns the run into a failed operation carrying that error;
                // otherwise the result reports the count of new messages and folders and links to
                // the mail view.
                return result.Error is { } error
                    ? OperationResult.Failed("Mail.Operation.SyncFailed", error)
                    : OperationResult.Done("Mail.Operation.SyncDone", result.New, result.Folders).WithLink("mail");
            }, "mail.sync:" + id);
        })
        .WithoutTransaction();

        // Candidates for an "assignee" field (per-account task definition): users and workgroups.
        group.MapGet("/accounts/{id:guid}/assignees", async (Guid id, ClaimsPrincipal user, MailboxService box, CancellationToken ct) =>
            (await box.AssigneesAsync(id, Sender(user), ct)).Select(a => new { id = a.Id, name = a.Name }));

        // Builds one combined picker list of users and workgroups; the "u:" and "g:" key prefixes
        // tell the two kinds apart, because both use ids of their own.
        group.MapGet("/principals", async (IUserDirectory directory, CancellationToken ct) =>
        {
            var users = await directory.GetUsersAsync(ct);
            // Declared as IEnumerable<object> so the two sequences of different anonymous types
            // can be joined with Concat. Only active users are kept, sorted by display name
            // ignoring case in the current culture.
            IEnumerable<object> result = users
                .Where(u => u.Active)
                .OrderBy(u => u.DisplayName, StringComparer.CurrentCultureIgnoreCase)
                .Select(u => new { key = "u:" + u.Id, name = u.DisplayName });
            // Groups are appended after all users, sorted by name with the default comparer, and
            // their names get a marker prefix so the client can tell them from users.
            var groups = await directory.GetGroupsAsync(ct);
            result = result.Concat(groups.OrderBy(g => g.Name)
                .Select(g => new { key = "g:" + g.Id, name = "👥 " + g.Name }));
            return result;
        }).RequirePermission(MailPermissions.ManageAccounts);

        // The caller's signature.
        group.MapGet("/signature", async (ClaimsPrincipal user, MailAccountService accounts, CancellationToken ct) =>
            new SaveMailSignatureRequest { Signature = await accounts.SignatureAsync(Sender(user).UserId, ct) });
        // The signature is stored per user id and is not tied to an account.
        group.MapPut("/signature", async (SaveMailSignatureRequest request, ClaimsPrincipal user, MailAccountService accounts, CancellationToken ct) =>
        {
            await accounts.SaveSignatureAsync(Sender(user).UserId, request.Signature, ct);
            return Results.NoContent();
        });

        // --- A mailbox of an account ---
        group.MapGet("/accounts/{id:guid}/folders", (Guid id, ClaimsPrincipal user, MailboxService box, CancellationToken ct) =>
            box.FoldersAsync(id, Sender(user), ct));
        // The query is posted as a body object and runs without the request transaction.
        group.MapPost("/messages/query", (MailMessageQuery query, ClaimsPrincipal user, MailboxService box, CancellationToken ct) =>
            box.MessagesAsync(query, Sender(user), ct)).WithoutTransaction();
        // When the images query parameter is absent it counts as false, so the message is returned
        // without images unless the client asks for them.
        group.MapGet("/messages/{id:guid}", (Guid id, bool? images, ClaimsPrincipal user, MailboxService box, CancellationToken ct) =>
            box.GetAsync(id, images ?? false, Sender(user), ct));
        group.MapPut("/messages/{id:guid}/flags", async (Guid id, UpdateMailFlagsRequest request, ClaimsPrincipal user, MailboxService box, CancellationToken ct) =>
        {
            await box.UpdateFlagsAsync(id, request, Sender(user), ct);
            return Results.NoContent();
        });

        // --- Categories ---
        // Reading works for everyone who may use the plugin; maintaining the sets is gated by mail.accounts.manage.
        group.MapGet("/categories", (MailCategoryService categories, CancellationToken ct) => categories.ListAsync(ct));
        // Reading categories is open to all plugin users, but this and the next two writes also
        // require ManageAccounts.
        group.MapPost("/categories", async (SaveMailCategoryRequest request, MailCategoryService categories, CancellationToken ct) =>
            new CreatedResponse(await categories.CreateAsync(request, ct)))
            .RequirePermission(MailPermissions.ManageAccounts);
        group.MapPut("/categories/{id:guid}", async (Guid id, SaveMailCategoryRequest request, MailCategoryService categories, CancellationToken ct) =>
        {
            await categories.UpdateAsync(id, request, ct);
            return Results.NoContent();
        }).RequirePermission(MailPermissions.ManageAccounts);
        group.MapDelete("/categories/{id:guid}", async (Guid id, MailCategoryService categories, CancellationToken ct) =>
        {
            await categories.DeleteAsync(id, ct);
            return Results.NoContent();
        }).RequirePermission(MailPermissions.ManageAccounts);

        // Bulk actions apply one request to several messages in a single call and return whatever
        // BulkAsync produces.
        group.MapPost("/messages/bulk", (MailBulkRequest request, ClaimsPrincipal user, MailboxService box, CancellationToken ct) =>
            box.BulkAsync(request, Sender(user), ct));
        group.MapPost("/messages/{id:guid}/links", async (Guid id, MailLinkRequest request, ClaimsPrincipal user, MailboxService box, CancellationToken ct) =>
        {
            await box.LinkAsync(id, request, Sender(user), ct);
            return Results.NoContent();
        });
        // The link to remove is identified by the free-text kind segment together with the target
        // id.
        group.MapDelete("/messages/{id:guid}/links/{kind}/{targetId:guid}", async (Guid id, string kind, Guid targetId, ClaimsPrincipal user, MailboxService box, CancellationToken ct) =>
        {
            await box.UnlinkAsync(id, kind, targetId, Sender(user), ct);
            return Results.NoContent();
        });

        // The mail history of an entity (the "Mail" tab in the UI detail).
        group.MapGet("/linked/{kind}/{id:guid}", (string kind, Guid id, ClaimsPrincipal user, MailboxService box, CancellationToken ct) =>
            box.LinkedAsync(kind, id, Sender(user), ct));

        // The service returns the stream, file name and content type; Results.Stream sends them as
        // a download under that file name.
        group.MapGet("/attachments/{id:guid}", async (Guid id, ClaimsPrincipal user, MailboxService box, CancellationToken ct) =>
        {
            var (stream, fileName, contentType) = await box.AttachmentAsync(id, Sender(user), ct);
            return Results.Stream(stream, contentType, fileName);
        });

        // Uploads are passed to the service without a MailSender and run without the request
        // transaction.
        group.MapPost("/files", (UploadMailFileRequest request, MailboxService box, CancellationToken ct) =>
            box.UploadAsync(request, ct))
            .WithoutTransaction();

        // --- Compose (SendMailRequest is the shape of a draft) ---
        group.MapPost("/send", async (SendMailRequest request, ClaimsPrincipal user, MailSendService send, CancellationToken ct) =>
            new CreatedResponse(await send.SendAsync(request, Sender(user), ct)))
            .WithoutTransaction();
        // Drafts are listed by user id alone, so each user sees only their own drafts.
        group.MapGet("/drafts", (ClaimsPrincipal user, MailboxService box, CancellationToken ct) => box.DraftsAsync(Sender(user).UserId, ct));

        // When the compose view opens with a ?draft= address, the client fetches the draft
        // and fills the form from it.
        group.MapGet("/drafts/{id:guid}", (Guid id, ClaimsPrincipal user, MailboxService box, CancellationToken ct) =>
            box.DraftAsync(id, Sender(user).UserId, ct));
        // A null id tells SaveDraftAsync to create a new draft, whose id is returned; the PUT
        // below passes the route id to update an existing draft.
        group.MapPost("/drafts", async (SendMailRequest request, ClaimsPrincipal user, MailboxService box, CancellationToken ct) =>
            new CreatedResponse(await box.SaveDraftAsync(null, request, Sender(user).UserId, ct)));
        group.MapPut("/drafts/{id:guid}", async (Guid id, SendMailRequest request, ClaimsPrincipal user, MailboxService box, CancellationToken ct) =>
        {
            await box.SaveDraftAsync(id, request, Sender(user).UserId, ct);
            return Results.NoContent();
        });
        // Deletion is scoped to the caller's user id, like the other draft calls.
        group.MapDelete("/drafts/{id:guid}", async (Guid id, ClaimsPrincipal user, MailboxService box, CancellationToken ct) =>
        {
            await box.DeleteDraftAsync(id, Sender(user).UserId, ct);
            return Results.NoContent();
        });

        // --- Compose templates from an entity ---
        // A compose template for a sales order document.
        group.MapGet("/compose/document/{id:guid}", (Guid id, MailboxService box, CancellationToken ct) => box.DocumentTemplateAsync(id, ct))
            .RequirePermission("sales.orders.view");

        // A generic compose template for a print document: the registered IEmailTemplateProvider
        // supplies the recipient, subject and body; the document goes along as a print attachment
        // and the customer, if any, as a link.
        group.MapGet("/compose/print/{definition}/{id:guid}", async (string definition, Guid id, ClaimsPrincipal user, IEnumerable<EmailTemplateRegistration> templates, IServiceProvider services, CancellationToken ct) =>
        {
            // The first registration whose PrintDefinition equals the route segment wins; if none
            // matches, the request ends as not found.
            var tpl = templates.FirstOrDefault(t => t.PrintDefinition == definition)
                      ?? throw new NotFoundException("EmailTemplate", definition);
            // The permission depends on which registration was picked at run time, so it is
            // checked against the caller's claims here rather than on the route.
            if (!user.HasClaim("permission", tpl.Permission)) throw new ForbiddenException();
            // The provider is resolved by its registered type and cast to IEmailTemplateProvider;
            // a null template for the id is reported as not found for that definition and id.
            var template = await ((IEmailTemplateProvider)services.GetRequiredService(tpl.ProviderType)).GetAsync(id, ct)
                           ?? throw new NotFoundException(definition, id);
            var links = new List<MailLinkRequest>();
            // A customer link is added only when the template names a customer; otherwise the list
            // stays empty.
            if (template.CustomerId is { } companyId) links.Add(new MailLinkRequest { Kind = "customer", TargetId = companyId });
            // A missing recipient becomes an empty string, and the printed document is attached by
            // its definition, id and file name.
            return new MailComposeTemplate(template.To ?? "", template.Subject, template.Body, [new MailPrintAttachment(definition, id, template.FileName)], links);
        });
    }

    /// <summary>
    /// A missing "sub" claim is rejected as forbidden, and the manager flag is simply whether the
    /// caller holds ManageAccounts. For example, a user with sub set to a GUID and no
    /// ManageAccounts claim gives that GUID with Manager false.
    /// </summary>
    internal static MailSender Sender(ClaimsPrincipal user)
        => new(Guid.Parse(user.FindFirstValue("sub") ?? throw new ForbiddenException()),
            user.HasClaim("permission", MailPermissions.ManageAccounts), user);

    // --- Agent tools ---
    static void AddAgentTools(IServiceCollection services)
    {
        // The history of e-mails with a given customer; the tool reads only the mailboxes
        // the caller is allowed to see.
        services.AddAgentTool("customer_correspondence",
            "E-mail correspondence with a customer (messages linked to them, newest first): date, direction, from, to, subject, a short beginning of the text, and the message id (for prepare_email_reply).",
            AgentToolServiceCollectionExtensions.Schema(
                new { customerId = new { type = "string", description = "Id of the customer (find_customers)." } },
                new[] { "customerId" }),
            async context =>
            {
                // The tool takes its user from the current HTTP context, so it sees exactly the
                // mailboxes that the /linked endpoint would show the same caller.
                var sender = Sender(context.Service<IHttpContextAccessor>().HttpContext!.User);
                var box = context.Service<MailboxService>();
                // At most the first 30 messages are returned, in the order LinkedAsync yields
                // them, each reduced to a few fields plus a text snippet.
                var messages = await box.LinkedAsync("customer", context.RequiredId("customerId"), sender, context.CancellationToken);
                return AgentToolResult.Of(messages.Take(30).Select(m => new
                {
                    id = m.Id,
                    date = m.Date,
                    direction = m.Outgoing ? "sent" : "received",
                    from = m.FromAddress,
                    to = m.To,
                    subject = m.Subject,
                    preview = m.Snippet,
                }));
            }, MailPermissions.Use);

        // Writing to a mailbox goes through the confirm/apply loop — "wait for the user's go-ahead".
        services.AddAgentTool("prepare_email_reply",
            "Prepares (does not send) a reply to an e-mail as a draft of the user: the text of the reply is written by you. The user opens the draft in the mailbox, checks it and sends it.",
            AgentToolServiceCollectionExtensions.Schema(
                new
                {
                    messageId = new { type = "string", description = "Id of the message to answer (customer_correspondence)." },
                    text = new { type = "string", description = "The text of the reply (plain text, without the signature)." },
                },
                new[] { "messageId", "text" }),
            async context =>
            {
                var sender = Sender(context.Service<IHttpContextAccessor>().HttpContext!.User);
                var box = context.Service<MailboxService>();
                // The original is loaded with images off, through the same visibility checks as
                // the message endpoint, so an id the caller cannot see fails here.
                var original = await box.GetAsync(context.RequiredId("messageId"), false, sender, context.CancellationToken);
                // An existing prefix is kept in any letter case, so "Offer" becomes "Re: Offer"
                // while "RE: Offer" stays as it is.
                var subject = original.Subject.StartsWith("Re:", StringComparison.OrdinalIgnoreCase) ? original.Subject : "Re: " + original.Subject;
                // The draft is saved inside IUnitOfWork.ExecuteAsync on the original's account. A
                // reply to an outgoing message goes to its recipients and a reply to a received
                // message goes to its sender, and every link of the original is copied.
                var draftId = await context.Service<IUnitOfWork>().ExecuteAsync(ct => box.SaveDraftAsync(null, new SendMailRequest
                {
                    AccountId = original.AccountId,
                    To = original.Outgoing ? original.To : original.FromAddress,
                    Subject = subject,
                    Body = context.RequiredText("text"),
                    ReplyToMessageId = original.Id,
                    Links = original.Links.Select(l => new MailLinkRequest { Kind = l.Kind, TargetId = l.TargetId }).ToList(),
                }, sender.UserId, ct), context.CancellationToken);
                // Returns the new draft id and subject, plus a link that opens the compose view
                // with ?draft= so the user can review and send the reply.
                return AgentToolResult.Of(new { draftId, subject }, new AgentLink($"Szkic odpowiedzi: {subject}", $"mail?draft={draftId}"));
            }, MailPermissions.Use, confirmation: true);
    }
}
