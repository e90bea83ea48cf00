/*
 * Hands out one single-slot semaphore per database and account pair, created on first request and
 * reused after, so sync runs can be serialized per account.
 */
using System.Collections.Concurrent;
namespace PrileNix.Mail.Server.Application;
public sealed class MailSyncLocks { private readonly ConcurrentDictionary<(string Database, Guid AccountId), SemaphoreSlim> _locks = new(); public SemaphoreSlim For(string database, Guid accountId) => _locks.GetOrAdd((database, accountId), _ => new SemaphoreSlim(1, 1)); }
public sealed record MailSyncResult(int New, int Removed, int Folders, string? Error);
