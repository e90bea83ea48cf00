/*
 * Runs as a scheduled job that first asks the account service to take over the notification
 * settings, then syncs every active account that has an IMAP host, one after another. A failing
 * account is counted and logged without stopping the loop.
 */
using Microsoft.EntityFrameworkCore;
using PrileNix.Contracts.Server;
using PrileNix.Mail.Server.Infrastructure;

namespace PrileNix.Mail.Server.Application;

/// <summary>Scheduled job: pulls new messages of every active mail account with an IMAP host.</summary>
public sealed class MailSyncJob: IScheduledJob
{
    private readonly MailDbContext db;
    private readonly MailSyncService sync;
    private readonly MailAccountService accounts;
    private readonly ISystemLog? log;

    /// <summary>Initializes the job.</summary>
    public MailSyncJob(MailDbContext db, MailSyncService sync, MailAccountService accounts, ISystemLog? log = null)
    {
        this.db = db;
        this.sync = sync;
        this.accounts = accounts;
        this.log = log;
    }

    /// <inheritdoc/>
    public async Task<JobResult> ExecuteAsync(JobContext context, CancellationToken cancellationToken)
    {
        // The notification sender settings may become the "Powiadomienia" account.
        if (await accounts.TakeOverNotifyEmailAsync(cancellationToken))
            context.Log("The SMTP settings of the e-mail notifications became the mail account \"Powiadomienia\".");

        // Ids are read untracked before the loop starts, so accounts created during the run wait
        // for the next run.
        var ids = await db.Accounts.AsNoTracking()
                          .Where(a => a.IsActive && a.ImapHost != null)
                          .Select(a => a.Id)
                          .ToListAsync(cancellationToken);

        int added = 0, failed = 0;
        foreach (var id in ids)
        {
            var result = await sync.SyncAsync(id, cancellationToken, null);
            // New messages are added even when the result also carries an error.
            added += result.New;
            if (result.Error != null)
            {
                failed++;
                context.Log($"Account {id}: {result.Error}");
                // The system log is optional; without it the error appears only in the job's own
                // log.
                log?.Write(new SystemLogEvent(PrileNix.Contracts.Logs.SystemLogLevel.Error,
                    "mail.sync", "Log.mail.sync_failed", id, result.Error)
                { Link = "mail/accounts" });
            }
        }
        var summary = $"{ids.Count} account(s), {added} new message(s), {failed} failed.";
        // One failure turns the run into a warning: three accounts with one failed gives Warning
        // "3 account(s), ..., 1 failed."
        return failed > 0 ? JobResult.Warning(summary) : JobResult.Success(summary);
    }
}
