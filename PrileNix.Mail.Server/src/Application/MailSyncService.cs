/*
 * Brings one mail account's server folders into the local database over IMAP and sends local
 * changes back. SyncAsync takes a per-account lock and hands off to RunAsync. RunAsync opens its
 * own DI scope and connection, then calls FolderAsync for each folder that FoldersAsync returns.
 * Within a folder, the order is fixed: push local flag edits, run pending moves and deletes, mark
 * local rows whose UIDs left the server, fetch new messages, then refresh flags on recent known
 * ones. The sync time and last error are written to the account row at the end, unless the run was
 * cancelled.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Search;
using MailKit.Security;
using PrileNix.Contracts.Server;
using PrileNix.Mail.Contracts;
using PrileNix.Mail.Server.Infrastructure;
using MailFolder = PrileNix.Mail.Server.Infrastructure.MailFolder;
using SearchQuery = MailKit.Search.SearchQuery;

namespace PrileNix.Mail.Server.Application;

/// <summary>
/// Syncs one account: lists the server folders, fetches the newest unknown messages (one batch per folder
/// and run), parses and stores each one (raw MIME body), marks the ones gone from the server, and
/// keeps consulting recent flag state. Runs off the HTTP path; one account at a time per tenant
/// (a lock), since operators may trigger sync by hand and polling may come in parallel.
/// </summary>
public sealed class MailSyncService(IServiceScopeFactory scopes, MailSyncLocks locks, ICurrentDatabase database, ILogger<MailSyncService> logger)
{
  private readonly IServiceScopeFactory _scopes = scopes;
  private readonly MailSyncLocks _locks = locks;
  private readonly ICurrentDatabase _database = database;
  private readonly ILogger<MailSyncService> _logger = logger;

  /// <summary>
  /// Maximum number of new messages fetched per folder in one run. A folder with more unknown
  /// messages is left incomplete until a later run.
  /// </summary>
  public const int Batch = 200;

  /// <summary>Most recent messages consulted per folder for flag changes.</summary>
  private const int FlagWindow = 300;

  public async Task<MailSyncResult> SyncAsync(Guid accountId, CancellationToken cancellationToken, IOperationProgress? progress = null)
  {
    // The gate is keyed by both the current database key and the account id. WaitAsync(0) does not
    // wait: a sync already running for the same account makes this call return an empty result
    // with no error.
    var gate = _locks.For(_database.Key, accountId);
    if (!await gate.WaitAsync(0, cancellationToken))
    {
      return new MailSyncResult(0, 0, 0, Error: null);
    }

    try
    {
      // The finally block releases the gate even when RunAsync throws. That includes the throw
      // from SingleAsync when the account row is missing.
      return await RunAsync(accountId, cancellationToken, progress ?? NoProgress.Instance);
    }
    finally
    {
      gate.Release();
    }
  }

  private async Task<MailSyncResult> RunAsync(Guid accountId, CancellationToken cancellationToken, IOperationProgress progress)
  {
    // A fresh scope gives this run its own DbContext and services, separate from whoever triggered
    // it.
    await using var scope = _scopes.CreateAsyncScope();
    var services = scope.ServiceProvider;
    var db = services.GetRequiredService<MailDbContext>();
    var accounts = services.GetRequiredService<MailAccountService>();
    var account = await db.Accounts.SingleAsync(a => a.Id == accountId, cancellationToken);
    // Accounts without an IMAP host, and inactive accounts, are skipped without touching
    // LastSyncAt.
    if (string.IsNullOrWhiteSpace(account.ImapHost) || !account.IsActive)
    {
      return new MailSyncResult(0, 0, 0, Error: null);
    }

    var added = 0;
    var removed = 0;
    var folders = 0;
    try
    {
      progress.Step("Mail.Operation.Connecting", account.Email);
      // The using disposes the connection on every exit path. The graceful DisconnectAsync is only
      // reached when all folders succeed.
      using var imap = await MailConnector.ImapAsync(account, accounts.Credentials(account), cancellationToken);
      var remotes = await FoldersAsync(imap, cancellationToken);
      foreach (var remote in remotes)
      {
        progress.Step("Mail.Operation.Folder", remote.Name);
        // Reports the number of folders finished before this one, out of the total.
        progress.Count(folders, remotes.Count);
        var (batch, dropped) = await FolderAsync(services, account, remote, remotes, cancellationToken);
        added += batch;
        removed += dropped;
        folders++;
      }

      await imap.DisconnectAsync(true, cancellationToken);
      account.LastError = null;
    }
    catch (Exception exception) when (exception is not OperationCanceledException)
    {
      _logger.LogWarning(exception, "Mail sync of account {Account} failed", account.Id);
      // Keeps at most the first 1000 characters of the message.
      account.LastError = exception.Message.Length <= 1000 ? exception.Message : exception.Message[..1000];
    }

    account.LastSyncAt = DateTimeOffset.UtcNow;
    // By this point the outcome is known, so the sync time and error are saved even if the caller
    // cancels now. Storing messages clears the change tracker, which lets go of the account too, so
    // the two columns are written directly.
    await db.Accounts.Where(a => a.Id == account.Id).ExecuteUpdateAsync(u => u
      .SetProperty(a => a.LastSyncAt, account.LastSyncAt).SetProperty(a => a.LastError, account.LastError), CancellationToken.None);
    return new MailSyncResult(added, removed, folders, account.LastError);
  }

  // Same-account moves: UID MOVE when the server offers it, COPY + flag + expunge where it doesn't.
  private static async Task MovesAsync(MailDbContext db, MailFolder folder, IMailFolder remote, IReadOnlyList<IMailFolder> remotes, CancellationToken cancellationToken)
  {
    // Rows with a TargetFolderId are local move requests. Only rows that still have a server UID
    // can be moved.
    var moves = await db.Messages.Where(m => m.FolderId == folder.Id && m.Uid != null && m.TargetFolderId != null).ToListAsync(cancellationToken);
    var groups = moves.GroupBy(m => m.TargetFolderId!.Value);
    foreach (var group in groups)
    {
      var target = await db.Folders.AsNoTracking().SingleOrDefaultAsync(f => f.Id == group.Key, cancellationToken);
      // The target's stored Path is matched to a server folder's FullName.
      var destination = target == null ? null : remotes.FirstOrDefault(r => r.FullName == target.Path);
      // If the target folder row or its server folder no longer exists, the request is dropped and
      // the message stays where it is.
      if (destination == null)
      {
        foreach (var message in group)
        {
          message.TargetFolderId = null;
        }

        continue;
      }

      var uids = group.Select(m => new UniqueId((uint)m.Uid!.Value)).ToList();
      var map = await remote.MoveToAsync(uids, destination, cancellationToken);
      foreach (var message in group)
      {
        message.FolderId = target!.Id;
        message.TargetFolderId = null;
        // When the server returns no mapping for a UID, the row gets a null UID. When FolderAsync
        // later meets that message in the target folder, it matches the row by Message-ID and
        // assigns the new UID instead of storing a copy.
        message.Uid = map.TryGetValue(new UniqueId((uint)message.Uid!.Value), out var moved) ? moved.Id : null;
      }
    }

    var pendingDeletes = await db.Messages.Where(m => m.FolderId == folder.Id && m.Uid != null && m.PendingDelete).ToListAsync(cancellationToken);
    if (pendingDeletes.Count is > 0)
    {
      var uids = pendingDeletes.Select(m => new UniqueId((uint)m.Uid!.Value)).ToList();
      // Marks the messages \Deleted and expunges only these UIDs. The local rows are kept with
      // PendingDelete cleared. A later pass then sees their UIDs missing from the server and sets
      // DeletedOnServer.
      await remote.AddFlagsAsync(uids, MessageFlags.Deleted, true, cancellationToken);
      await remote.ExpungeAsync(uids, cancellationToken);
      foreach (var message in pendingDeletes)
      {
        message.PendingDelete = false;
      }
    }

    await db.SaveChangesAsync(cancellationToken);
  }

  private static async Task<IReadOnlyList<IMailFolder>> FoldersAsync(ImapClient imap, CancellationToken cancellationToken)
  {
    // INBOX goes first so that DistinctBy keeps this instance over the copy returned by the
    // namespace listing. Passing false lists all folders, not just subscribed ones.
    var all = new List<IMailFolder> { imap.Inbox };
    foreach (var ns in imap.PersonalNamespaces)
    {
      all.AddRange(await imap.GetFoldersAsync(ns, false, cancellationToken));
    }

    // Drops folders that cannot be opened and the virtual all-mail folder, whose messages also
    // appear in other folders.
    return all.Where(f => !f.Attributes.HasFlag(FolderAttributes.NonExistent) && !f.Attributes.HasFlag(FolderAttributes.NoSelect) && !f.Attributes.HasFlag(FolderAttributes.All)).DistinctBy(f => f.FullName).ToList();
  }

  // Syncs one folder: unknown messages, up to a batch from the newest, are fetched whole and parsed;
  // the most recent known ones get their read/flagged state refreshed. Each new message is committed
  // on its own, so an interrupted sync loses at most the message in flight.
  private async Task<(int Added, int Removed)> FolderAsync(IServiceProvider services, MailAccount account, IMailFolder remote, IReadOnlyList<IMailFolder> remotes, CancellationToken cancellationToken)
  {
    var db = services.GetRequiredService<MailDbContext>();
    var store = services.GetRequiredService<MailStore>();
    var folder = await db.Folders.SingleOrDefaultAsync(f => f.AccountId == account.Id && f.Path == remote.FullName, cancellationToken);
    // A test database opens folders read-only. The flag pushes and moves that would write to the
    // server are skipped further down as well.
    await remote.OpenAsync(_database.IsTest ? FolderAccess.ReadOnly : FolderAccess.ReadWrite, cancellationToken);

    // A changed UIDVALIDITY means the stored UIDs no longer identify server messages. The folder's
    // messages are deleted at once and it is refetched from scratch.
    if (folder == null || folder.UidValidity != remote.UidValidity)
    {
      if (folder != null)
      {
        await db.Messages.Where(m => m.FolderId == folder.Id).ExecuteDeleteAsync(cancellationToken);
      }
      else
      {
        folder = new MailFolder { AccountId = account.Id, Path = remote.FullName };
        db.Folders.Add(folder);
      }

      folder.UidValidity = remote.UidValidity;
      folder.Complete = false;
    }

    folder.Name = remote.Name;
    folder.Kind = KindOf(remote);
    // Saves the folder row, plus its name and kind refreshed on every run, before any message rows
    // that reference it are written.
    await db.SaveChangesAsync(cancellationToken);

    var pending = _database.IsTest
      ? []
      : await db.Messages.Where(m => m.FolderId == folder.Id && m.Uid != null && m.FlagsChanged).ToListAsync(cancellationToken);
    foreach (var local in pending)
    {
      var uid = new UniqueId((uint)local.Uid!.Value);
      // Local Seen and Flagged values are written to the server as they are, setting or clearing
      // each flag.
      await (local.Seen ? remote.AddFlagsAsync(uid, MessageFlags.Seen, true, cancellationToken) : remote.RemoveFlagsAsync(uid, MessageFlags.Seen, true, cancellationToken));
      await (local.Flagged ? remote.AddFlagsAsync(uid, MessageFlags.Flagged, true, cancellationToken) : remote.RemoveFlagsAsync(uid, MessageFlags.Flagged, true, cancellationToken));
      local.FlagsChanged = false;
    }

    if (!_database.IsTest)
    {
      await MovesAsync(db, folder, remote, remotes, cancellationToken);
    }

    var server = await remote.SearchAsync(SearchQuery.All, cancellationToken);
    // UIDs are held as long to match the stored column. They are cast back to uint whenever a
    // UniqueId is built.
    var onServer = server.Select(u => (long)u.Id).ToHashSet();
    var known = await db.Messages.Where(m => m.FolderId == folder.Id && m.Uid != null).Select(m => new { m.Id, Uid = m.Uid!.Value, m.DeletedOnServer }).ToListAsync(cancellationToken);
    var knownUids = known.Select(k => k.Uid).ToHashSet();
    // Only rows not already marked count as gone, so Removed counts newly vanished messages.
    var gone = known.Where(k => !k.DeletedOnServer && !onServer.Contains(k.Uid)).Select(k => k.Id).ToList();
    if (gone.Count is > 0)
    {
      await db.Messages.Where(m => gone.Contains(m.Id)).ExecuteUpdateAsync(u => u.SetProperty(m => m.DeletedOnServer, true), cancellationToken);
    }

    // The highest UIDs come first, so each batch takes the newest unknown messages.
    var fresh = onServer.Where(u => !knownUids.Contains(u)).OrderByDescending(u => u).ToList();
    var batchUids = fresh.Take(Batch).ToList();

    if (batchUids.Count is > 0)
    {
      // A single fetch gets the flags for the whole batch. A UID missing from the result later
      // falls back to no flags.
      var summaries = (await remote.FetchAsync(batchUids.Select(u => new UniqueId((uint)u)).ToList(), MessageSummaryItems.UniqueId | MessageSummaryItems.Flags, cancellationToken)).ToDictionary(s => (long)s.UniqueId.Id);
      foreach (var uid in batchUids)
      {
        var mime = await remote.GetMessageAsync(new UniqueId((uint)uid), cancellationToken);

        // a message might be moved during automatic filter idle run !
        // database has to be checked first
        var messageId = mime.MessageId;
        // Only rows without a UID in this folder are candidates, meaning messages moved in whose
        // new UID was not yet known.
        var message = messageId?.Length > 0 ? await db.Messages.FirstOrDefaultAsync(m => m.FolderId == folder.Id && m.Uid == null && m.MessageId == messageId, cancellationToken) : null;
        if (message != null)
        {
          message.Uid = uid; // obsłużony !
          await db.SaveChangesAsync(cancellationToken);
          db.ChangeTracker.Clear();
          continue;
        }

        var flags = summaries.GetValueOrDefault(uid)?.Flags ?? MessageFlags.None;
        message = await store.StoreAsync(account, folder, uid, mime, folder.Kind == MailFolderKind.Sent, flags.HasFlag(MessageFlags.Seen), flags.HasFlag(MessageFlags.Flagged), cancellationToken);
        await db.SaveChangesAsync(cancellationToken);
        if (folder.Kind == MailFolderKind.Inbox)
        {
          // Only new Inbox messages raise the received event. It is raised after the save, so the
          // stored message already exists.
          await services.GetRequiredService<MailAutomationEvents>().RaiseAsync("mail.received", message.Id, cancellationToken, at: message.Date);
        }

        // Clearing after each message keeps the tracker small. It also detaches the folder, which
        // is why the folder is loaded again below.
        db.ChangeTracker.Clear();
      }

      folder = await db.Folders.SingleAsync(f => f.Id == folder.Id, cancellationToken);
    }

    // Worked example with 450 unknown UIDs. The first run fetches 200 and leaves the folder
    // incomplete, and the next run finds 250 and still leaves it incomplete. The third run finds
    // 50, and the folder is marked complete.
    folder.Complete = fresh.Count <= Batch;

    // knownUids was built before this run's fetch, so only messages stored in earlier runs and
    // still on the server are refreshed, newest first.
    var recent = knownUids.Where(onServer.Contains).OrderByDescending(u => u).Take(FlagWindow).ToList();
    if (recent.Count is > 0)
    {
      var flags = await remote.FetchAsync(recent.Select(u => new UniqueId((uint)u)).ToList(), MessageSummaryItems.UniqueId | MessageSummaryItems.Flags, cancellationToken);
      var flagsByUid = flags.ToDictionary(f => (long)f.UniqueId.Id, f => f.Flags.GetValueOrDefault());
      // Rows with unpushed local flag edits are skipped so server state does not overwrite them.
      // In test mode such rows are never pushed and stay excluded.
      var local = await db.Messages.Where(m => m.FolderId == folder.Id && m.Uid != null && recent.Contains(m.Uid!.Value) && !m.FlagsChanged).ToListAsync(cancellationToken);
      foreach (var message in local)
      {
        if (flagsByUid.TryGetValue(message.Uid!.Value, out var current))
        {
          message.Seen = current.HasFlag(MessageFlags.Seen);
          message.Flagged = current.HasFlag(MessageFlags.Flagged);
        }
      }
    }

    await db.SaveChangesAsync(cancellationToken);
    // Passing false closes the folder without expunging.
    await remote.CloseAsync(false, cancellationToken);
    // Added counts every UID in the batch, including those matched to an existing row by
    // Message-ID.
    return (batchUids.Count, gone.Count);
  }

  private static MailFolderKind KindOf(IMailFolder folder)
  {
    // Server-supplied special-use attributes take priority. The name INBOX counts in any letter
    // case.
    if (folder.Attributes.HasFlag(FolderAttributes.Inbox) || folder.FullName.Equals("INBOX", StringComparison.OrdinalIgnoreCase))
    {
      return MailFolderKind.Inbox;
    }

    if (folder.Attributes.HasFlag(FolderAttributes.Sent))
    {
      return MailFolderKind.Sent;
    }

    if (folder.Attributes.HasFlag(FolderAttributes.Drafts))
    {
      return MailFolderKind.Drafts;
    }

    if (folder.Attributes.HasFlag(FolderAttributes.Trash))
    {
      return MailFolderKind.Trash;
    }

    if (folder.Attributes.HasFlag(FolderAttributes.Junk))
    {
      return MailFolderKind.Junk;
    }

    if (folder.Attributes.HasFlag(FolderAttributes.Archive))
    {
      return MailFolderKind.Archive;
    }

    // Falls back to matching the folder name when the server sets no special-use attribute.
    return NameKind(folder.Name);
  }

  // When the server doesn't label special folders - by name, whatever the case.
  private static MailFolderKind NameKind(string name) => name.ToLowerInvariant() switch
  {
    "sent" or "sent items" or "sent messages" or "wysłane" or "elementy wysłane" => MailFolderKind.Sent,
    "drafts" or "kopie robocze" or "szkice" => MailFolderKind.Drafts,
    "trash" or "deleted items" or "kosz" or "elementy usunięte" => MailFolderKind.Trash,
    "junk" or "spam" or "junk e-mail" => MailFolderKind.Junk,
    "archive" or "archiwum" => MailFolderKind.Archive,
    _ => MailFolderKind.Other,
  };
}
