/*
 * Manages mail accounts and who may use them: it computes per-account rights, lists, creates,
 * updates and deletes accounts, tests server connections, keeps a per-user signature and imports a
 * notification sender from plugin settings. Read paths go through RightsAsync, which merges
 * personal ownership, direct and group access rows and the manager flag. Writes pass EditableAsync
 * for the permission check and ApplyAsync to copy and clean request fields. Login names and
 * passwords are stored only in protected form and are unprotected on demand by Credentials. Each
 * write method ends with SaveChangesAsync on the shared context.
 */
using System.Net.Mail;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.EntityFrameworkCore;
using MailKit.Net.Imap;
using MailKit.Net.Smtp;
using PrileNix.Contracts.Server;
using PrileNix.Mail.Contracts;
using PrileNix.Mail.Server.Infrastructure;
using PrileNix.Domain;

namespace PrileNix.Mail.Server.Application;

/// <summary>
/// Skrzynki i ich uprawnienia. Dane logowania do serwerów poczty trzymane są
/// zaszyfrowane przez Data Protection.
/// </summary>
public sealed class MailAccountService
{
    /// <summary>
    /// Tracked context; entities loaded without AsNoTracking, as in EditableAsync, are written back
    /// by the later SaveChangesAsync calls.
    /// </summary>
    private readonly MailDbContext db;
    private readonly IDataProtectionProvider protection;
    private readonly IUserDirectory directory;
    private readonly IPluginSettings settings;
    private readonly IPluginSecrets secrets;
    private readonly TimeProvider clock;

    public MailAccountService(MailDbContext db, IDataProtectionProvider protection, IUserDirectory directory,
        IPluginSettings settings, IPluginSecrets secrets, TimeProvider clock)
    {
        this.db = db;
        this.protection = protection;
        this.directory = directory;
        this.settings = settings;
        this.secrets = secrets;
        this.clock = clock;
    }

    /// <summary>
    /// A new protector with this fixed purpose string is created on each use; values protected
    /// under another purpose cannot be unprotected here, so changing the string would make every
    /// stored credential unreadable.
    /// </summary>
    private IDataProtector Protector => protection.CreateProtector("PrileNix.Mail.Account");

    /// <summary>Prawa użytkownika do każdej skrzynki: menedżer może edytować każdą skrzynkę firmową.</summary>
    public async Task<IReadOnlyDictionary<Guid, MailRights>> RightsAsync(Guid userId, bool manager, CancellationToken cancellationToken)
    {
        // Only group ids are kept, so access rows granted to a group can be matched against the
        // user's memberships below.
        var groups = (await directory.GetGroupsOfUserAsync(userId, cancellationToken)).Select(g => g.Id).ToList();
        // The filter already limits personal accounts to those the user owns, which is why
        // personal accounts below get full rights without further checks.
        var accounts = await db.Accounts.AsNoTracking().Include(a => a.Access)
            .Where(a => a.OwnerUserId == userId || a.Kind == MailAccountKind.Company)
            .ToListAsync(cancellationToken);
        var rights = new Dictionary<Guid, MailRights>();
        foreach (var account in accounts)
        {
            if (account.Kind == MailAccountKind.Personal)
            {
                rights[account.Id] = new MailRights(true, true, true);
                continue;
            }

            // A row counts if it names the user directly or one of the user's groups. For example,
            // a group row with CanSend false plus a direct row with CanSend true gives two matches
            // and send allowed.
            var access = account.Access.Where(x => x.UserId == userId || (x.GroupId != null && groups.Contains(x.GroupId.Value))).ToList();
            // A manager with no matching row still gets an entry, with only the last flag set, so
            // the account is listed and editable while RequireAsync refuses it for lack of the
            // Read flag.
            if (access.Count > 0 || manager)
                rights[account.Id] = new MailRights(access.Count > 0, access.Any(x => x.CanSend), manager);
        }
        return rights;
    }

    public async Task<MailRights> RequireAsync(Guid accountId, Guid userId, bool manager, CancellationToken cancellationToken)
    {
        // An account missing from the rights map yields null and is refused in the same way as one
        // without read access.
        var rights = (await RightsAsync(userId, manager, cancellationToken)).GetValueOrDefault(accountId);
        if (rights is null || !rights.Read) throw new ForbiddenException();
        return rights;
    }

    public async Task<IReadOnlyList<MailAccountDto>> ListAsync(Guid userId, bool manager, CancellationToken cancellationToken)
    {
        var rights = await RightsAsync(userId, manager, cancellationToken);
        // Reloads with Access included because the rights map holds only flags, while the returned
        // DTOs also list the access rows.
        var accounts = await db.Accounts.AsNoTracking().Include(a => a.Access)
            .Where(a => rights.Keys.Contains(a.Id))
            .OrderBy(a => a.Kind).ThenBy(a => a.Name)
            .ToListAsync(cancellationToken);
        var names = await NamesAsync(cancellationToken);
        // Map fills every field from the entity; the send and edit flags are then replaced with
        // the caller's own rights.
        return accounts.Select(a => Map(a, names) with
        {
            CanSend = rights[a.Id].Send,
            CanEdit = rights[a.Id].Edit
        }).ToList();
    }

    public async Task<Guid> CreateAsync(SaveMailAccountRequest request, Guid userId, bool manager, CancellationToken cancellationToken)
    {
        // Only managers may create company accounts; a personal account is always owned by the
        // caller.
        if (request.Kind == MailAccountKind.Company && !manager) throw new ForbiddenException();
        var account = new MailAccount { Kind = request.Kind, OwnerUserId = request.Kind == MailAccountKind.Personal ? userId : null,
            CreatedAt = clock.GetUtcNow() };
        // Validation in ApplyAsync runs before the account is added, so invalid input leaves
        // nothing pending on the context.
        await ApplyAsync(account, request, cancellationToken);
        db.Accounts.Add(account);
        await db.SaveChangesAsync(cancellationToken);
        return account.Id;
    }

    public async Task UpdateAsync(Guid id, SaveMailAccountRequest request, Guid userId, bool manager, CancellationToken cancellationToken)
    {
        // Loads the tracked entity with its access rows, so ApplyAsync can replace them and
        // SaveChangesAsync writes the changes.
        var account = await EditableAsync(id, userId, manager, cancellationToken);
        await ApplyAsync(account, request, cancellationToken);
        await db.SaveChangesAsync(cancellationToken);
    }

    public async Task DeleteAsync(Guid id, Guid userId, bool manager, CancellationToken cancellationToken)
    {
        var account = await EditableAsync(id, userId, manager, cancellationToken);
        db.Accounts.Remove(account);
        await db.SaveChangesAsync(cancellationToken);
    }

    public async Task<MailConnectionTest> TestAsync(Guid? id, SaveMailAccountRequest request, Guid userId, bool manager, CancellationToken cancellationToken)
    {
        // A stored account is loaded only to reuse its credentials and goes through the same edit
        // check, so a user cannot test against credentials they cannot edit.
        var stored = id is null ? null : await EditableAsync(id.Value, userId, manager, cancellationToken);
        var probe = new MailAccount { Email = request.Email.Trim() };
        // With validate false the probe is only filled from the request; the notification flag of
        // other accounts and the access rows are left untouched and nothing is saved.
        await ApplyAsync(probe, request, cancellationToken, validate: false);
        // pole bez hasła w żądaniu = zapamiętane w skrzynce (tylko przy niezmienionych serwerach); z hasłem = to, co wpisano teraz
        var keepStored = stored is not null && SameServers(stored, probe);
        // If the request omits the user name, the stored one is reused only when all server fields
        // match; otherwise none is sent, so stored credentials never go to a different server.
        probe.ProtectedUserName = request.UserName is null ? (keepStored ? stored!.ProtectedUserName : null) : probe.ProtectedUserName;
        probe.ProtectedPassword = request.Password is null ? (keepStored ? stored!.ProtectedPassword : null) : probe.ProtectedPassword;
        string? imapError = null, smtpError = null;
        // Each protocol is tried only when its host is set; connection or login errors become
        // messages, while cancellation still propagates.
        if (!string.IsNullOrWhiteSpace(probe.ImapHost))
        {
            try { using var imap = await MailConnector.ImapAsync(probe, Credentials(probe), cancellationToken); await imap.DisconnectAsync(true, cancellationToken); }
            catch (Exception error) when (error is not OperationCanceledException) { imapError = error.Message; }
        }
        if (!string.IsNullOrWhiteSpace(probe.SmtpHost))
        {
            try { using var smtp = await MailConnector.SmtpAsync(probe, Credentials(probe), cancellationToken); await smtp.DisconnectAsync(true, cancellationToken); }
            catch (Exception error) when (error is not OperationCanceledException) { smtpError = error.Message; }
        }
        // A success flag is true only when the host is set and no error occurred, so a blank host
        // gives false with a null message.
        return new MailConnectionTest(!string.IsNullOrWhiteSpace(probe.ImapHost) && imapError is null, imapError,
            !string.IsNullOrWhiteSpace(probe.SmtpHost) && smtpError is null, smtpError);
    }

    /// <summary>
    /// Empty or missing protected values come back as null rather than failing to unprotect.
    /// </summary>
    public (string? UserName, string? Password) Credentials(MailAccount account)
        => (Unprotect(account.ProtectedUserName), Unprotect(account.ProtectedPassword));

    /// <summary>Podpis z ustawień użytkownika (nie należy do żadnej skrzynki).</summary>
    public async Task<string?> SignatureAsync(Guid userId, CancellationToken cancellationToken)
        => await db.UserSettings.AsNoTracking().Where(s => s.UserId == userId).Select(s => s.Signature).FirstOrDefaultAsync(cancellationToken);

    /// <summary>
    /// Upsert keyed by user id: a whitespace-only signature becomes null, longer text is cut to
    /// 4000 characters.
    /// </summary>
    public async Task SaveSignatureAsync(Guid userId, string? signature, CancellationToken cancellationToken)
    {
        var value = Clean(signature, 4000);
        var row = await db.UserSettings.FindAsync([userId], cancellationToken);
        if (row is null) db.UserSettings.Add(new MailUserSettings { UserId = userId, Signature = value });
        else row.Signature = value;
        await db.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Przejęcie kanału powiadomień po v1 (jego ustawień i sekretów): jednorazowo, gdy
    /// żadna skrzynka nie służy jeszcze powiadomieniom. Dane czytane są spod
    /// identyfikatora pluginu v1.
    /// </summary>
    public async Task<bool> TakeOverNotifyEmailAsync(CancellationToken cancellationToken)
    {
        // A settings row under the all-ones id, which is no user's, marks the takeover as done, so an
        // account whose flag was switched off, or that was deleted, is not made again.
        if (await db.Accounts.AnyAsync(a => a.ForNotifications, cancellationToken)
            || await db.UserSettings.AnyAsync(s => s.UserId == Guid.AllBitsSet, cancellationToken)) return false;
        // The takeover needs both a host and a sender address; if either is blank nothing is
        // created and false is returned.
        var values = await settings.GetAsync("notify-email", cancellationToken);
        var host = values.Text("host");
        var from = values.Text("from");
        if (string.IsNullOrWhiteSpace(host) || string.IsNullOrWhiteSpace(from)) return false;
        // Missing secrets are stored as null by Protect, so the account is created without
        // credentials.
        var user = await secrets.GetAsync("notify-email", "user", cancellationToken);
        var password = await secrets.GetAsync("notify-email", "password", cancellationToken);
        db.Accounts.Add(new MailAccount
        {
            Kind = MailAccountKind.Company,
            Name = "Powiadomienia",
            Email = from.Trim(),
            DisplayName = values.Text("from_name"),
            SmtpHost = host.Trim(),
            SmtpPort = values.Int("port", 587),
            SmtpSecurity = values.Flag("starttls", true) ? MailSecurity.StartTls : MailSecurity.None,
            ProtectedUserName = Protect(user),
            ProtectedPassword = Protect(password),
            ForNotifications = true,
            CreatedAt = clock.GetUtcNow()
        });
        // Sentinel row; it is saved in the same SaveChangesAsync call as the account.
        db.UserSettings.Add(new MailUserSettings { UserId = Guid.AllBitsSet });
        await db.SaveChangesAsync(cancellationToken);
        return true;
    }

    /// <summary>
    /// Loads tracked with Access so callers can change or remove it. An unknown id gives
    /// NotFoundException before any permission check.
    /// </summary>
    private async Task<MailAccount> EditableAsync(Guid id, Guid userId, bool manager, CancellationToken cancellationToken)
    {
        var account = await db.Accounts.Include(a => a.Access).SingleOrDefaultAsync(a => a.Id == id, cancellationToken)
            ?? throw new NotFoundException("MailAccount", id);
        // A personal account is editable only by its owner, even for a manager; a company account
        // only by a manager.
        var allowed = account.Kind == MailAccountKind.Personal ? account.OwnerUserId == userId : manager;
        if (!allowed) throw new ForbiddenException();
        return account;
    }

    /// <summary>
    /// Copies request fields onto the account. With validate set it also enforces address, name and
    /// server rules, moves the notification flag and rebuilds access rows; TestAsync passes false
    /// to skip all that.
    /// </summary>
    private async Task ApplyAsync(MailAccount account, SaveMailAccountRequest request, CancellationToken cancellationToken, bool validate = true)
    {
        var email = request.Email.Trim();
        if (validate && (!MailAddress.TryCreate(email, out _) || string.IsNullOrWhiteSpace(request.Name)))
            throw new DomainException("mail_account_invalid");
        // skrzynka musi mieć przynajmniej jeden serwer: IMAP albo SMTP
        if (validate && string.IsNullOrWhiteSpace(request.ImapHost) && string.IsNullOrWhiteSpace(request.SmtpHost))
            throw new DomainException("mail_account_no_server");
        // A blank name falls back to the address; other text fields are trimmed, blank ones become
        // null and long ones are cut.
        account.Name = Clean(request.Name, 100) ?? email;
        account.Email = email;
        account.DisplayName = Clean(request.DisplayName, 200);
        account.ImapHost = Clean(request.ImapHost, 200);
        // Ports outside 1 to 65535 fall back to the defaults: 0 or 70000 gives 993 here and 587
        // for SMTP.
        account.ImapPort = request.ImapPort > 0 && request.ImapPort < 65536 ? request.ImapPort : 993;
        account.ImapSecurity = request.ImapSecurity;
        account.SmtpHost = Clean(request.SmtpHost, 200);
        account.SmtpPort = request.SmtpPort > 0 && request.SmtpPort < 65536 ? request.SmtpPort : 587;
        account.SmtpSecurity = request.SmtpSecurity;
        // Only company accounts keep a signature; personal accounts use the user's signature from
        // SignatureAsync.
        account.Signature = account.Kind == MailAccountKind.Company ? Clean(request.Signature, 4000) : null;
        account.IsActive = request.IsActive;
        // Checked after SmtpHost is cleaned, so a whitespace-only host cannot leave an account
        // marked as the notification sender.
        account.ForNotifications = account.Kind == MailAccountKind.Company && request.ForNotifications && account.SmtpHost is not null;
        // brak hasła przy edycji = zostaje stare
        if (request.UserName is not null) account.ProtectedUserName = Protect(request.UserName.Trim());
        if (request.Password is not null) account.ProtectedPassword = Protect(request.Password);
        if (!validate) return;
        // ExecuteUpdateAsync runs at once, not through SaveChangesAsync, so other accounts lose
        // the flag even if the later save fails.
        if (account.ForNotifications)
            await db.Accounts.Where(a => a.Id != account.Id && a.ForNotifications)
                .ExecuteUpdateAsync(u => u.SetProperty(a => a.ForNotifications, false), cancellationToken);
        // dostęp tylko dla skrzynek firmowych; personalna należy do właściciela
        account.Access.Clear();
        if (account.Kind == MailAccountKind.Company)
            foreach (var access in request.Access.Where(a => a.UserId is not null || a.GroupId is not null).DistinctBy(a => (a.UserId, a.GroupId)))
            {
                var row = new MailAccountAccess { AccountId = account.Id, UserId = access.UserId, GroupId = access.GroupId, CanSend = access.CanSend };
                db.AccountAccess.Add(row);
                account.Access.Add(row);
            }
    }

    private async Task<Dictionary<Guid, string>> NamesAsync(CancellationToken cancellationToken)
    {
        // One lookup for both kinds of id; a group sharing an id with a user overwrites the user's
        // name.
        var names = (await directory.GetUsersAsync(cancellationToken)).ToDictionary(u => u.Id, u => u.DisplayName);
        foreach (var group in await directory.GetGroupsAsync(cancellationToken))
            names[group.Id] = group.Name;
        return names;
    }

    /// <summary>
    /// The credentials flag is true when either a user name or a password is stored, without
    /// unprotecting either. Access rows whose id has no known name show "?".
    /// </summary>
    private static MailAccountDto Map(MailAccount a, IReadOnlyDictionary<Guid, string> names) => new(
        a.Id, a.Kind, a.Name, a.Email, a.DisplayName,
        a.ImapHost, a.ImapPort, a.ImapSecurity, a.SmtpHost, a.SmtpPort, a.SmtpSecurity,
        a.ProtectedPassword is not null || a.ProtectedUserName is not null,
        a.Signature, a.IsActive, a.ForNotifications, a.LastSyncAt, a.LastError,
        a.Access.Select(x => new MailAccountAccessDto(x.UserId, x.GroupId,
            names.GetValueOrDefault(x.UserId ?? x.GroupId ?? Guid.Empty) ?? "?", x.CanSend)).ToList());

    /// <summary>
    /// Host names are compared case-insensitively, and two null hosts count as equal; ports and
    /// security must match exactly.
    /// </summary>
    private static bool SameServers(MailAccount a, MailAccount b)
        => string.Equals(a.ImapHost, b.ImapHost, StringComparison.OrdinalIgnoreCase) && a.ImapPort == b.ImapPort && a.ImapSecurity == b.ImapSecurity
            && string.Equals(a.SmtpHost, b.SmtpHost, StringComparison.OrdinalIgnoreCase) && a.SmtpPort == b.SmtpPort && a.SmtpSecurity == b.SmtpSecurity;

    /// <summary>
    /// Empty strings are stored as null, so an empty password in a request clears the stored one
    /// instead of keeping it.
    /// </summary>
    private string? Protect(string? value) => string.IsNullOrEmpty(value) ? null : Protector.Protect(value);
    private string? Unprotect(string? value) => string.IsNullOrEmpty(value) ? null : Protector.Unprotect(value);
    /// <summary>
    /// Trims before cutting: "  abc  " with max 2 becomes "ab".
    /// </summary>
    internal static string? Clean(string? value, int max) => string.IsNullOrWhiteSpace(value) ? null : Trim(value.Trim(), max);
    private static string Trim(string value, int max) => value.Length > max ? value[..max] : value;
}
