/*
 * Implements ISystemLog by turning each event into a stored record and queuing it in
 * SystemLogStore. The record gets the current user, request details, database scope and a source
 * derived from the category, along with masked arguments and capped text fields. The same entry is
 * also written to an ordinary ILogger. Any exception other than OutOfMemoryException is caught and
 * reported as a warning through that logger, so a failing log does not break the caller.
 */
using Microsoft.AspNetCore.Http;
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using PrileNix.Contracts.Logs;
using PrileNix.Contracts.Server;

namespace PrileNix.Infrastructure.Logs;

internal sealed class SystemLogService(SystemLogStore store, IServiceProvider services, ILoggerFactory loggers,
    TimeProvider clock) : ISystemLog
{
    private readonly ILogger _files = loggers.CreateLogger("PrileNix.SystemLog");

    public void Write(SystemLogEvent entry)
    {
        try
        {
            // These are optional services: outside a request or without a current user they are
            // null, and the user and request fields fall back or stay empty.
            var user = services.GetService<ICurrentUser>();
            var http = services.GetService<IHttpContextAccessor>()?.HttpContext;
            var (sourceKind, source) = store.SourceOfEvent(entry.Category);
            // Null arguments become empty strings, and each is masked before it goes into both the
            // message text and the Arguments JSON.
            var arguments = entry.Arguments.Select(a => Convert.ToString(a, CultureInfo.InvariantCulture)
                ?? "").Select(SystemLogStore.MaskText).ToList();
            // Example: key "Audit.users.password" with arguments "id=7" and "x" gives
            // "Audit.users.password: id=7 · x".
            var message = arguments.Count == 0 ? entry.MessageKey : entry.MessageKey + ": " + string.Join(" · ", arguments);

            // The user name prefers the event's own, then the current user, then the request
            // identity. The request id falls back to the current activity's trace id. The mirrored
            // log call below maps any level outside the four named ones to Critical.
            store.Enqueue(new SystemLogRecord
            {
                At = clock.GetUtcNow(),
                Level = entry.Level,
                Kind = entry.Kind,
                SourceKind = sourceKind,
                Source = source,
                Category = SystemLogStore.Cap(entry.Category, 300)!,
                Message = SystemLogStore.Cap(message, 4000)!,
                MessageKey = SystemLogStore.Cap(entry.MessageKey, 200),
                Arguments = arguments.Count == 0 ? null
                    : SystemLogStore.Cap(JsonSerializer.Serialize(arguments), 2000),
                Exception = SystemLogStore.Cap(entry.Exception?.ToString(), 16000),
                Properties = SystemLogProperties.Json(entry.Properties),
                UserId = user?.UserId,
                UserName = SystemLogStore.Cap(entry.UserName ?? user?.UserName ?? http?.User.Identity?.Name,
                    256),
                Database = SystemLogStore.Cap(DatabaseScope.Current, 32),
                RequestId = SystemLogStore.Cap(http?.TraceIdentifier ?? Activity.Current?.TraceId.ToString(),
                    100),
                Path = SystemLogStore.Cap(http?.Request.Path.Value, 500),
                ClientAddress = SystemLogStore.Cap(http?.Connection.RemoteIpAddress?.ToString(),
                    64),
                Link = SystemLogStore.Cap(entry.Link, 500)
            });

            // Also to the regular logger, so an entry is not lost when the queue's worker has stopped.
            _files.Log(entry.Level switch
            {
                SystemLogLevel.Debug => LogLevel.Debug,
                SystemLogLevel.Information => LogLevel.Information,
                SystemLogLevel.Warning => LogLevel.Warning,
                SystemLogLevel.Error => LogLevel.Error,
                _ => LogLevel.Critical
            }, entry.Exception, "[{Kind}] {Category} {Message} ({User})",
                entry.Kind, entry.Category, message, user?.UserName);
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            // The system log itself failed; the regular logger is the last place to report it.
            _files.LogWarning(error, "An entry of the system log was not accepted");
        }
    }
}
